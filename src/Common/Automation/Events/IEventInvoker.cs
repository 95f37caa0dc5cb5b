namespace torneTec.Common.Automation.Events
{
    /// <summary>
    /// Runs the event handler code of named contexts. Each context is a namespace of its own.
    /// </summary>
    public interface IEventInvoker
    {
        /// <summary>
        /// Replaces the named context by a new one that runs the initialization code and then the code.
        /// </summary>
        bool CreateInitializedContext(string contextName, string initializationCode, string code, out string reason);

        /// <summary>
        /// Recreates the named context with its initialization code and the new code.
        /// </summary>
        bool ReloadContext(string contextName, string code, out string reason);

        /// <summary>
        /// Calls a function of the named context with the given arguments.
        /// </summary>
        bool Invoke(string contextName, string functionName, object[] arguments, out string reason);
    }
}
