using torneTec.Common.MessageHandler;

namespace torneTec.AutomationEventServices.Messages
{
    /// <summary>
    /// This message describes errors during setting up a particular event context.
    /// </summary>
    public class CreateContextError :  BaseMessage
    {
        #region construction
        /// <summary>
        /// Constructs the message.
        /// </summary>
        /// <param name="eventContext">Event context being instantiated.</param>
        public CreateContextError(string eventContext)
            : base(Severity.Error)
		{
			// MessageCode 4; uses the Custom2 format with the context name as its only parameter.
			ModuleName = "AutomationEventServices";
            MainModuleNumber = 216;
            SubModuleNumber = 1;
			MessageCode = 4;
			DialogFormat = DialogFormat.Custom2;

			AddParameter(eventContext);
        }
        #endregion
    }
}
