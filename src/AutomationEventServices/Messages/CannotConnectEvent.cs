using torneTec.Common.MessageHandler;

namespace torneTec.AutomationEventServices.Messages
{
    /// <summary>
    /// This message transports any kind of error occurred during connection of an event
    /// emitted by a source to an event context. Most notably it comprises errors in types of
    /// event parameters with respect to PyIDE and RTI support.
    /// </summary>
    public class CannotConnectEvent : BaseMessage
    {
        #region construction
        /// <summary>
        /// Constructs the message.
        /// </summary>
        /// <param name="errorText">Error details and explanations.</param>
        public CannotConnectEvent(string errorText)
            : base(Severity.Error)
		{
			// MessageCode 10; uses the Custom1 format like EventsFileFormatError, with only the
			// error text as a parameter.
			ModuleName = "AutomationEventServices";
            MainModuleNumber = 216;
            SubModuleNumber = 1;
			MessageCode = 10;
			DialogFormat = DialogFormat.Custom1;

			AddParameter(errorText);
        }
        #endregion
    }
}
