// Stand-in for the host's message service: each submitted message is one line on standard error,
// a child message indented under its parent.
using System;

namespace torneTec.Common.MessageHandler.DotNetAdapter
{
    /// <summary>
    /// Submits and displays messages.
    /// </summary>
    public class MessageHandlerBase
    {
        public void InitializeMessageHandler(int mainModuleNumber, int subModuleNumber, string moduleName)
        {
        }

        public IMessage SubmitMessage(BaseMessage message)
        {
            return SubmitMessage(message, null);
        }

        public IMessage SubmitMessage(BaseMessage message, IMessage parent)
        {
            BaseMessage parentMessage = parent as BaseMessage;
            message.Depth = parentMessage == null ? 0 : parentMessage.Depth + 1;
            Console.Error.WriteLine(message);
            return message;
        }

        public void SubmitAndForgetMessage(BaseMessage message)
        {
            SubmitMessage(message, null);
        }

        public void SubmitAndForgetMessage(BaseMessage message, IMessage parent)
        {
            SubmitMessage(message, parent);
        }

        public void DisplayMessages(IMessage message, IMessage detail, string title)
        {
            Console.Error.WriteLine("[{0}]", title);
            Console.Error.WriteLine(message);
            Console.Error.WriteLine(detail);
        }

        public void DestroyMessageHandler()
        {
        }
    }
}
