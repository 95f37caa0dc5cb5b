namespace torneTec.Common.Automation.Events
{
    internal interface IEventConnection
    {
        bool Enabled { get; set; }
        string FunctionName { get; }

        /// <summary>
        /// The interface offers no setter for the error state, which is reset only through
        /// ClearError. FunctionNotFound, by contrast, is set directly.
        /// </summary>
        bool HasError { get; }
        string LastError { get; }
        void ClearError();

        bool FunctionNotFound { get; set; }

        void Delete();

        string DefaultHandlerCode { get; }
    }

    // Represents a configuration for attaching event handlers to an event source
    // information node. The event connection configurations of all event sources taking
    // part in a configuration are provided by the IEventContext interface.
    internal interface IEventConnectionConfiguration
    {
        IEventConnection Find(IEventSourceInformation sourceInformation, string eventName);
        IEventConnection Add(IEventSourceInformation sourceInformation, string eventName);
    }
}
