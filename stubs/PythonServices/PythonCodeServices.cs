// Stand-in for the host's Python services, on IronPython: finds, replaces, adds and removes the
// handler functions (top-level def blocks) of event handler code.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using IronPython.Hosting;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;
using torneTec.Common.Automation.Events;
using torneTec.Common.Python;

namespace torneTec.PythonServices
{
    /// <summary>
    /// Edits the function definitions of event handler code. A definition is a top-level
    /// "def name(...):" block; it ends before the next line at indentation 0 that is not blank or a
    /// comment, and blank lines and comments at indentation 0 at its end are not part of it.
    /// Code that does not compile as Python raises a COMException.
    /// </summary>
    public class PythonCodeServices : IEventCodeServices
    {
        private static readonly Regex LineBreak = new Regex(@"\r\n|\r|\n");

        private readonly ScriptEngine engine = Python.CreateEngine();

        /// <summary>
        /// Replaces the definition of a function by functionCode, appends functionCode after one blank
        /// line when there is none, or (functionCode null) removes the definition.
        /// functionCode is written in the code's own line ends.
        /// </summary>
        public void DefineFunction(string code, string functionName, string functionCode, out string newCode)
        {
            code = code ?? string.Empty;
            List<Line> lines = ParseLines(code);
            int first;
            int last;
            FindFunction(lines, functionName, out first, out last);

            if (functionCode == null)
            {
                newCode = first < 0 ? code : RemoveBlock(code, lines, first, last);
                return;
            }

            string endOfLine = GetEndOfLine(code, functionCode);
            functionCode = LineBreak.Replace(functionCode, endOfLine);
            if (first >= 0)
            {
                int start = lines[first].Start;
                int end = lines[last].End;
                if (end < code.Length && !functionCode.EndsWith("\n") && !functionCode.EndsWith("\r"))
                {
                    functionCode += endOfLine;
                }
                newCode = code.Substring(0, start) + functionCode + code.Substring(end);
                return;
            }

            int lastCodeLine = lines.FindLastIndex(line => !line.IsBlank);
            if (lastCodeLine < 0)
            {
                newCode = functionCode;
            }
            else
            {
                newCode = code.Substring(0, lines[lastCodeLine].TextEnd) + endOfLine + endOfLine + functionCode;
            }
        }

        /// <summary>
        /// Gets the definition of a function with the line break of its last line, or an empty string.
        /// </summary>
        public string GetFunctionDefinition(string code, string functionName)
        {
            code = code ?? string.Empty;
            List<Line> lines = ParseLines(code);
            int first;
            int last;
            FindFunction(lines, functionName, out first, out last);
            if (first < 0)
            {
                return string.Empty;
            }
            return code.Substring(lines[first].Start, lines[last].End - lines[first].Start);
        }

        /// <summary>
        /// Gets the first and last line (1-based) of a function's definition, or -1 and -1.
        /// </summary>
        public void GetFunctionLocation(string code, string functionName, out int firstLine, out int lastLine)
        {
            List<Line> lines = ParseLines(code ?? string.Empty);
            FindFunction(lines, functionName, out firstLine, out lastLine);
            if (firstLine >= 0)
            {
                firstLine++;
                lastLine++;
            }
        }

        /// <summary>
        /// Checks that the code compiles and splits it into lines.
        /// </summary>
        private List<Line> ParseLines(string code)
        {
            try
            {
                engine.CreateScriptSourceFromString(PythonPrintAdapter.Adapt(code), PythonError.CodeSource, SourceCodeKind.File).Compile();
            }
            catch (SyntaxErrorException exception)
            {
                throw new COMException(PythonError.Describe(engine, exception));
            }

            var lines = new List<Line>();
            int start = 0;
            for (Match lineBreak = LineBreak.Match(code); lineBreak.Success; lineBreak = lineBreak.NextMatch())
            {
                lines.Add(new Line(code, start, lineBreak.Index, lineBreak.Index + lineBreak.Length));
                start = lineBreak.Index + lineBreak.Length;
            }
            lines.Add(new Line(code, start, code.Length, code.Length));
            return lines;
        }

        /// <summary>
        /// Finds the 0-based first and last line of the function's def block, or -1 and -1.
        /// </summary>
        private static void FindFunction(List<Line> lines, string functionName, out int first, out int last)
        {
            var defLine = new Regex(@"^def[ \t]+" + Regex.Escape(functionName) + @"[ \t]*\(");
            first = lines.FindIndex(line => defLine.IsMatch(line.Text));
            last = first;
            if (first < 0)
            {
                return;
            }

            int next = first + 1;
            while (next < lines.Count && !lines[next].IsTopLevelStatement)
            {
                next++;
            }
            last = next - 1;
            while (last > first && (lines[last].IsBlank || lines[last].IsTopLevelComment))
            {
                last--;
            }
        }

        /// <summary>
        /// Removes the lines first to last with the blank lines after them; at the end of the code,
        /// with the blank lines before them instead.
        /// </summary>
        private static string RemoveBlock(string code, List<Line> lines, int first, int last)
        {
            int next = last + 1;
            while (next < lines.Count && lines[next].IsBlank)
            {
                next++;
            }
            if (next < lines.Count)
            {
                return code.Substring(0, lines[first].Start) + code.Substring(lines[next].Start);
            }

            int previous = first - 1;
            while (previous >= 0 && lines[previous].IsBlank)
            {
                previous--;
            }
            return previous < 0 ? string.Empty : code.Substring(0, lines[previous].End);
        }

        /// <summary>
        /// The first line break of the code, else of the function code, else "\r\n".
        /// </summary>
        private static string GetEndOfLine(string code, string functionCode)
        {
            Match lineBreak = LineBreak.Match(code);
            if (!lineBreak.Success)
            {
                lineBreak = LineBreak.Match(functionCode);
            }
            return lineBreak.Success ? lineBreak.Value : "\r\n";
        }

        /// <summary>
        /// One line of code: where it starts, where its text ends and where its line break ends.
        /// </summary>
        private class Line
        {
            internal Line(string code, int start, int textEnd, int end)
            {
                Start = start;
                TextEnd = textEnd;
                End = end;
                Text = code.Substring(start, textEnd - start);
            }

            internal int Start { get; }

            internal int TextEnd { get; }

            internal int End { get; }

            internal string Text { get; }

            internal bool IsBlank
            {
                get { return Text.Trim().Length == 0; }
            }

            internal bool IsTopLevelComment
            {
                get { return Text.StartsWith("#"); }
            }

            internal bool IsTopLevelStatement
            {
                get { return !IsBlank && !char.IsWhiteSpace(Text[0]) && !IsTopLevelComment; }
            }
        }
    }
}
