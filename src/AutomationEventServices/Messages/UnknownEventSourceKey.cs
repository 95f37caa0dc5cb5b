using torneTec.Common.MessageHandler;

namespace torneTec.AutomationEventServices.Messages
{
    /// <summary>
    /// This message describes unknown unique source keys.
    /// </summary>
    public class UnknownEventSourceKey : BaseMessage
    {
        #region construction
        /// <summary>
        /// Constructs the message.
        /// </summary>
        /// <param name="uniqueKey">The invalid unique source key.</param>
        /// <param name="eventContext">Event context being processed.</param>
        public UnknownEventSourceKey(string uniqueKey, string eventContext)
            : base(Severity.Warning)
		{
		    // MessageCode 6, a warning; the key goes first, then the context, in the same order as
		    // UnknownEvent but with the standard text format.
		    ModuleName = "AutomationEventServices";
            MainModuleNumber = 216;
            SubModuleNumber = 1;
		    MessageCode = 6;
		    DialogFormat = DialogFormat.Std_Text;

		    AddParameter(uniqueKey);
            AddParameter(eventContext);
        }
     #endregion
    }
}
