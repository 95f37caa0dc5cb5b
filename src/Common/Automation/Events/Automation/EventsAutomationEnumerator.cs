using System.Collections;
using System.Runtime.InteropServices;

namespace torneTec.Common.Automation.Events.Automation
{
    /// <summary>
    /// Implements a simple wrapper around events enumerator suitable for use directly by languages.
    /// Language compilers do not need IEnumerator.Reset().
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class EventsAutomationEnumerator : IEnumerator
    {
        /// <summary>
        /// May be null, in which case the enumerator acts as empty: MoveNext returns false and
        /// Reset does nothing.
        /// </summary>
        private IEnumerator events;
        /// <summary>
        /// Each enumerator has its own invoker, so calls to it are marshalled whichever thread the
        /// script enumerates from.
        /// </summary>
        private STAInvoker staInvoker = new STAInvoker();

        /// <summary>
        /// Initializes the instance.
        /// </summary>
        /// <param name="eventsEnumerator">Enumerator being wrapped.</param>
        internal EventsAutomationEnumerator(IEnumerator eventsEnumerator)
        {
            events = eventsEnumerator;
        }

        /// <summary>
        /// The member which is called automatically to get current event automation object.
        /// </summary>
        public object Current
        {
            // Unlike the container members, there is no liveness check here; only the thread
            // switch and the automation flag are applied.
            get
            {
                if (staInvoker.InvokeRequired)
                {
                    STAInvoker.STACallWrapper<object> wrapper = new STAInvoker.STACallWrapper<object>(() => Current);
                    return staInvoker.Call(wrapper);
                }

                // in-analysis and in-simulation flag must be there while managing state objects, etc.
                using (new torneTec.Common.Automation.AutomationFlag(true))
                {
                    if (events == null)
                    {
                        // Only reached for an enumerator built without items; with items, the
                        // wrapped enumerator decides what an out-of-place Current does.
                        throw new System.InvalidOperationException();
                    }
                    return events.Current;
                }
            }
        }

        /// <summary>
        /// The member which is called automatically to increment current event automation object.
        /// </summary>
        public bool MoveNext()
        {
            if (staInvoker.InvokeRequired)
            {
                STAInvoker.STACallWrapper<bool> wrapper = new STAInvoker.STACallWrapper<bool>(MoveNext);
                return staInvoker.Call(wrapper);
            }

            // in-analysis and in-simulation flag must be there while managing state objects, etc.
            using (new torneTec.Common.Automation.AutomationFlag(true))
            {
                // Default for the empty case, so a loop over a missing collection ends at once.
                bool result = false;
                if (events != null)
                {
                    result = events.MoveNext();
                }            
                return result;
            }
        }
       
        /// <summary>
        /// The member which is called automatically to reset loop.
        /// </summary>
        public void Reset()
        {
            if (staInvoker.InvokeRequired)
            {
                STAInvoker.STACallWrapperVoid wrapper = new STAInvoker.STACallWrapperVoid(Reset);
                staInvoker.Call(wrapper);
                return;
            }

            // in-analysis and in-simulation flag must be there while managing state objects, etc.
            using (new torneTec.Common.Automation.AutomationFlag(true))
            {
                if (events != null)
                {
                    events.Reset();
                }
            }
        }
    }
}
