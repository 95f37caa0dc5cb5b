// Stand-in for the host's message service: messages are written to standard error, one line each.
using System.Collections.Generic;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Severity of a message.
    /// </summary>
    public enum Severity
    {
        Error,
        Warning
    }

    /// <summary>
    /// Format of the dialog that shows a message.
    /// </summary>
    public enum DialogFormat
    {
        Std_Text,
        Custom1,
        Custom2
    }

    /// <summary>
    /// A message submitted to the message handler.
    /// </summary>
    public interface IMessage
    {
    }

    /// <summary>
    /// Base of all messages: severity, origin, code and parameters.
    /// </summary>
    public class BaseMessage : IMessage
    {
        private readonly List<string> parameters = new List<string>();

        public BaseMessage(Severity severity)
        {
            Severity = severity;
        }

        public Severity Severity { get; private set; }
        public string ModuleName { get; set; }
        public int MainModuleNumber { get; set; }
        public int SubModuleNumber { get; set; }
        public int MessageCode { get; set; }
        public DialogFormat DialogFormat { get; set; }

        /// <summary>
        /// Nesting depth below the parent message it was submitted with.
        /// </summary>
        internal int Depth { get; set; }

        public void AddParameter(string parameter)
        {
            parameters.Add(parameter);
        }

        public override string ToString()
        {
            return string.Format("{0}{1} {2} ({3} {4}.{5} #{6}): {7}", new string(' ', 2 * Depth), Severity, GetType().Name,
                ModuleName, MainModuleNumber, SubModuleNumber, MessageCode, string.Join(" | ", parameters));
        }
    }
}
