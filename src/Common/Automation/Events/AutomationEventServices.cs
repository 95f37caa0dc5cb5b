using System;
using System.Runtime.InteropServices;

namespace torneTec.Common.Automation.Events
{
    // event source interface. Contains events for the .NET automation interface:
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IAutomationEventManagerEvents
    {
        /// <summary>
        /// COM sinks bind to this dispatch id, so changing it breaks existing handlers of
        /// EventContextModified.
        /// </summary>
        [DispId(1)]
        void EventContextModified(string contextName);
    }

    // Type of delegates to methods that process the AutomationEventManager events:
    public delegate void EventContextModifiedHandler(string contextName);
} // namespace torneTec.Common.Automation.Events
