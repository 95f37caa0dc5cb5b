/*
 * Opens the Events dialog as a whole and checks what it leaves behind. OK with changes applies
 * generated handlers and marks the context modified, Cancel leaves the context unchanged, a syntax
 * error keeps the dialog open, and read-only mode disables editing. Other tests pass dialog state
 * between successive dialogs to check reselection, feed settings and help through small recording
 * classes, and make opening fail through a settings reader that throws. The rest check sink
 * release, facades taken while the dialog is open, tabs of other contexts and source icons. Each
 * test runs the dialog through DialogDriver.Show steps and then asserts on the host.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using torneTec.Common.Automation.EventManagement;
using torneTec.Common.Configuration;
using torneTec.Common.HelpAccess;
using torneTec.Common.Visualization;
using torneTec.Common.Automation.Events.Dialog;
using Xunit;

namespace torneTec.Common.Automation.Events.Tests
{
    public class DialogTests
    {
        [Fact]
        public void AHandlerGeneratedInTheDialogRunsAfterOK()
        {
            using (TestHost host = new TestHost())
            {
                string code = null;
                bool changed = DialogDriver.Show(host.Dialog(),
                    d => d.Select("A", "Changed"),
                    d => d.Click("toolStripButtonGenerate"),
                    d => { code = d.Editor.FullText; d.Click("buttonOK"); });

                // The generated handler runs after OK and is expected to print "On_Root_A_Changed
                // " on one line.
                string printed = TestHost.Printed(() => host.A.RaiseChanged(new Payload()));

                Assert.True(changed);
                Assert.StartsWith("def On_Root_A_Changed(payload):", code);
                Assert.Equal("On_Root_A_Changed \n", printed);
                // Applying with OK marks the context modified.
                Assert.True(host.Manager.IsContextModified(TestHost.ContextName));
            }
        }

        [Fact]
        public void CancelLeavesTheContextAsItWas()
        {
            using (TestHost host = new TestHost())
            {
                bool changed = DialogDriver.Show(host.Dialog(),
                    d => d.Select("A", "Changed"),
                    d => d.Press(Keys.Control | Keys.N),
                    d => d.Click("buttonCancel"));

                string printed = TestHost.Printed(() => host.A.RaiseChanged(new Payload()));

                Assert.False(changed);
                Assert.Equal("", printed);
                Assert.False(host.Manager.IsContextModified(TestHost.ContextName));
                // The saved file equals an empty events file, so nothing generated before Cancel
                // is kept.
                Assert.Equal(TestHost.EventsFile("", ""), host.Save());
            }
        }

        [Fact]
        public void OKWithASyntaxErrorKeepsTheDialogOpenAndShowsTheError()
        {
            using (TestHost host = new TestHost())
            {
                DialogDriver driver = null;
                bool changed = DialogDriver.Show(host.Dialog(),
                    d => { d.Editor.FullText = "x = 1\ndef f(:\n    pass\n"; d.Click("buttonOK"); },
                    d =>
                    {
                        driver = d;
                        Assert.True(d.InfoIsRed);
                        Assert.Equal(2, d.Editor.Selection.RowStart);
                        d.Click("buttonCancel");
                    });

                // Closing with Cancel afterwards reports no change, and one message box reported
                // the error at OK.
                Assert.False(changed);
                Assert.Single(driver.MessageBoxes);
            }
        }

        [Fact]
        public void AReadOnlyDialogAllowsNoEditing()
        {
            using (TestHost host = new TestHost())
            {
                EventsDialog dialog = host.Dialog();
                // ReadOnly is set before the dialog is shown.
                dialog.ReadOnly = true;
                DialogDriver.Show(dialog,
                    d => d.Select("A", "Changed"),
                    d =>
                    {
                        // The generate shortcut has no effect in read-only mode, so the editor
                        // stays empty.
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
                EventsDialog first = host.Dialog();
                // The first dialog ends with B's ValueSet selected, and its DialogState carries
                // that selection to later dialogs.
                DialogDriver.Show(first, d => d.Select("B", "ValueSet"), d => d.Click("buttonCancel"));
                string reselected = null;
                string selectedSource = null;

                EventsDialog second = host.Dialog();
                second.DialogState = first.DialogState;
                DialogDriver.Show(second, d => { reselected = d.Tree.SelectedNode.FullPath; d.Click("buttonCancel"); });
                EventsDialog third = host.Dialog();
                third.DialogState = first.DialogState;
                // A given source overrides the remembered node. The expected path keeps the
                // remembered event name, ValueSet, under C.
                third.SetSelectedEventSource(host.C);
                DialogDriver.Show(third, d => { selectedSource = d.Tree.SelectedNode.FullPath; d.Click("buttonCancel"); });

                Assert.Equal(@"Root\B\ValueSet", reselected);
                Assert.Equal(@"Root\A\C\ValueSet", selectedSource);
            }
        }

        private class Settings : IReadSettings, IWriteSettings
        {
            /// <summary>
            /// Values are keyed as key, dot, value name, for example EventsDialog.SizeWidth; a
            /// missing entry returns the default.
            /// </summary>
            public readonly Dictionary<string, int> Values = new Dictionary<string, int>();

            public int ReadInt32(string key, string valueName, int defaultValue)
            {
                if (valueName == "Broken")
                {
                    throw new InvalidOperationException("unreadable settings");
                }
                int value;
                return Values.TryGetValue(key + "." + valueName, out value) ? value : defaultValue;
            }

            public void WriteInt32(string key, string valueName, int value)
            {
                Values[key + "." + valueName] = value;
            }
        }

        private class HelpManager : IHelpManager
        {
            /// <summary>
            /// Each call is recorded as helpFile, helpId, command and data joined by commas.
            /// </summary>
            public readonly List<string> Calls = new List<string>();

            public void DisplayHelp(string helpFile, int helpId, HelpCommands command, int data)
            {
                Calls.Add(helpFile + "," + helpId + "," + command + "," + data);
            }
        }

        [Fact]
        public void SettingsAreReadAtOpeningAndWrittenAtClosing()
        {
            using (TestHost host = new TestHost())
            {
                Settings settings = new Settings();
                // Seeded values that the dialog must read when it opens.
                settings.Values["EventsDialog.SizeWidth"] = 820;
                settings.Values["EventsDialog.VerticalSplitterDistance"] = 250;
                EventsDialog dialog = host.Dialog();
                dialog.SetSettingsReader(settings);
                dialog.SetSettingsWriter(settings);
                int width = 0;
                int splitter = 0;

                DialogDriver.Show(dialog, d =>
                {
                    width = d.Form.Width;
                    splitter = d.Field<SplitContainer>("splitContainerVertical").SplitterDistance;
                    // Changing the width lets the value written on closing be told apart from the
                    // seeded one.
                    d.Form.Width = 850;
                    // Settings are written even when the dialog closes with Cancel.
                    d.Click("buttonCancel");
                });

                Assert.Equal(820, width);
                Assert.Equal(250, splitter);
                Assert.Equal(850, settings.Values["EventsDialog.SizeWidth"]);
                // Six entries in all after closing, the two seeded keys included.
                Assert.Equal(6, settings.Values.Count);
            }
        }

        [Fact]
        public void HelpButtonAndF1ShowTheHelpID()
        {
            using (TestHost host = new TestHost())
            {
                HelpManager help = new HelpManager();
                EventsDialog dialog = host.Dialog();
                dialog.SetHelpManager(help);
                dialog.SetHelpID(4711);

                DialogDriver.Show(dialog,
                    d => d.Click("buttonHelp"),
                    d =>
                    {
                        // OnHelpRequested is protected, so F1 is imitated by calling it through
                        // reflection.
                        d.Form.GetType().GetMethod("OnHelpRequested", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(d.Form, new object[] { new HelpEventArgs(Point.Empty) });
                        d.Click("buttonCancel");
                    });

                // Both routes give the same call. The leading comma shows the help file part is
                // empty.
                Assert.Equal(new[] { ",4711,HELP_CONTEXT,0", ",4711,HELP_CONTEXT,0" }, help.Calls);
            }
        }

        [Fact]
        public void ADialogThatCannotOpenIsReportedAndRethrows()
        {
            using (TestHost host = new TestHost())
            {
                EventsDialog dialog = host.Dialog();
                // Reading settings at opening throws.
                dialog.SetSettingsReader(new BrokenSettings());

                // UiThread.Run shows the dialog on a UI thread. The exception is expected to reach
                // the test after the error has been reported in the captured messages.
                string messages = TestHost.Messages(() => Assert.Throws<InvalidOperationException>(() => UiThread.Run(() => dialog.ShowDialog(null))));

                Assert.Contains("Error CannotShowEventsDialog", messages);
                // The nested error line carries the exception message.
                Assert.Contains("  Error InternalError (AutomationEventServices 216.1 #8): unreadable settings", messages);
            }
        }

        private class BrokenSettings : IReadSettings
        {
            public int ReadInt32(string key, string valueName, int defaultValue)
            {
                throw new InvalidOperationException("unreadable settings");
            }
        }

        [Fact]
        public void OKAfterSynchronizeReleasesTheSinksOfSourcesLeftWithoutConnections()
        {
            using (TestHost host = new TestHost())
            {
                EventsDialog dialog = host.Dialog(TestHost.EventsFile("def On_Root_B_Changed(payload):\n    pass\n",
                    "<source key=\"2\">" + TestHost.Event("Changed", "On_Root_B_Changed") + "</source>"));
                DialogDriver driver = null;

                bool changed = DialogDriver.Show(dialog,
                    d => { driver = d; d.Press(Keys.Control | Keys.S); },
                    d => { d.Answers.Enqueue(DialogResult.Yes); d.Select("B", "Changed"); d.Click("toolStripButtonDelete"); },
                    d => d.Click("buttonOK"));

                Assert.True(changed);
                // Only the delete confirmation is shown.
                Assert.Single(driver.MessageBoxes);
                // After OK, B has no connection left and its callbacks are expected to be null.
                Assert.Null(host.B.Callbacks);
                // The saved file is back to an empty events file.
                Assert.Equal(TestHost.EventsFile("", ""), host.Save());
            }
        }

        [Fact]
        public void AFacadeTakenWhileTheDialogIsOpenStaysConnectedAfterOK()
        {
            // Made on the UI thread, as a host does, so that the facades call back to that thread.
            TestHost host = null;
            UiThread.Run(() => host = new TestHost());
            using (host)
            {
                IEmEventSource a = null;
                DialogDriver.Show(host.Dialog(),
                    d => a = ((IEmEventContext)host.Manager.GetContextAutomation(TestHost.ContextName)).EventSource.Children.Item("A"),
                    d => d.Click("buttonOK"));

                // The facade still answers after OK.
                Assert.Equal("A", a.Name);
            }
        }

        [Fact]
        public void ASourceFoundInAnotherTabGetsTheButtonsOfItsEvent()
        {
            using (TestHost host = new TestHost())
            {
                // A second context on its own source shows as a second tab in the dialog.
                host.Manager.CreateContext("other", null, new TestSource("Other"));
                host.Manager.LoadContext("other", null);
                host.Manager.CreateConnections("other");
                EventsDialog first = host.Dialog();
                // The first dialog ends with the Changed event of the other context's root
                // selected in tab 1.
                DialogDriver.Show(first, d => d.Tabs.SelectedIndex = 1, d => d.Select("Changed"), d => d.Click("buttonCancel"));
                int tab = -1;
                string selected = null;
                bool generate = false;

                EventsDialog second = host.Dialog();
                second.DialogState = first.DialogState;
                // Given A, the dialog is expected to switch back to tab 0 and select A's Changed.
                // The toolbar follows the event node, so Generate is enabled.
                second.SetSelectedEventSource(host.A);
                DialogDriver.Show(second, d =>
                {
                    tab = d.Tabs.SelectedIndex;
                    selected = d.Tree.SelectedNode.FullPath;
                    generate = d.Enabled("toolStripButtonGenerate");
                    d.Click("buttonCancel");
                });

                Assert.Equal(0, tab);
                Assert.Equal(@"Root\A\Changed", selected);
                Assert.True(generate);
            }
        }

        private class IconSource : TestSource, IIconProvider
        {
            public IconSource(TestSource parent)
                : base("WithIcon", 7, parent)
            {
            }

            public Icon Icon
            {
                get { return SystemIcons.Information; }
            }
        }

        private class HandleSource : TestSource, IUnmanagedIconProvider
        {
            /// <summary>
            /// Backs the handle given out as IconHandle.
            /// </summary>
            private readonly Bitmap bitmap = new Bitmap(16, 16);

            public HandleSource(TestSource parent)
                : base("WithHandle", 8, parent)
            {
                // GetHbitmap creates a GDI bitmap handle from the bitmap.
                IconHandle = bitmap.GetHbitmap();
            }

            public IntPtr IconHandle { get; private set; }

            public IntPtr Detached { get; private set; }

            /// <summary>
            /// Records the handle the dialog hands back.
            /// </summary>
            public void HandleDetached(IntPtr iconHandle)
            {
                Detached = iconHandle;
            }
        }

        [Fact]
        public void SourcesThatProvideAnIconShowIt()
        {
            using (TestHost host = new TestHost())
            {
                // The node appears under B as WithIcon, so constructing it with B as parent is all
                // the test needs.
                new IconSource(host.B);
                HandleSource withHandle = new HandleSource(host.B);
                int[] images = null;

                DialogDriver.Show(host.Dialog(), d =>
                {
                    images = new[] { d.Select("A").ImageIndex, d.Select("B", "WithIcon").ImageIndex, d.Select("B", "WithHandle").ImageIndex };
                    d.Click("buttonCancel");
                });

                // A, with no icon, shows image 0, and the two icon sources show the numbers they
                // passed to the base constructor.
                Assert.Equal(new[] { 0, 7, 8 }, images);
                // The dialog is expected to return the same handle through HandleDetached.
                Assert.Equal(withHandle.IconHandle, withHandle.Detached);
            }
        }
    }
}
