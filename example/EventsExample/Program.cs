/*
 * Builds a small tree of plant objects whose events can be handled by Python code through an event
 * manager, and runs it once from the command line. Each Source registers with its parent when it
 * is built, exposes its name, id path and children through IEventSourceInformation, and raises its
 * events in depth-first order, printing each one before invoking it. Main creates the context for
 * the Plant, loads handler code from the events file or starts empty, connects the handlers, may
 * open the Events dialog, raises every event and writes the file back only when the context was
 * modified. It exits with 0 after a run, 1 for a malformed events file and 2 for more than one
 * file argument.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using torneTec.Common.Automation.Events;
using torneTec.Common.Automation.Events.Dialog;
using torneTec.Common.Automation.Events.Manager;
using torneTec.Common.IO;
using torneTec.PythonServices;

namespace EventsExample
{
    public delegate void TextHandler(string text);

    /// <summary>
    /// Shared by SpeedChanged, LevelChanged and Measured: a reading and its unit, such as 1450 and
    /// "rpm".
    /// </summary>
    public delegate void ValueHandler(int value, string unit);

    /// <summary>
    /// A node of the host's object model whose events can be handled in Python.
    /// </summary>
    public abstract class Source : IEventSourceInformation
    {
        /// <summary>
        /// Filled by each child's constructor, so construction order sets the order of Children and
        /// of RaiseAll.
        /// </summary>
        private readonly List<Source> children = new List<Source>();
        private readonly Source parent;
        /// <summary>
        /// Unique only among siblings: Pump and Sensor both use 1, but under different parents.
        /// </summary>
        private readonly int id;

        protected Source(string name, int id, Source parent)
        {
            Name = name;
            this.id = id;
            this.parent = parent;
            if (parent != null)
            {
                // The child adds itself here, so building a child is enough to link it into the
                // tree.
                parent.children.Add(this);
            }
        }

        public string Name { get; }

        /// <summary>
        /// The ids from the root down to this source; null for the root.
        /// </summary>
        public int[] UniqueKey
        {
            get
            {
                if (parent == null)
                {
                    return null;
                }
                // The key is the parent's path plus this id; the root contributes an empty prefix.
                // Example: Sensor gives Tank's [2] plus 1, which is [2, 1], while Pump gives [1].
                return (parent.UniqueKey ?? new int[0]).Concat(new[] { id }).ToArray();
            }
        }

        public IEventSourceInformation Parent
        {
            get { return parent; }
        }

        public IEventSourceInformations Children
        {
            // The wrapper holds the live list rather than a copy, so children added later also
            // appear in it.
            get { return new Sources(children); }
        }

        /// <summary>
        /// Throws for an unknown id: null would mean that the child exists but is closed.
        /// </summary>
        public IEventSourceInformation GetSourceInfoByID(int id)
        {
            // Find returns null when no sibling has the id, which leads to the throw below rather
            // than a null result.
            Source child = children.Find(source => source.id == id);
            if (child == null)
            {
                throw new ArgumentOutOfRangeException(nameof(id), id, "No child with this id.");
            }
            return child;
        }

        /// <summary>
        /// Raises each event of this source and its children once.
        /// </summary>
        public void RaiseAll()
        {
            RaiseEvents();
            // Parent first, then each child in list order. For the Plant this gives Plant, Pump,
            // Tank, Sensor.
            foreach (Source child in children)
            {
                child.RaiseAll();
            }
        }

        protected abstract void RaiseEvents();

        /// <summary>
        /// Writes the line that names the source, the event and its arguments.
        /// </summary>
        protected void Announce(string eventName, params object[] arguments)
        {
            // Strings are quoted and every other argument uses ToString. For example, the Pump
            // prints: Pump raises SpeedChanged(1450, "rpm").
            string[] texts = arguments.Select(argument => argument is string ? "\"" + argument + "\"" : argument.ToString()).ToArray();
            Console.WriteLine("{0} raises {1}({2})", Name, eventName, string.Join(", ", texts));
        }

        private class Sources : IEventSourceInformations
        {
            private readonly List<Source> sources;

            public Sources(List<Source> sources)
            {
                this.sources = sources;
            }

            public int Count
            {
                get { return sources.Count; }
            }

            public IEventSourceInformation Item(int index)
            {
                return sources[index];
            }

            public IEnumerator GetEnumerator()
            {
                return sources.GetEnumerator();
            }
        }
    }

    /// <summary>
    /// The root: a plant with a pump and a tank.
    /// </summary>
    public class Plant : Source
    {
        public Plant()
            : base("Plant", 0, null)
        {
            // Pump is built before Tank, so it comes first among the Plant's children and raises
            // its event first.
            Pump = new Pump(this);
            Tank = new Tank(this);
        }

        public Pump Pump { get; }

        public Tank Tank { get; }

        public event TextHandler Started;

        protected override void RaiseEvents()
        {
            Announce("Started", "morning shift");
            Started?.Invoke("morning shift");
        }
    }

    public class Pump : Source
    {
        public Pump(Plant plant)
            : base("Pump", 1, plant)
        {
        }

        public event ValueHandler SpeedChanged;

        protected override void RaiseEvents()
        {
            Announce("SpeedChanged", 1450, "rpm");
            SpeedChanged?.Invoke(1450, "rpm");
        }
    }

    public class Tank : Source
    {
        public Tank(Plant plant)
            : base("Tank", 2, plant)
        {
            Sensor = new Sensor(this);
        }

        public Sensor Sensor { get; }

        public event ValueHandler LevelChanged;

        public event TextHandler Overflow;

        protected override void RaiseEvents()
        {
            Announce("LevelChanged", 80, "%");
            LevelChanged?.Invoke(80, "%");
            Announce("Overflow", "valve closed");
            Overflow?.Invoke("valve closed");
        }
    }

    public class Sensor : Source
    {
        public Sensor(Tank tank)
            : base("Sensor", 1, tank)
        {
        }

        public event ValueHandler Measured;

        protected override void RaiseEvents()
        {
            Announce("Measured", 21, "C");
            Measured?.Invoke(21, "C");
        }
    }

    /// <summary>
    /// Loads the event handlers of the plant, optionally edits them in the Events dialog, raises
    /// every event once and saves the handlers when they changed.
    /// </summary>
    public static class Program
    {
        private const string ContextName = "plant";

        [STAThread]
        public static int Main(string[] args)
        {
            bool showDialog = args.Contains("--dialog");
            // "--dialog" may stand anywhere; every other argument is taken as the events file, so
            // two of them are a usage error.
            string[] files = args.Where(argument => argument != "--dialog").ToArray();
            if (files.Length > 1)
            {
                Console.Error.WriteLine("Usage: EventsExample.exe [events-file] [--dialog]");
                return 2;
            }
            string eventsFile = files.FirstOrDefault();

            Plant plant = new Plant();
            using (EventManager manager = new EventManager())
            {
                manager.SetEventInvoker(new PythonEventInvoker());
                manager.SetCodeServices(new PythonCodeServices());
                manager.CreateContext(ContextName, "Plant", plant);

                // A named file that does not exist yet is loaded like no file at all; it is still
                // created on save if the handlers change.
                if (eventsFile != null && File.Exists(eventsFile))
                {
                    try
                    {
                        using (FileStream stream = new FileStream(eventsFile, FileMode.Open, FileAccess.Read))
                        {
                            manager.LoadContext(ContextName, new ManagedIStream(stream));
                        }
                    }
                    catch (XmlException)
                    {
                        // A malformed events file ends the run with exit code 1, before any
                        // connection, dialog or event.
                        return 1;
                    }
                }
                else
                {
                    // A null stream loads the context with no saved handler code.
                    manager.LoadContext(ContextName, null);
                }
                // Connections are made only after the context is created and loaded; the events
                // raised below depend on them.
                manager.CreateConnections(ContextName);

                if (showDialog)
                {
                    EventsDialog dialog = new EventsDialog();
                    dialog.SetEventManager(manager);
                    bool changed = dialog.ShowDialog(null);
                    Console.WriteLine(changed ? "Events dialog: OK, changes applied." : "Events dialog: cancelled, nothing changed.");
                }

                // Events are raised after the dialog closes, so handlers edited and applied there
                // already run in this pass.
                plant.RaiseAll();

                // Without a file name there is nowhere to save, so changes made in the dialog are
                // dropped.
                if (eventsFile != null && manager.IsContextModified(ContextName))
                {
                    // FileMode.Create truncates an existing file, so the saved context replaces
                    // its whole contents.
                    using (FileStream stream = new FileStream(eventsFile, FileMode.Create, FileAccess.ReadWrite))
                    {
                        manager.SaveContext(ContextName, new ManagedIStream(stream));
                    }
                    Console.WriteLine("Saved the event handlers to " + eventsFile + ".");
                }
            }
            return 0;
        }
    }
}
