using torneTec.Common.MessageHandler;

namespace torneTec.AutomationEventServices.Messages
{
    /// <summary>
    /// This message describes syntactical errors and semantic inconsistencies in event context
    /// files.
    /// </summary>
    public class EventsFileFormatError : BaseMessage
    {
        #region construction
        /// <summary>
        /// Constructs the message.
        /// </summary>
        /// <param name="eventContext">Event context being processed.</param>
        /// <param name="errorText">Description of the format error.</param>
        public EventsFileFormatError(string eventContext, string errorText)
            : base(Severity.Error)
		{
			// All messages of this module share module 216 and submodule 1 and differ only in
			// MessageCode; 1 is used by this message.
			ModuleName = "AutomationEventServices";
            MainModuleNumber = 216;
            SubModuleNumber = 1;
			MessageCode = 1;
			DialogFormat = DialogFormat.Custom1;

			// The order matters: the context goes first and the error text second, and the Custom1
			// format places them by position.
			AddParameter(eventContext);
            AddParameter(errorText);
        }
        #endregion
    }
}
