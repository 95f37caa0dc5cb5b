namespace torneTec.Common.Automation.Events
{
    /// <summary>
    /// Reads and edits the function definitions of event handler code.
    /// </summary>
    public interface IEventCodeServices
    {
        /// <summary>
        /// Replaces, adds or (functionCode null) removes the definition of a function.
        /// </summary>
        void DefineFunction(string code, string functionName, string functionCode, out string newCode);

        /// <summary>
        /// Gets the definition of a function, or an empty string.
        /// </summary>
        string GetFunctionDefinition(string code, string functionName);

        /// <summary>
        /// Gets the first and last line (1-based) of a function's definition, or -1 and -1.
        /// </summary>
        void GetFunctionLocation(string code, string functionName, out int firstLine, out int lastLine);
    }
}
