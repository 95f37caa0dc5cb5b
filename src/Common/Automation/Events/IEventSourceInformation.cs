using System.Collections;

namespace torneTec.Common.Automation.Events
{
    /// <summary>
    /// Describes an object of the host whose events can be handled. The host implements it for each
    /// of its event sources.
    /// </summary>
    public interface IEventSourceInformation
    {
        string Name { get; }

        /// <summary>
        /// Path of child ids from the root; null or empty for the root.
        /// </summary>
        int[] UniqueKey { get; }

        /// <summary>
        /// Null for the root.
        /// </summary>
        IEventSourceInformation Parent { get; }

        IEventSourceInformations Children { get; }

        /// <summary>
        /// Gets the child with the given id.
        /// </summary>
        IEventSourceInformation GetSourceInfoByID(int id);
    }

    /// <summary>
    /// A collection of event sources; enumerating it yields IEventSourceInformation.
    /// </summary>
    public interface IEventSourceInformations : IEnumerable
    {
        int Count { get; }
        IEventSourceInformation Item(int index);
    }

    /// <summary>
    /// Implemented by event sources whose children depend on the event context.
    /// </summary>
    public interface IEventSourceInformationEx
    {
        IEventSourceInformations RetrieveChildren(string contextName);
    }

    /// <summary>
    /// Implemented by event sources that report their closing, deletion and renaming.
    /// </summary>
    public interface IEventSourceInformationDynamic
    {
        void SetCallbacks(IEventSourceCallbacks callbacks);
    }

    /// <summary>
    /// The notifications a dynamic event source sends to its event sink.
    /// </summary>
    public interface IEventSourceCallbacks
    {
        void EventSourceClosing();
        void EventSourceDeleting();
        void NameChanged();
    }

    /// <summary>
    /// Implemented by event sources that show only some of their events in a context.
    /// </summary>
    public interface IEventContextFilter
    {
        bool IsEventVisible(string contextName, string eventName);
    }

    /// <summary>
    /// Tells the event manager that an event source was added (or opened again).
    /// </summary>
    public interface IEventSourceAddedNotification
    {
        void EventSourceAdded(IEventSourceInformation newEventSource);
    }
}
