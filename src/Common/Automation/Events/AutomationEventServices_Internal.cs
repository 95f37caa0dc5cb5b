using System;

namespace torneTec.Common.Automation.Events
{
    /// <summary>
    /// Read-only description of a single event that a handler can be attached to.
    /// </summary>
    internal interface IEventInfo
    {
        string Name { get; }
        string[] ParameterNames { get; }
        string HelpText { get; }
    }


    // Provides information about all events of an object that may be used in event
    // handlers.
    internal interface IEventInfoProvider
    {
        /// <summary>
        /// Listing the events takes the context into account. A single lookup by name depends only
        /// on the event source.
        /// </summary>
        IEventInfo[] GetEvents(IEventSourceInformation eventSource, IEventContext context);

        IEventInfo GetEvent(IEventSourceInformation eventSource, string name);
    }


// This interface is implemented by the event sink facade. It allows one of the connected 
// component's services or one of its event sources to forward information to this event 
// sink. Type of key is Int32[]:
internal interface IEventSinkServices
{
    // Key: The key of the object that raised the event.
    // eventName: name of the event raised. Local name for the namespace of the event source it's
    // connected with.
    // arguments: The arguments of the event as array of objects that are connectable (can
    // be transferred to script language such as Python-based event handlers).
    void Invoke(int[] key, string eventName, object[] arguments);

    // Is called when the name of an event source has been changed.
    // key: key of the event source whose name has been changed.
    void OnEventSourceNameChanged(int[] key);

    // Is called when the event source is being deleted.
    // key: key of the event source which is being deleted.
    void OnEventSourceDeleting(int[] key);

    // Is called when the event source is being closed.
    // key: key of the event source which is being closed.
    void OnEventSourceClosing(int[] key);
}
}
