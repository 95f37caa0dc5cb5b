using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

using torneTec.Common.Automation.Events.Manager;


namespace torneTec.Common.Automation.Events.Sink
{
    /// <summary>
    /// Event sink for COM event sources. Receives the COM events via IReflect.InvokeMember
    /// and forwards those with a connected handler to the event sink services.
    /// </summary>
    internal class ComEventSink : EventSink, IReflect
    {
        #region Construction

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="eventSource">Event source object</param>
        /// <param name="eventSinkServices">Event sink services</param>
        internal ComEventSink(IEventSourceInformation eventSource, IEventSinkServices eventSinkServices)
            : base(eventSource, eventSinkServices)
        {
        }

        #endregion
        #region EventSink overrides

        /// <summary>
        /// Unadvises the COM events if they have been advised.
        /// </summary>
        protected override void UnadviseMe()
        {
            // memberNames is set only when advising, so it doubles as a flag that the COM events
            // are advised.
            if (memberNames != null && EventSource != null)
            {
                EventInfoProvider.UnadviseComEvents(EventSource, cookie);
            }

            base.UnadviseMe();
        }


        /// <summary>
        /// Advises the COM events when the first event is added.
        /// </summary>
        /// <param name="eventName">Name of the added event</param>
        protected override void AddingEvent(string eventName)
        {
            // Advising happens once, on the first added event; later additions reuse the same
            // connection and cookie.
            if (memberNames == null && EventSource != null)
            {
                // The names are loaded before advising, so InvokeMember never runs while
                // memberNames is null.
                memberNames = EventInfoProvider.GetComEventMemberNames(EventSource);
                try
                {
                    EventInfoProvider.AdviseComEvents(EventSource, this, out cookie);
                }
                catch
                {
                    // Not advised: the next added event tries again, and UnadviseMe issues no unadvise.
                    memberNames = null;
                    throw;
                }
            }
        }


        /// <summary>
        /// Called after an event has been removed.
        /// </summary>
        /// <param name="eventName">Name of the removed event</param>
        protected override void RemovedEvent(string eventName)
        {
        }

        #endregion
        #region IReflect implementation

        /// <summary>
        /// Empty reflection data: COM callers only dispatch by name through InvokeMember, which is
        /// the only member that does anything.
        /// </summary>
        public FieldInfo GetField(string name, BindingFlags bindingAttr)
        {
            return null;
        }

        public FieldInfo[] GetFields(BindingFlags bindingAttr)
        {
            return new FieldInfo[0];
        }

        public MemberInfo[] GetMember(string name, BindingFlags bindingAttr)
        {
            return new MemberInfo[0];
        }

        public MemberInfo[] GetMembers(BindingFlags bindingAttr)
        {
            return new MemberInfo[0];
        }

        public MethodInfo GetMethod(string name, BindingFlags bindingAttr)
        {
            return null;
        }

        public MethodInfo GetMethod(string name, BindingFlags bindingAttr, Binder binder, Type[] types,
            ParameterModifier[] modifiers)
        {
            return null;
        }

        public MethodInfo[] GetMethods(BindingFlags bindingAttr)
        {
            return new MethodInfo[0];
        }

        public PropertyInfo GetProperty(string name, BindingFlags bindingAttr, Binder binder, Type returnType,
            Type[] types, ParameterModifier[] modifiers)
        {
            return null;
        }

        public PropertyInfo GetProperty(string name, BindingFlags bindingAttr)
        {
            return null;
        }

        public PropertyInfo[] GetProperties(BindingFlags bindingAttr)
        {
            return new PropertyInfo[0];
        }

        public Type UnderlyingSystemType
        {
            // Presents the sink to the COM interop layer as a plain object.
            get { return typeof(object); }
        }


        /// <summary>
        /// Receives a COM event and forwards it if a handler is connected.
        /// </summary>
        public object InvokeMember(string name, BindingFlags invokeAttr, Binder binder, object target, object[] args,
            ParameterModifier[] modifiers, CultureInfo culture, string[] namedParameters)
        {
            string eventName;
            // Member names without a mapping, or events without a connected handler, are ignored,
            // so unhandled COM events cost no interpreter call.
            if (memberNames.TryGetValue(name, out eventName) && HasConnectedEvent(eventName))
            {
                EventSinkServices.Invoke(EventSource.UniqueKey, eventName, args);
            }

            // COM event callbacks expect no return value.
            return null;
        }

        #endregion
        #region Data members

        /// <summary>
        /// Cookie of the COM event advise.
        /// </summary>
        private int cookie;

        /// <summary>
        /// Maps COM member names to event names.
        /// </summary>
        private Dictionary<string, string> memberNames;

        #endregion
    }
}
