using System.Collections;
using System.Runtime.InteropServices;
using torneTec.Common.Automation.Events.Context;
using torneTec.Common.Automation.Events.Resources.NonLocalizable;
using torneTec.Common.Automation.EventManagement;

namespace torneTec.Common.Automation.Events.Automation
{
    /// <summary>
    /// This class is delivered to external automation clients as event source container.
    /// </summary>
    [
        ComVisible(true),
        ClassInterface(ClassInterfaceType.None),
        ComDefaultInterface(typeof(IEmEventSources))
    ]
    public class EventSourcesAutomation : EventSinkFacade, IEmEventSources
    {
        #region construction & destruction
        /// <summary>
        /// Initializes the instance.
        /// </summary>
        internal EventSourcesAutomation(ConnectedEventSink eventSink)
            : base(eventSink)
        {
        }
        #endregion

        #region IEmEventSources Member

        /// <summary>
        /// Delivers the count of event sources.
        /// </summary>
        public int Count
        {
            // Every public member of this class checks liveness first, then re-enters itself on
            // the STA thread when called from another thread, then does the real work there.
            get
            {
                // Checked before any thread switch, so a dead sink fails on the caller's thread.
                EnsureAlive();

                if (StaInvoker.InvokeRequired)
                {
                    // The lambda calls this same getter again; on the STA thread InvokeRequired is
                    // false, so the second pass does the real work.
                    STAInvoker.STACallWrapper<int> wrapper = new STAInvoker.STACallWrapper<int>(() => Count);
                    return StaInvoker.Call(wrapper);
                }

                // in-analysis and in-simulation flag must be there while managing state objects, etc.
                using (AutomationFlag autoFlag = new AutomationFlag(true))
                {
                    IEventSourceInformations children = EventSourceChildren;
                    // A missing child collection counts as empty, so Count is 0 and not an
                    // exception.
                    return (children == null) ? 0 : children.Count;
                }
            }
        }

        /// <summary>
        /// Checks whether an event source of the specified name or id exists.
        /// </summary>
        /// <param name="name">The name of the event source.</param>
        /// <returns></returns>
        public bool Contains(string name)
        {
            EnsureAlive();

            bool result = false;
            // The marshalled call runs Contains again on the STA thread, which checks liveness a
            // second time there.
            if (StaInvoker.InvokeRequired)
            {
                STAInvoker.STACallWrapper<bool, string> wrapper =
                    new STAInvoker.STACallWrapper<bool, string>(Contains);
                result = StaInvoker.Call(wrapper, name);
            }
            else
            {
                // in-analysis and in-simulation flag must be there while managing state objects, etc.
                using (AutomationFlag autoFlag = new AutomationFlag(true))
                {
                    IEventSourceInformations children = EventSourceChildren;
                    if (children != null)
                    {
                        // Matching is an exact, case-sensitive comparison against Name; the first
                        // match ends the search, so duplicates do not matter.
                        foreach (IEventSourceInformation info in children)
                        {
                            if (info.Name == name)
                            {
                                result = true;
                                break;
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Delivers an enumerator to iterate through the event sources.
        /// (This method is called implicitly by .NET languages.)
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            EnsureAlive();

            if (StaInvoker.InvokeRequired)
            {
                STAInvoker.STACallWrapper<IEnumerator> wrapper =
                    new STAInvoker.STACallWrapper<IEnumerator>(GetEnumerator);
                return StaInvoker.Call(wrapper);
            }

            // in-analysis and in-simulation flag must be there while managing state objects, etc.
            using (AutomationFlag autoFlag = new AutomationFlag(true))
            {
                // Stays null when there are no children; the wrapper is still created so callers
                // always get an enumerator.
                IEnumerator children = null;
                IEventSourceInformations eventSourceChildren = EventSourceChildren;
                if (eventSourceChildren != null)
                {
                    children = eventSourceChildren.GetEnumerator();
                }
                return new EventSourcesAutomationEnumerator(EventSink.EventContext, children);
            }
        }
        
        /// <summary>
        /// Delivers an event source within the container:
        /// - by index
        /// - by name or id
        /// (This method is called implicitly by .NET languages.)
        /// </summary>
        /// <param name="index">Encoded index as integer or name.</param>
        public IEmEventSource Item(object index)
        {
            EnsureAlive();

            // Null is rejected before marshalling, since it is neither an int nor a string and
            // would only reach the same error later.
            if (index == null)
            {
                throw new System.ArgumentException(InternalErrors.InvalidIndexType);
            }

            if (StaInvoker.InvokeRequired)
            {
                STAInvoker.STACallWrapper<IEmEventSource, object> wrapper =
                    new STAInvoker.STACallWrapper<IEmEventSource, object>(Item);
                return StaInvoker.Call(wrapper, index);
            }

            // in-analysis and in-simulation flag must be there while managing state objects, etc.
            using (AutomationFlag autoFlag = new AutomationFlag(true))
            {
                IEventSourceInformation eventSource = null;
                IEventSourceInformations children = EventSourceChildren;
                try
                {
                    // try by integer (index)
                    int encodedIndex = (int)index;
                    // Out-of-range indexes and a missing collection both give
                    // IndexOutOfRangeException, which is not caught here and so reaches the
                    // caller.
                    if (children == null || encodedIndex < 0 || encodedIndex >= children.Count)
                    {
                        throw new System.IndexOutOfRangeException();
                    }
                    eventSource = children.Item(encodedIndex);
                }
                catch (System.InvalidCastException)
                {
                    // A string is always matched by name, never as a position, so "1" finds the
                    // source named "1" and not the second entry.
                    try// try by string (like "1" for EventSourceKey eventSource1)
                    {
                        string encodedIndex = (string)index;
                        if (children != null)
                        {
                            foreach (IEventSourceInformation info in children)
                            {
                                if (info.Name == encodedIndex)
                                {
                                    eventSource = info;
                                    break;
                                }
                            }
                        }
                        if (eventSource == null)
                        {
                            // An unknown name gives ArgumentOutOfRangeException, while an unknown
                            // position gives IndexOutOfRangeException.
                            throw new System.ArgumentOutOfRangeException();
                        }
                    }
                    catch (System.InvalidCastException)
                    {
                        // Types that are neither int nor string end here with the same error as a
                        // null index.
                        throw new System.ArgumentException(InternalErrors.InvalidIndexType);
                    }
                }

                return EventSink.EventContext.GetEventSourceAutomationFacade(eventSource);
            }
        }

        #endregion
    }
}
