/*
 * Tests that load and save a context's events file through TestHost, covering a lossless round
 * trip, rejected files, skipped broken entries, uncompilable code and initialization code.
 */
using System;
using System.Xml;
using Xunit;

namespace torneTec.Common.Automation.Events.Tests
{
    public class ContextTests
    {
        /// <summary>
        /// Handler shared by the tests; each run adds one to Count.
        /// </summary>
        private const string Code = "def On_Root_Changed(payload):\n    payload.Count = payload.Count + 1\n";

        /// <summary>
        /// Covers the root source key "" and a nested key "1,5" with a disabled event. Saving must
        /// reproduce the file exactly, and loading alone must not mark the context modified.
        /// </summary>
        [Fact]
        public void LoadAndSaveGiveTheSameFile()
        {
            string file = TestHost.EventsFile(Code,
                "<source key=\"\">" + TestHost.Event("Changed", "On_Root_Changed") + "</source>" +
                "<source key=\"1,5\">" + TestHost.Event("ValueSet", "On_Root_A_C_ValueSet", false) + "</source>");
            using (TestHost host = new TestHost())
            {
                host.Load(file);

                Assert.Equal(file, host.Save());
                Assert.False(host.Manager.IsContextModified(TestHost.ContextName));
            }
        }

        /// <summary>
        /// Covers a wrong root element, a wrong version, a wrong context name and malformed XML.
        /// Each load throws an XmlException, reports a format error, and empties a context that
        /// held a valid file before.
        /// </summary>
        [Theory]
        [InlineData("<?xml version=\"1.0\"?><handlers version=\"1.0\" context=\"ctx\" />")]
        [InlineData("<?xml version=\"1.0\"?><events version=\"2.0\" context=\"ctx\" />")]
        [InlineData("<?xml version=\"1.0\"?><events version=\"1.0\" context=\"other\" />")]
        [InlineData("<?xml version=\"1.0\"?><events version=\"1.0\" context=\"ctx\"><handlers>x = 1</events>")]
        public void AFileInTheWrongFormatIsReportedAndLeavesTheContextEmpty(string file)
        {
            using (TestHost host = new TestHost())
            {
                host.Load(TestHost.EventsFile(Code, "<source key=\"\">" + TestHost.Event("Changed", "On_Root_Changed") + "</source>"));

                string messages = TestHost.Messages(() => Assert.ThrowsAny<XmlException>(() => host.Load(file)));

                Assert.StartsWith("Error EventsFileFormatError", messages);
                Assert.Equal(TestHost.EventsFile("", ""), host.Save());
            }
        }

        /// <summary>
        /// Five faults: a source without key, the key "1,x", an event without a name, a second
        /// Changed in the same source, and an event without a function. Only the valid entries
        /// survive the save.
        /// </summary>
        [Fact]
        public void BrokenSourcesAndEventsAreReportedAndSkipped()
        {
            string good = TestHost.Event("Changed", "On_Root_Changed");
            string file = TestHost.EventsFile(Code,
                "<source>" + TestHost.Event("ValueSet", "f1") + "</source>" +
                "<source key=\"1,x\">" + TestHost.Event("ValueSet", "f2") + "</source>" +
                "<source key=\"\">" + good + "<event function=\"f3\" />" + TestHost.Event("Changed", "f4") + "</source>" +
                "<source key=\"2\"><event name=\"ValueSet\" />" + TestHost.Event("Changed", "On_Root_B_Changed") + "</source>");
            using (TestHost host = new TestHost())
            {
                string messages = TestHost.Messages(() => host.Load(file));

                // The number of pieces minus one is the number of times the error name occurs.
                Assert.Equal(5, messages.Split(new[] { "EventsFileFormatError" }, StringSplitOptions.None).Length - 1);
                Assert.Equal(TestHost.EventsFile(Code,
                    "<source key=\"\">" + good + "</source><source key=\"2\">" + TestHost.Event("Changed", "On_Root_B_Changed") + "</source>"),
                    host.Save());
            }
        }

        /// <summary>
        /// When Python rejects the code, the load reports it but keeps the code, so saving writes
        /// it back unchanged.
        /// </summary>
        [Fact]
        public void CodeThatPythonRejectsIsReportedAndKept()
        {
            const string badCode = "def On_Root_Changed(payload:\n    pass\n";
            using (TestHost host = new TestHost())
            {
                string messages = TestHost.Messages(() => host.Load(TestHost.EventsFile(badCode, "")));

                string[] lines = messages.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                Assert.StartsWith("Error CreateContextError", lines[0]);
                // The Python error is a child message, so it is indented under the context error.
                Assert.StartsWith("  Error PythonError", lines[1]);
                Assert.Equal(TestHost.EventsFile(badCode, ""), host.Save());
            }
        }

        /// <summary>
        /// The handler stores 42 = 40 + 2, which proves that step was defined by the initialization
        /// code before the handler code ran; the load reports no messages.
        /// </summary>
        [Fact]
        public void InitializationCodeRunsBeforeTheHandlerCode()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.SetContextInitializationCode(TestHost.ContextName, "step = 40\n");
                string messages = TestHost.Messages(() => host.Connect(TestHost.EventsFile(
                    "start = step + 2\ndef On_Root_Changed(payload):\n    payload.Count = start\n",
                    "<source key=\"\">" + TestHost.Event("Changed", "On_Root_Changed") + "</source>")));
                Payload payload = new Payload();

                host.Root.RaiseChanged(payload);

                Assert.Equal("", messages);
                Assert.Equal(42, payload.Count);
            }
        }
    }
}
