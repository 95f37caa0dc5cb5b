using torneTec.Common.MessageHandler;

namespace torneTec.AutomationEventServices.Messages
{
    /// <summary>
    /// This message describes an internal error.
    /// </summary>
    public class InternalError : BaseMessage
    {
        #region construction
        /// <summary>
        /// Constructs the message.
        /// </summary>
        /// <param name="message">Details about the internal error.</param>
        public InternalError(string message)
            : base(Severity.Error)
		{
		    // MessageCode 8; the single parameter carries the details of the internal error.
		    ModuleName = "AutomationEventServices";
            MainModuleNumber = 216;
            SubModuleNumber = 1;
		    MessageCode = 8;
		    DialogFormat = DialogFormat.Std_Text;

            AddParameter(message);
        }
        #endregion
    }
}
