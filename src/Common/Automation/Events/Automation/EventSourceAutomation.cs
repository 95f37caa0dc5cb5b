/*
 * Wraps a connected event sink as an IEmEventSource for COM clients, building on EventSinkFacade
 * for the sink, the liveness check and the invoker. Each member calls EnsureAlive on the calling
 * thread, then either re-dispatches itself through the invoker or runs inside an AutomationFlag
 * scope. The child-source and event collections are created on first access, cached, and closed
 * together with this object.
 */
using System;
using System.Runtime.InteropServices;
using torneTec.Common.Automation;
using torneTec.Common.Automation.EventManagement;
using torneTec.Common.Automation.Events.Context;

namespace torneTec.Common.Automation.Events.Automation
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IEmEventSource))]
    [ComVisible(true)]
    public class EventSourceAutomation : EventSinkFacade, IEmEventSource
    {
        internal EventSourceAutomation(ConnectedEventSink eventSink)
            : base(eventSink)
        {
        }

        /// <summary>
        /// Closes only the collection facades that were created, since each is built lazily and may
        /// still be null, and closes them before the base facade.
        /// </summary>
        internal override void Close()
        {
            if (eventSources != null)
            {
                eventSources.Close();
            }
            if (events != null)
            {
                events.Close();
            }
            base.Close();
        }

        #region IEmEventSource Members
        public IEmEventSources Children
        {
            get
            {
                // Checked before the invoker decision, so it runs on the calling thread and again
                // when the dispatched call re-enters this getter.
                EnsureAlive();
                if (this.StaInvoker.InvokeRequired)
                {
                    STAInvoker.STACallWrapper<IEmEventSources> func =
                        (STAInvoker.STACallWrapper<IEmEventSources>)Delegate.CreateDelegate(
                        typeof(STAInvoker.STACallWrapper<IEmEventSources>), this, "get_Children");
                    return this.StaInvoker.Call<IEmEventSources>(func);
                }
                else
                {
                    using (AutomationFlag automationFlag = new AutomationFlag(true))
                    {
                        // Created once on first access; later calls return the same object, which
                        // Close then closes.
                        if (eventSources == null)
                        {
                            eventSources = new EventSourcesAutomation(EventSink);
                        }
                        return eventSources;
                    }
                }
            }
        }

        public IEmEvents Events
        {
            get
            {
                EnsureAlive();
                if (this.StaInvoker.InvokeRequired)
                {
                    STAInvoker.STACallWrapper<IEmEvents> func =
                        (STAInvoker.STACallWrapper<IEmEvents>)Delegate.CreateDelegate(
                        typeof(STAInvoker.STACallWrapper<IEmEvents>), this, "get_Events");
                    return this.StaInvoker.Call<IEmEvents>(func);
                }
                else
                {
                    using (AutomationFlag automationFlag = new AutomationFlag(true))
                    {
                        if (events == null)
                        {
                            // Shares this facade's EventSink, like the children collection.
                            events = new EventsAutomation(EventSink);
                        }
                        return events;
                    }
                }
            }
        }

        public string Name
        {
            get
            {
                EnsureAlive();
                if (this.StaInvoker.InvokeRequired)
                {
                    STAInvoker.STACallWrapper<string> func =
                        (STAInvoker.STACallWrapper<string>)Delegate.CreateDelegate(
                        typeof(STAInvoker.STACallWrapper<string>), this, "get_Name");
                    return this.StaInvoker.Call<string>(func);
                }
                else
                {
                    using (AutomationFlag automationFlag = new AutomationFlag(true))
                    {
                        // Read from the sink's event source on every call rather than cached, so a
                        // renamed source shows up at once.
                        return EventSink.EventSource.Name;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Null until Children is first read on the non-dispatched path.
        /// </summary>
        private EventSourcesAutomation eventSources;

        private EventsAutomation events;
    }
} // namespace torneTec.Common.Automation.Events.Automation
