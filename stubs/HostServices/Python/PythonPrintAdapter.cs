// Stand-in helper: only Python 3 engines are served, while the default handler code that the
// library writes is Python 2. This turns each print statement into a print() call on the same line.
using System.Text.RegularExpressions;

namespace torneTec.Common.Python
{
    /// <summary>
    /// Adapts Python 2 print statements for a Python 3 engine.
    /// </summary>
    public static class PythonPrintAdapter
    {
        private static readonly Regex PrintStatement = new Regex(@"^([ \t]*)print(?![ \t]*\()(?:[ \t]+(.*?))?[ \t]*(\r?)$", RegexOptions.Multiline);

        /// <summary>
        /// Returns the code with every statement "print x" that is not followed by "(" written as "print(x)".
        /// Line numbers stay as they are.
        /// </summary>
        public static string Adapt(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return code;
            }
            return PrintStatement.Replace(code, "$1print($2)$3");
        }
    }
}
