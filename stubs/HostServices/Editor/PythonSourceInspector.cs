// Stand-in for the host's code editor control: its Python services. The syntax check compiles the
// text with IronPython (Python 2 print statements adapted first); the function browser scans the
// lines for def and class statements by indentation.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using IronPython.Hosting;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;
using torneTec.Common.Python;
using torneTec.PyIDECommonInternalLib3;

namespace torneTec.CmnDSEditorControlInternalLib3
{
    /// <summary>
    /// Syntax check and function browser for Python text with "\n" line breaks.
    /// </summary>
    internal static class PythonSourceInspector
    {
        private static readonly Regex DefLine = new Regex(@"^(?:async[ \t]+)?def[ \t]+(\w+)");
        private static readonly Regex ClassLine = new Regex(@"^class[ \t]+(\w+)");
        private static readonly Regex TripleQuote = new Regex("\"\"\"|'''");
        private static ScriptEngine engine;

        /// <summary>
        /// Returns true when the text compiles; else the error and its 1-based row and column.
        /// </summary>
        internal static bool CheckSyntax(string code, out string message, out int row, out int column)
        {
            message = string.Empty;
            row = 0;
            column = 0;
            if (engine == null)
            {
                engine = Python.CreateEngine();
            }
            try
            {
                engine.CreateScriptSourceFromString(PythonPrintAdapter.Adapt(code), SourceCodeKind.File).Compile();
                return true;
            }
            catch (SyntaxErrorException exception)
            {
                message = exception.Message;
                row = exception.Line;
                column = exception.Column;
                return false;
            }
        }

        /// <summary>
        /// Returns the top-level defs as functions and the defs directly inside a class as methods.
        /// Lines inside triple-quoted strings are skipped.
        /// </summary>
        internal static IPiFunctionBrowserInformations GetFunctions(string code)
        {
            var result = new FunctionBrowserInformations();
            // Open blocks: indentation and class name (null for a def).
            var blocks = new Stack<KeyValuePair<int, string>>();
            string openQuote = null;
            string[] lines = code.Split('\n');
            for (int index = 0; index < lines.Length; index++)
            {
                string line = lines[index];
                bool insideString = (openQuote != null);
                openQuote = FollowQuotes(line, openQuote);
                string statement = line.TrimStart(' ', '\t');
                if (insideString || (statement.Length == 0) || statement.StartsWith("#"))
                {
                    continue;
                }
                int indent = Indentation(line);
                while ((blocks.Count > 0) && (blocks.Peek().Key >= indent))
                {
                    blocks.Pop();
                }
                Match match = DefLine.Match(statement);
                if (match.Success)
                {
                    if (blocks.Count == 0)
                    {
                        result.Add(match.Groups[1].Value, FunctionBrowserInformationType.PiFunctionBrowserInformationTypeFunction, index + 1, string.Empty);
                    }
                    else if (blocks.Peek().Value != null)
                    {
                        result.Add(match.Groups[1].Value, FunctionBrowserInformationType.PiFunctionBrowserInformationTypeMethod, index + 1, blocks.Peek().Value);
                    }
                    blocks.Push(new KeyValuePair<int, string>(indent, null));
                    continue;
                }
                match = ClassLine.Match(statement);
                if (match.Success)
                {
                    blocks.Push(new KeyValuePair<int, string>(indent, match.Groups[1].Value));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the triple quote still open after the line (null when none), given the one open before it.
        /// </summary>
        private static string FollowQuotes(string line, string openQuote)
        {
            foreach (Match quote in TripleQuote.Matches(line))
            {
                if (openQuote == null)
                {
                    openQuote = quote.Value;
                }
                else if (openQuote == quote.Value)
                {
                    openQuote = null;
                }
            }
            return openQuote;
        }

        private static int Indentation(string line)
        {
            int width = 0;
            foreach (char c in line)
            {
                if (c == ' ')
                {
                    width++;
                }
                else if (c == '\t')
                {
                    width = (width / 8 + 1) * 8;
                }
                else
                {
                    break;
                }
            }
            return width;
        }

        private sealed class FunctionBrowserInformation : IPiFunctionBrowserInformation
        {
            public int LineNumber { get; set; }

            public string Name { get; set; }

            public string Namespace { get; set; }

            public FunctionBrowserInformationType Type { get; set; }
        }

        private sealed class FunctionBrowserInformations : IPiFunctionBrowserInformations
        {
            private readonly List<IPiFunctionBrowserInformation> items = new List<IPiFunctionBrowserInformation>();

            public int Count
            {
                get { return items.Count; }
            }

            public IPiFunctionBrowserInformation Item(int index)
            {
                return items[index];
            }

            public void Add(string name, FunctionBrowserInformationType type, int lineNumber, string nameSpace)
            {
                items.Add(new FunctionBrowserInformation { Name = name, Type = type, LineNumber = lineNumber, Namespace = nameSpace });
            }
        }
    }
}
