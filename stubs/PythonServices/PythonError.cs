// Stand-in for the host's Python services, on IronPython: the text of a Python error.
using System;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;
using Microsoft.Scripting.Runtime;

namespace torneTec.PythonServices
{
    /// <summary>
    /// Describes a Python error by its message and the line where it happened.
    /// </summary>
    internal static class PythonError
    {
        /// <summary>
        /// Source name of the code given with a context or to the code services.
        /// </summary>
        internal const string CodeSource = "code";

        /// <summary>
        /// Source name of a context's initialization code.
        /// </summary>
        internal const string InitializationCodeSource = "initialization code";

        /// <summary>
        /// Gives e.g. "SyntaxError: invalid syntax (line 2)" or
        /// "NameError: name 'x' is not defined (line 3 of the initialization code)".
        /// </summary>
        internal static string Describe(ScriptEngine engine, Exception exception)
        {
            var syntaxError = exception as SyntaxErrorException;
            if (syntaxError != null)
            {
                return "SyntaxError: " + syntaxError.Message + Where(syntaxError.SourcePath, syntaxError.Line);
            }

            var operations = engine.GetService<ExceptionOperations>();
            string message;
            string typeName;
            operations.GetExceptionMessage(exception, out message, out typeName);
            // The frames come innermost first: the first one in the context's own code tells the line.
            foreach (DynamicStackFrame frame in operations.GetStackFrames(exception))
            {
                string fileName = frame.GetFileName();
                if (fileName == CodeSource || fileName == InitializationCodeSource)
                {
                    return message + Where(fileName, frame.GetFileLineNumber());
                }
            }
            return message;
        }

        private static string Where(string source, int line)
        {
            if (source == InitializationCodeSource)
            {
                return " (line " + line + " of the initialization code)";
            }
            return " (line " + line + ")";
        }
    }
}
