using System;
using System.Windows.Forms;
using torneTec.Common.Automation.Events.Dialog;
using Xunit;

namespace torneTec.Common.Automation.Events.Tests
{
    public class DialogTests
    {
        private static EventsDialog Dialog(TestHost host)
        {
            host.Manager.LoadContext(TestHost.ContextName, null);
            host.Manager.CreateConnections(TestHost.ContextName);
            EventsDialog dialog = new EventsDialog();
            dialog.SetEventManager(host.Manager);
            return dialog;
        }

        [Fact]
        public void AHandlerGeneratedInTheDialogRunsAfterOK()
        {
            using (TestHost host = new TestHost())
            {
                string code = null;
                bool changed = DialogDriver.Show(Dialog(host),
                    d => d.Select("A", "Changed"),
                    d => d.Click("toolStripButtonGenerate"),
                    d => { code = d.Editor.FullText; d.Click("buttonOK"); });

                string printed = TestHost.Printed(() => host.A.RaiseChanged(new Payload()));

                Assert.True(changed);
                Assert.StartsWith("def On_Root_A_Changed(payload):", code);
                Assert.Equal("On_Root_A_Changed \n", printed);
                Assert.True(host.Manager.IsContextModified(TestHost.ContextName));
            }
        }

        [Fact]
        public void CancelLeavesTheContextAsItWas()
        {
            using (TestHost host = new TestHost())
            {
                bool changed = DialogDriver.Show(Dialog(host),
                    d => d.Select("A", "Changed"),
                    d => d.Press(Keys.Control | Keys.N),
                    d => d.Click("buttonCancel"));

                string printed = TestHost.Printed(() => host.A.RaiseChanged(new Payload()));

                Assert.False(changed);
                Assert.Equal("", printed);
                Assert.False(host.Manager.IsContextModified(TestHost.ContextName));
                Assert.Equal(TestHost.EventsFile("", ""), host.Save());
            }
        }

        [Fact]
        public void OKWithASyntaxErrorKeepsTheDialogOpenAndShowsTheError()
        {
            using (TestHost host = new TestHost())
            {
                DialogDriver driver = null;
                bool changed = DialogDriver.Show(Dialog(host),
                    d => { d.Editor.FullText = "x = 1\ndef f(:\n    pass\n"; d.Click("buttonOK"); },
                    d =>
                    {
                        driver = d;
                        Assert.True(d.InfoIsRed);
                        Assert.Equal(2, d.Editor.Selection.RowStart);
                        d.Click("buttonCancel");
                    });

                Assert.False(changed);
                Assert.Single(driver.MessageBoxes);
            }
        }

        [Fact]
        public void AReadOnlyDialogAllowsNoEditing()
        {
            using (TestHost host = new TestHost())
            {
                EventsDialog dialog = Dialog(host);
                dialog.ReadOnly = true;
                DialogDriver.Show(dialog,
                    d => d.Select("A", "Changed"),
                    d =>
                    {
                        d.Press(Keys.Control | Keys.N);
                        Assert.Equal("", d.Editor.FullText);
                        Assert.True(d.Editor.IsReadOnly);
                        Assert.False(d.Field<ToolStrip>("toolStripTreeView").Enabled);
                        Assert.False(d.Field<ToolStrip>("toolStripEditor").Enabled);
                        Assert.False(d.Field<Button>("buttonOK").Enabled);
                        d.Click("buttonCancel");
                    });
            }
        }

        [Fact]
        public void TheDialogReselectsTheLastSelectionUnlessASourceIsGiven()
        {
            using (TestHost host = new TestHost())
            {
                EventsDialog first = Dialog(host);
                DialogDriver.Show(first, d => d.Select("B", "ValueSet"), d => d.Click("buttonCancel"));
                string reselected = null;
                string selectedSource = null;

                EventsDialog second = Dialog(host);
                second.DialogState = first.DialogState;
                DialogDriver.Show(second, d => { reselected = d.Tree.SelectedNode.FullPath; d.Click("buttonCancel"); });
                EventsDialog third = Dialog(host);
                third.DialogState = first.DialogState;
                third.SetSelectedEventSource(host.C);
                DialogDriver.Show(third, d => { selectedSource = d.Tree.SelectedNode.FullPath; d.Click("buttonCancel"); });

                Assert.Equal(@"Root\B\ValueSet", reselected);
                Assert.Equal(@"Root\A\C\ValueSet", selectedSource);
            }
        }
    }
}
