namespace torneTec.Common.Automation.Events
{
    // Represents an editing context for some components (such as the PythonEditor),
    // that allows editing and saving event handlers for instances of the component opened in
    // this context.
    internal interface IEventContext
    {
        string DisplayName { get; }
        string Name { get; }
        IEventSourceInformation RootObject { get; }
        /// <summary>
        /// Covers the event connections of every event source taking part in this context, not only
        /// RootObject.
        /// </summary>
        IEventConnectionConfiguration Configuration { get; }
        string Code { get; set; }
        bool Enabled { get; }
    }
}
