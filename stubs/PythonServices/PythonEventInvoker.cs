// Stand-in for the host's Python services, on IronPython: runs the event handler code of named
// contexts, each in a Python namespace of its own.
using System;
using System.Collections.Generic;
using System.Text;
using IronPython.Hosting;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;
using torneTec.Common.Automation.Events;
using torneTec.Common.Python;

namespace torneTec.PythonServices
{
    /// <summary>
    /// Runs event handler code on IronPython. A context is a named ScriptScope; what handlers print
    /// goes to Console.Out.
    /// </summary>
    public class PythonEventInvoker : IEventInvoker
    {
        private readonly ScriptEngine engine;
        private readonly Dictionary<string, ScriptScope> scopes = new Dictionary<string, ScriptScope>();
        private readonly Dictionary<string, string> initializationCodes = new Dictionary<string, string>();

        /// <summary>
        /// Creates an invoker with an IronPython engine of its own.
        /// </summary>
        public PythonEventInvoker()
        {
            engine = Python.CreateEngine();
            engine.Runtime.IO.SetOutput(new ConsoleOutputStream(), Encoding.UTF8);
        }

        /// <summary>
        /// Replaces the named context by a new one that runs the initialization code and then the
        /// code. The initialization code is kept for ReloadContext.
        /// </summary>
        public bool CreateInitializedContext(string contextName, string initializationCode, string code, out string reason)
        {
            initializationCodes[contextName] = initializationCode ?? string.Empty;
            return Load(contextName, code, out reason);
        }

        /// <summary>
        /// Recreates the named context with its kept initialization code and the new code.
        /// </summary>
        public bool ReloadContext(string contextName, string code, out string reason)
        {
            if (!initializationCodes.ContainsKey(contextName))
            {
                initializationCodes[contextName] = string.Empty;
            }
            return Load(contextName, code, out reason);
        }

        /// <summary>
        /// Calls a function of the named context with the arguments as they are. False, with the
        /// error in reason, when there is no such context or function or when the function raises.
        /// </summary>
        public bool Invoke(string contextName, string functionName, object[] arguments, out string reason)
        {
            ScriptScope scope;
            if (!scopes.TryGetValue(contextName, out scope))
            {
                reason = "There is no context named '" + contextName + "'.";
                return false;
            }

            object function;
            if (!scope.TryGetVariable(functionName, out function) || !engine.Operations.IsCallable(function))
            {
                reason = "The context '" + contextName + "' has no function '" + functionName + "'.";
                return false;
            }

            try
            {
                engine.Operations.Invoke(function, arguments ?? new object[0]);
            }
            catch (Exception exception)
            {
                reason = PythonError.Describe(engine, exception);
                return false;
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Puts a fresh scope under the name and runs the kept initialization code and then the code in it.
        /// </summary>
        private bool Load(string contextName, string code, out string reason)
        {
            ScriptScope scope = engine.CreateScope();
            scopes[contextName] = scope;
            try
            {
                Run(initializationCodes[contextName], PythonError.InitializationCodeSource, scope);
                Run(code, PythonError.CodeSource, scope);
            }
            catch (Exception exception)
            {
                reason = PythonError.Describe(engine, exception);
                return false;
            }
            reason = string.Empty;
            return true;
        }

        private void Run(string code, string sourceName, ScriptScope scope)
        {
            string adapted = PythonPrintAdapter.Adapt(code ?? string.Empty);
            engine.CreateScriptSourceFromString(adapted, sourceName, SourceCodeKind.File).Execute(scope);
        }
    }
}
