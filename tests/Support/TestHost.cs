using System;
using System.IO;
using System.Text;
using torneTec.Common.Automation.Events.Dialog;
using torneTec.Common.Automation.Events.Manager;
using torneTec.Common.IO;
using torneTec.PythonServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace torneTec.Common.Automation.Events.Tests
{
    /// <summary>
    /// What a host does: an event manager on the Python services with one context on a tree of
    /// sources (Root with children A (id 1) and B (id 2), A with child C (id 5)).
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        public const string ContextName = "ctx";

        public readonly EventManager Manager = new EventManager();
        public readonly TestSource Root = new TestSource("Root");
        public readonly TestSource A;
        public readonly TestSource B;
        public readonly TestSource C;

        public TestHost()
        {
            A = new TestSource("A", 1, Root);
            B = new TestSource("B", 2, Root);
            C = new TestSource("C", 5, A);
            Manager.SetEventInvoker(new PythonEventInvoker());
            Manager.SetCodeServices(new PythonCodeServices());
            Manager.CreateContext(ContextName, "Context", Root);
        }

        /// <summary>
        /// An events file of this context with the given code and source elements.
        /// </summary>
        public static string EventsFile(string code, string sources)
        {
            string handlers = code.Length > 0 ? "<handlers>" + code + "</handlers>" : "";
            string content = handlers + sources;
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><events version=\"1.0\" context=\"" + ContextName + "\"" + (content.Length > 0 ? ">" + content + "</events>" : " />");
        }

        public static string Event(string name, string function, bool enabled = true)
        {
            return "<event name=\"" + name + "\" function=\"" + function + "\" nofunction=\"0\" enabled=\"" + (enabled ? "1" : "0") + "\" />";
        }

        public static string Source(string key, params string[] events)
        {
            return "<source key=\"" + key + "\">" + string.Concat(events) + "</source>";
        }

        public void Load(string xml, string contextName = ContextName)
        {
            Manager.LoadContext(contextName, new ManagedIStream(new MemoryStream(Encoding.UTF8.GetBytes(xml))));
        }

        /// <summary>
        /// Loads the file and connects the context to the sources.
        /// </summary>
        public void Connect(string xml)
        {
            Load(xml);
            Manager.CreateConnections(ContextName);
        }

        /// <summary>
        /// Loads the file (or an empty context) and connects it, then makes the Events dialog on the manager.
        /// </summary>
        public EventsDialog Dialog(string file = null)
        {
            if (file == null)
            {
                Manager.LoadContext(ContextName, null);
            }
            else
            {
                Load(file);
            }
            Manager.CreateConnections(ContextName);
            EventsDialog dialog = new EventsDialog();
            dialog.SetEventManager(Manager);
            return dialog;
        }

        public string Save()
        {
            MemoryStream stream = new MemoryStream();
            Manager.SaveContext(ContextName, new ManagedIStream(stream));
            return new StreamReader(new MemoryStream(stream.ToArray())).ReadToEnd();
        }

        /// <summary>
        /// Runs the action and returns what it wrote to standard error.
        /// </summary>
        public static string Messages(Action action)
        {
            return Capture(action, Console.Error, Console.SetError);
        }

        /// <summary>
        /// Runs the action and returns what it wrote to standard output.
        /// </summary>
        public static string Printed(Action action)
        {
            return Capture(action, Console.Out, Console.SetOut);
        }

        private static string Capture(Action action, TextWriter original, Action<TextWriter> redirect)
        {
            StringWriter writer = new StringWriter();
            redirect(writer);
            try
            {
                action();
            }
            finally
            {
                redirect(original);
            }
            return writer.ToString();
        }

        public void Dispose()
        {
            Manager.Dispose();
        }
    }
}
