using torneTec.Common.MessageHandler;

namespace torneTec.AutomationEventServices.Messages
{
    /// <summary>
    /// This message describes unknown event names.
    /// </summary>
    public class UnknownEvent : BaseMessage
    {
        #region construction
        /// <summary>
        /// Constructs the message.
        /// </summary>
        /// <param name="eventName">The invalid event name.</param>
        /// <param name="eventContext">Event context being processed.</param>
        public UnknownEvent(string eventName, string eventContext)
            : base(Severity.Warning)
		{
			// MessageCode 5 and one of the warnings in this module, not an error; the event name
			// goes first, then the context.
			ModuleName = "AutomationEventServices";
            MainModuleNumber = 216;
            SubModuleNumber = 1;
			MessageCode = 5;
			DialogFormat = DialogFormat.Custom2;

			AddParameter(eventName);
            AddParameter(eventContext);
        }
        #endregion
    }
}
