using torneTec.Common.MessageHandler;

namespace torneTec.AutomationEventServices.Messages
{
    /// <summary>
    /// This message describes errors in python event handlers (thrown by com automation)
    /// referenced in meta events.
    /// </summary>
    public class ExecuteHandlerError : BaseMessage
    {
        #region construction
        /// <summary>
        /// Constructs the message.
        /// </summary>
        /// <param name="functionName">Function name string.</param>
        /// <param name="eventContext">Event context being processed.</param>
        public ExecuteHandlerError(string functionName, string eventContext)
            : base(Severity.Error)
		{
			// MessageCode 2 within module 216, submodule 1; codes have to stay unique across the
			// message classes of this module.
			ModuleName = "AutomationEventServices";
            MainModuleNumber = 216;
            SubModuleNumber = 1;
			MessageCode = 2;
			DialogFormat = DialogFormat.Std_Text;

			// The parameter order is the reverse of EventsFileFormatError: function name first,
			// then context.
			AddParameter(functionName);
            AddParameter(eventContext);
        }
        #endregion
    }
}
