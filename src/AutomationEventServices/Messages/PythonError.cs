using torneTec.Common.MessageHandler;

namespace torneTec.AutomationEventServices.Messages
{
    /// <summary>
    /// This message just transports error texts occurred during python script execution
    /// related to event handlers or external python debugging.
    /// </summary>
    public class PythonError : BaseMessage
    {
        #region construction
        /// <summary>
        /// Constructs the message.
        /// </summary>
        /// <param name="errorText">Error text from python debugging service.</param>
        public PythonError(string errorText)
            : base(Severity.Error)
		{
			// MessageCode 3 within module 216, submodule 1; the single parameter is the raw error
			// text passed through unchanged.
			ModuleName = "AutomationEventServices";
            MainModuleNumber = 216;
            SubModuleNumber = 1;
			MessageCode = 3;
			DialogFormat = DialogFormat.Std_Text;

			AddParameter(errorText);
        }
        #endregion
    }
}
