/*
 * Tests of the automation facade of an event context. Each test builds a TestHost, goes through
 * the Automation helper to get the facade, then drives its event sources, events and code. Results
 * are checked by what handlers print, by the Count they leave on a Payload, or by the exceptions
 * the facade raises. The license and feature tests swap managers on the same host in turn, and the
 * thread test creates the host on UiThread before calling from the test thread.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using torneTec.Common.Automation.EventManagement;
using torneTec.Common.FeatureManager;
using torneTec.Common.LicenseManager;
using Xunit;

namespace torneTec.Common.Automation.Events.Tests
{
    public class AutomationTests
    {
        /// <summary>
        /// Error code that Resynchronize is expected to carry once the license manager refuses.
        /// </summary>
        private const int NotLicensed = -2147221230;

        /// <summary>
        /// Loads the context with a null argument, creates its connections and only then asks for
        /// the automation object; every facade test starts here.
        /// </summary>
        private static IEmEventContext Automation(TestHost host)
        {
            host.Manager.LoadContext(TestHost.ContextName, null);
            host.Manager.CreateConnections(TestHost.ContextName);
            return (IEmEventContext)host.Manager.GetContextAutomation(TestHost.ContextName);
        }

        /// <summary>
        /// Disconnecting must stop the handler: the second raise prints nothing. The context code
        /// stays empty although a handler ran, so connecting alone writes no code into the context.
        /// </summary>
        [Fact]
        public void AConnectedEventRunsItsDefaultHandlerUntilDisconnected()
        {
            using (TestHost host = new TestHost())
            {
                IEmEventContext context = Automation(host);
                IEmEvent changed = context.EventSource.Children.Item("A").Events.Item("Changed");

                changed.Connect();
                // The expected text includes the trailing space before the line break.
                string printed = TestHost.Printed(() => host.A.RaiseChanged(new Payload()));
                changed.Disconnect();
                string printedAfter = TestHost.Printed(() => host.A.RaiseChanged(new Payload()));

                Assert.Equal("On_Root_A_Changed \n", printed);
                Assert.Equal("", printedAfter);
                Assert.Equal("", context.Code);
            }
        }

        /// <summary>
        /// Items are found by 0-based int position or by name; a double is neither and raises
        /// ArgumentException.
        /// </summary>
        [Fact]
        public void CollectionsFindItemsByPositionOrName()
        {
            using (TestHost host = new TestHost())
            {
                IEmEventSource root = Automation(host).EventSource;
                IEmEventSources children = root.Children;
                IEmEvents events = root.Events;
                List<string> names = new List<string>();
                foreach (IEmEventSource child in children)
                {
                    names.Add(child.Name);
                }

                Assert.Equal(new[] { "A", "B" }, names);
                Assert.Equal(2, events.Count);
                Assert.True(children.Contains("B"));
                Assert.False(events.Contains("Missing"));
                Assert.Equal("B", children.Item(1).Name);
                Assert.Equal("ValueSet", events.Item("ValueSet").Name);
                Assert.Equal(new[] { "value", "text" }, events.Item("ValueSet").ParameterNames);
                Assert.Throws<ArgumentException>(() => children.Item(1.0));
                Assert.Throws<ArgumentException>(() => events.Item(1.0));
                // A bad position raises IndexOutOfRangeException, while an unknown name raises
                // ArgumentOutOfRangeException.
                Assert.Throws<IndexOutOfRangeException>(() => children.Item(2));
                Assert.Throws<IndexOutOfRangeException>(() => events.Item(-1));
                Assert.Throws<ArgumentOutOfRangeException>(() => children.Item("C"));
                Assert.Throws<ArgumentOutOfRangeException>(() => events.Item("Missing"));
            }
        }

        /// <summary>
        /// A rejected assignment must leave the earlier code in force, so the later raise still
        /// sets Count to 7.
        /// </summary>
        [Fact]
        public void ContextCodeIsReplacedOnlyByCodeThatPythonAccepts()
        {
            using (TestHost host = new TestHost())
            {
                IEmEventContext context = Automation(host);
                IEmEvent changed = context.EventSource.Events.Item("Changed");
                changed.Connect();
                string code = "def On_Root_Changed(payload):\n    payload.Count = 7\n";

                context.Code = code;
                // The missing parenthesis makes Python reject the code, which surfaces as a
                // COMException.
                Assert.Throws<COMException>(() => context.Code = "def On_Root_Changed(payload:\n");
                Payload payload = new Payload();
                host.Root.RaiseChanged(payload);

                Assert.Equal(code, context.Code);
                Assert.Equal(7, payload.Count);
                Assert.True(host.Manager.IsContextModified(TestHost.ContextName));
            }
        }

        [Fact]
        public void EventCodeAndEnabledConfigureOneHandler()
        {
            using (TestHost host = new TestHost())
            {
                IEmEventContext context = Automation(host);
                IEmEvent changed = context.EventSource.Events.Item("Changed");
                changed.Connect();
                // Prepending a line checks that changing one handler keeps the rest of the context
                // code.
                context.Code = "x = 1\n" + context.Code;
                string function = "def On_Root_Changed(payload):\n    payload.Count = payload.Count + 1\n";
                Payload payload = new Payload();

                changed.Code = function;
                host.Root.RaiseChanged(payload);
                changed.Enabled = false;
                // Count ends at 1, not 2: the disabled handler skips the second raise while the
                // event stays connected.
                host.Root.RaiseChanged(payload);

                Assert.Equal(1, payload.Count);
                Assert.Equal(function, changed.Code);
                Assert.StartsWith("x = 1\n", context.Code);
                Assert.Equal("On_Root_Changed", changed.FunctionName);
                Assert.True(changed.IsConnected);
            }
        }

        /// <summary>
        /// Once A's callbacks report that the source is closing, its facade rejects access with
        /// this COMException error code.
        /// </summary>
        [Fact]
        public void AFacadeOfAClosedSourceIsDisconnected()
        {
            using (TestHost host = new TestHost())
            {
                IEmEventSource a = Automation(host).EventSource.Children.Item("A");

                host.A.Callbacks.EventSourceClosing();

                COMException error = Assert.Throws<COMException>(() => a.Events);
                Assert.Equal(unchecked((int)0x80010108), error.ErrorCode);
            }
        }

        /// <summary>
        /// Answers 1 for every license; the test shows that this makes configuring fail.
        /// </summary>
        private class RefusingLicenseManager : IDSLicenseManager
        {
            public int LicenseValid(string license)
            {
                return 1;
            }
        }

        /// <summary>
        /// Gives false only for the feature that allows configuring events, and null for every
        /// other feature.
        /// </summary>
        private class FeatureManager : IDSFeatureManager
        {
            public object GetFeatureValue(string featureName)
            {
                return featureName == "AutomationEventServices.MayConfigureEvents" ? (object)false : null;
            }
        }

        /// <summary>
        /// Each configuring call must throw T and leave nothing changed: the code stays non-empty
        /// and the connected event stays enabled.
        /// </summary>
        private static void AssertConfiguringThrows<T>(IEmEventContext context, IEmEvent connected, IEmEvent other) where T : Exception
        {
            Assert.Throws<T>(() => context.Code = "");
            Assert.Throws<T>(() => context.Resynchronize());
            Assert.Throws<T>(() => other.Connect());
            Assert.Throws<T>(() => connected.Disconnect());
            Assert.Throws<T>(() => connected.Enabled = false);
            Assert.Throws<T>(() => connected.Code = "");
            Assert.NotEqual("", context.Code);
            Assert.True(connected.Enabled);
        }

        /// <summary>
        /// Both gates are checked in turn on one host: a refused license gives COMException, while
        /// a denied feature gives InvalidOperationException.
        /// </summary>
        [Fact]
        public void ConfiguringNeedsTheLicenseAndTheFeature()
        {
            using (TestHost host = new TestHost())
            {
                IEmEventContext context = Automation(host);
                IEmEvents events = context.EventSource.Events;
                events.Item("Changed").Connect();

                host.Manager.SetAutomationLicense(new RefusingLicenseManager(), "Automation");
                AssertConfiguringThrows<COMException>(context, events.Item("Changed"), events.Item("ValueSet"));
                Assert.Equal(NotLicensed, Assert.Throws<COMException>(() => context.Resynchronize()).ErrorCode);

                // Clearing the license manager isolates the feature check in the second half.
                host.Manager.SetAutomationLicense(null, null);
                host.Manager.SetFeatureManager(new FeatureManager());
                AssertConfiguringThrows<InvalidOperationException>(context, events.Item("Changed"), events.Item("ValueSet"));
            }
        }

        /// <summary>
        /// The facade must marshal calls to the thread that created it.
        /// </summary>
        [Fact]
        public void ACallFromAnotherThreadRunsOnTheThreadThatCreatedTheFacade()
        {
            TestHost host = null;
            UiThread.Run(() =>
            {
                // The host and the facade are created on UiThread, while the later calls come from
                // the test thread.
                host = new TestHost();
                Automation(host);
            });
            using (host)
            {
                IEmEventContext context = (IEmEventContext)host.Manager.GetContextAutomation(TestHost.ContextName);

                IEmEventSources children = context.EventSource.Children;

                Assert.Equal("A", children.Item(0).Name);
                // The name of A is read on UiThread, not on the calling thread.
                Assert.Equal(UiThread.Id, host.A.NameReadOnThread);
                // An exception raised on the other thread still reaches the caller with its own
                // type.
                Assert.Throws<ArgumentOutOfRangeException>(() => children.Item("C"));
            }
        }
    }
}
