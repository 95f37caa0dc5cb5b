/*
 * Event sources for tests: each TestSource is a node of a tree that reports its parent, its
 * children and a key path, and raises two CLR events whose handler types are declared here. A node
 * adds itself to its parent's child list when it is constructed, so the tree is built from the
 * root down. A node's unique key is the ids on its path below the root, built recursively through
 * the parents. Setting the name notifies the callbacks handed in through SetCallbacks, so that
 * call has to come first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using torneTec.Common.Automation.Events;

namespace torneTec.Common.Automation.Events.Tests
{
    public class Payload
    {
        public string Text { get; set; }
        public int Count { get; set; }
    }

    public delegate void PayloadHandler(Payload payload);

    public delegate void ValueHandler(int value, string text);

    /// <summary>
    /// A host object with CLR events: a node of a tree of event sources.
    /// </summary>
    public class TestSource : IEventSourceInformation, IEventSourceInformationDynamic
    {
        private readonly List<TestSource> children = new List<TestSource>();
        private readonly TestSource parent;
        private string name;

        public TestSource(string name, int id = 0, TestSource parent = null)
        {
            this.name = name;
            Id = id;
            this.parent = parent;
            if (parent != null)
            {
                // Children and GetSourceInfoByID read this list, so a child can be found as soon
                // as it is constructed.
                parent.children.Add(this);
            }
        }

        public int Id { get; private set; }

        public IEventSourceCallbacks Callbacks { get; private set; }

        public event PayloadHandler Changed;

        public event ValueHandler ValueSet;

        public void RaiseChanged(Payload payload)
        {
            // With no handler attached, a raise does nothing.
            if (Changed != null)
            {
                Changed(payload);
            }
        }

        public void RaiseValueSet(int value, string text)
        {
            if (ValueSet != null)
            {
                ValueSet(value, text);
            }
        }

        public bool HasHandlers
        {
            get { return Changed != null || ValueSet != null; }
        }

        public bool HasValueSetHandlers
        {
            get { return ValueSet != null; }
        }

        /// <summary>
        /// The thread that last read the name.
        /// </summary>
        public int NameReadOnThread { get; private set; }

        public string Name
        {
            get
            {
                // Each read records its thread, so a test can compare it with a thread id such as
                // UiThread.Id.
                NameReadOnThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
                return name;
            }
            set
            {
                name = value;
                // Callbacks stays null until SetCallbacks runs, so the name must not be set before
                // that call.
                Callbacks.NameChanged();
            }
        }

        public int[] UniqueKey
        {
            get
            {
                // The root has no key, and its children start from an empty array. For example, A
                // gets [] plus 1 = [1], and C gets A's [1] plus 5 = [1, 5].
                if (parent == null)
                {
                    return null;
                }
                List<int> key = new List<int>(parent.UniqueKey ?? new int[0]);
                key.Add(Id);
                return key.ToArray();
            }
        }

        public IEventSourceInformation Parent
        {
            get { return parent; }
        }

        public IEventSourceInformations Children
        {
            // Each read makes a new wrapper over the same list, so children added later appear in
            // it.
            get { return new TestSources(children); }
        }

        /// <summary>
        /// An unknown id throws: null would stand for a child that exists but is closed.
        /// </summary>
        public IEventSourceInformation GetSourceInfoByID(int id)
        {
            // Only direct children are searched, and if ids repeat, the first match wins.
            TestSource child = children.Find(source => source.Id == id);
            if (child == null)
            {
                throw new ArgumentOutOfRangeException("id");
            }
            return child;
        }

        public void SetCallbacks(IEventSourceCallbacks callbacks)
        {
            Callbacks = callbacks;
        }

        /// <summary>
        /// Serves a child list through the indexed interface; Count, Item and the enumerator all
        /// read the wrapped list directly.
        /// </summary>
        private class TestSources : IEventSourceInformations
        {
            private readonly List<TestSource> sources;

            public TestSources(List<TestSource> sources)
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
}
