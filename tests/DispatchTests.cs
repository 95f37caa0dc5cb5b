/*
 * Checks how connected Python handlers run when test sources raise events, without opening the
 * dialog. Each test loads an events file into the host, connects it, raises events on test sources
 * and then reads the payload count, the captured messages or the saved file. Handlers built from
 * one template add different steps to a counter, so the total shows which of them ran.
 */
using System;
using Xunit;

namespace torneTec.Common.Automation.Events.Tests
{
    public class DispatchTests
    {
        /// <summary>
        /// Template for a handler: {0} is the function name and {1} the amount added to
        /// payload.Count.
        /// </summary>
        private const string CountUp = "def {0}(payload):\n    payload.Count = payload.Count + {1}\n";

        /// <summary>
        /// For example, Handler("On_Root_A_Changed", 100) gives a def that adds 100 to
        /// payload.Count.
        /// </summary>
        private static string Handler(string name, int step)
        {
            return string.Format(CountUp, name, step);
        }

        [Fact]
        public void ARaisedEventRunsItsHandler()
        {
            using (TestHost host = new TestHost())
            {
                host.Connect(TestHost.EventsFile(Handler("On_Root_A_C_Changed", 1), TestHost.Source("1,5", TestHost.Event("Changed", "On_Root_A_C_Changed"))));
                Payload payload = new Payload();

                host.C.RaiseChanged(payload);

                Assert.Equal(1, payload.Count);
            }
        }

        [Fact]
        public void UnknownEventsAndKeysAreDroppedWithAWarning()
        {
            string known = TestHost.Event("Changed", "On_Root_Changed");
            using (TestHost host = new TestHost())
            {
                // Load and CreateConnections are separate here so that the warnings raised while
                // connecting can be captured. "Missing" is no event of the source, and the key "9"
                // matches no source, as the expected warnings show.
                host.Load(TestHost.EventsFile(Handler("On_Root_Changed", 1),
                    TestHost.Source("", known, TestHost.Event("Missing", "f")) + TestHost.Source("9", TestHost.Event("Changed", "g"))));

                string messages = TestHost.Messages(() => host.Manager.CreateConnections(TestHost.ContextName));

                Assert.Contains("Warning UnknownEvent ", messages);
                Assert.Contains("Warning UnknownEventSourceKey ", messages);
                Assert.True(host.Manager.IsContextModified(TestHost.ContextName));
                // Both unknown entries are removed from the saved file, and the context counts as
                // modified.
                Assert.Equal(TestHost.EventsFile(Handler("On_Root_Changed", 1), TestHost.Source("", known)), host.Save());
            }
        }

        [Fact]
        public void ContextsOnOneSourceEachRunTheirOwnEnabledHandler()
        {
            using (TestHost host = new TestHost())
            {
                // A second context on the same root source.
                host.Manager.CreateContext("other", null, host.Root);
                host.Connect(TestHost.EventsFile(Handler("On_Root_Changed", 1) + Handler("On_Root_A_Changed", 100),
                    TestHost.Source("", TestHost.Event("Changed", "On_Root_Changed")) + TestHost.Source("1", TestHost.Event("Changed", "On_Root_A_Changed", false))));
                // The events file names its context as "ctx" in quotes, so this Replace retargets
                // the copy to the other context, whose root handler adds 10.
                host.Load(TestHost.EventsFile(Handler("On_Root_Changed", 10), TestHost.Source("", TestHost.Event("Changed", "On_Root_Changed"))).Replace("\"ctx\"", "\"other\""), "other");
                host.Manager.CreateConnections("other");
                Payload payload = new Payload();

                host.Root.RaiseChanged(payload);
                host.A.RaiseChanged(payload);

                // 1 from this context's root handler plus 10 from the other context's; A's
                // disabled handler adds nothing.
                Assert.Equal(11, payload.Count);
            }
        }

        [Fact]
        public void AFailingHandlerIsReportedAndNotRunAgainUntilReload()
        {
            using (TestHost host = new TestHost())
            {
                // The handler counts before raising, so the count shows how often it ran.
                host.Connect(TestHost.EventsFile("def On_Root_Changed(payload):\n    payload.Count = payload.Count + 1\n    raise ValueError('broken')\n",
                    TestHost.Source("", TestHost.Event("Changed", "On_Root_Changed"))));
                Payload payload = new Payload();

                string messages = TestHost.Messages(() =>
                {
                    host.Root.RaiseChanged(payload);
                    host.Root.RaiseChanged(payload);
                });
                // Only the first raise ran the handler.
                Assert.Equal(1, payload.Count);
                Assert.Contains("Error ExecuteHandlerError", messages);
                Assert.Contains("  Error PythonError", messages);
                Assert.Contains("broken", messages);

                host.Manager.ReloadEvents();
                // After ReloadEvents the handler runs again; messages are captured to hold its new
                // error report.
                TestHost.Messages(() => host.Root.RaiseChanged(payload));
                Assert.Equal(2, payload.Count);
            }
        }

        [Fact]
        public void AClosedSourceRunsNoHandlerUntilItIsAddedAgain()
        {
            using (TestHost host = new TestHost())
            {
                host.Connect(TestHost.EventsFile(Handler("On_Root_A_C_Changed", 1), TestHost.Source("1,5", TestHost.Event("Changed", "On_Root_A_C_Changed"),
                    TestHost.Event("ValueSet", "On_Root_A_C_ValueSet", false))));
                Payload payload = new Payload();

                // Closing A also unadvises its child C.
                host.A.Callbacks.EventSourceClosing();
                host.C.RaiseChanged(payload);
                Assert.Equal(0, payload.Count);
                Assert.False(host.C.HasHandlers);

                // Adding C back reconnects its enabled event.
                host.Manager.EventSourceAdded(host.C);
                host.C.RaiseChanged(payload);
                Assert.Equal(1, payload.Count);
                // The disabled event stays unadvised.
                Assert.False(host.C.HasValueSetHandlers);
            }
        }

        [Fact]
        public void ADeletedSourceLosesItsConnections()
        {
            using (TestHost host = new TestHost())
            {
                host.Connect(TestHost.EventsFile(Handler("On_Root_A_C_Changed", 1), TestHost.Source("1,5", TestHost.Event("Changed", "On_Root_A_C_Changed"))));

                // Deleting the source removes its connection from the saved file, while the
                // function stays in the code.
                host.C.Callbacks.EventSourceDeleting();

                Assert.False(host.C.HasHandlers);
                Assert.Equal(TestHost.EventsFile(Handler("On_Root_A_C_Changed", 1), ""), host.Save());
            }
        }

        [Fact]
        public void ARenameRewritesTheHandlerNames()
        {
            using (TestHost host = new TestHost())
            {
                host.Connect(TestHost.EventsFile(Handler("On_Root_A_Changed", 1), TestHost.Source("1", TestHost.Event("Changed", "On_Root_A_Changed"))));
                Payload payload = new Payload();

                // The rename rewrites both the function name in the code and the connection, and
                // marks the context modified.
                host.A.Name = "Alpha";
                host.A.RaiseChanged(payload);

                Assert.True(host.Manager.IsContextModified(TestHost.ContextName));
                Assert.Equal(1, payload.Count);
                Assert.Equal(TestHost.EventsFile(Handler("On_Root_Alpha_Changed", 1), TestHost.Source("1", TestHost.Event("Changed", "On_Root_Alpha_Changed"))), host.Save());
            }
        }
    }
}
