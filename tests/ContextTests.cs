using System;
using System.Xml;
using Xunit;

namespace torneTec.Common.Automation.Events.Tests
{
    public class ContextTests
    {
        private const string Code = "def On_Root_Changed(payload):\n    payload.Count = payload.Count + 1\n";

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
    }
}
