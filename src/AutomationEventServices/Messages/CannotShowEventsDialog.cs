using torneTec.Common.MessageHandler;

namespace torneTec.AutomationEventServices.Messages
{
    /// <summary>
    /// This message describes a failed attempt to show the AutomationEventServices dialog.
    /// </summary>
    public class CannotShowEventsDialog : BaseMessage
    {
        #region construction
        /// <summary>
        /// Constructs the message.
        /// </summary>
        public CannotShowEventsDialog()
            : base(Severity.Error)
		{
		    // MessageCode 7; the message takes no parameters, so its text cannot refer to any
		    // details.
		    ModuleName = "AutomationEventServices";
            MainModuleNumber = 216;
            SubModuleNumber = 1;
		    MessageCode = 7;
		    DialogFormat = DialogFormat.Std_Text;
        }
        #endregion
    }
}
