using torneTec.Common.MessageHandler;

namespace torneTec.AutomationEventServices.Messages
{
    /// <summary>
    /// This message describes a failed attempt to create a source facade for a
    /// COM IDispatch based event source because of missing or wrong type information.
    /// </summary>
    public class NoTypeInfo : BaseMessage
    {
        #region construction
        /// <summary>
        /// Constructs the message.
        /// </summary>
        /// <param name="iid">IID of the event interface.</param>
        public NoTypeInfo(string iid)
            : base(Severity.Error)
		{
		    // MessageCode 9; the IID arrives as a string and is passed on as given.
		    ModuleName = "AutomationEventServices";
            MainModuleNumber = 216;
            SubModuleNumber = 1;
		    MessageCode = 9;
		    DialogFormat = DialogFormat.Std_Text;

            AddParameter(iid);
        }
        #endregion
    }
}
