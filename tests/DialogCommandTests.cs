/*
 * Drives an open Events dialog through its toolbar buttons, menu items and shortcut keys, then
 * checks the tree images, the editor text, the info line and, after OK, which Python handlers run.
 * Each test builds a TestHost and opens a dialog on an events file made from Python code and
 * source entries. It then passes DialogDriver.Show a series of steps that run in order against the
 * shown form, and the last step closes the form with OK or Cancel. Queued Answers supply the
 * replies to confirmation boxes. Private handlers are reached by reflection where no control
 * raises them.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using torneTec.Common.Automation.Events.Dialog;
using Xunit;

namespace torneTec.Common.Automation.Events.Tests
{
    /// <summary>
    /// The commands of the open Events dialog, through its toolbars, menus and keys.
    /// </summary>
    public class DialogCommandTests
    {
        // Tree images (ImageIndex of the dialog).
        private const int NoHandler = 2;
        private const int WithHandler = 3;
        private const int Disabled = 4;
        /// <summary>
        /// NotFound is the image the tests expect once a lookup or a synchronize fails to find a
        /// connected function in the editor text.
        /// </summary>
        private const int NotFound = 6;

        /// <summary>
        /// Two handlers, one printing "a" and one printing "b", so the captured output tells which
        /// of two connections ran; some tests append further defs to this text.
        /// </summary>
        private const string CodeAB = "def On_Root_A_Changed(payload):\n    print(\"a\")\n\ndef On_Root_B_Changed(payload):\n    print(\"b\")\n";

        /// <summary>
        /// Reads the ImageIndex of the tree node reached by path, which is the connection state
        /// compared against the constants above.
        /// </summary>
        private static int Image(DialogDriver d, params string[] path)
        {
            return d.Node(path).ImageIndex;
        }

        /// <summary>
        /// FullPath joins node texts with the tree's backslash separator and starts at the root
        /// node, so selecting "B","Changed" yields @"Root\B\Changed".
        /// </summary>
        private static string Selected(DialogDriver d)
        {
            return d.Tree.SelectedNode.FullPath;
        }

        [Fact]
        public void EnableTogglesTheSelectedConnectionAndADisabledHandlerDoesNotRunAfterOK()
        {
            using (TestHost host = new TestHost())
            {
                // Both functions are connected and enabled at the start, so any image change comes
                // from the toggles below.
                EventsDialog dialog = host.Dialog(TestHost.EventsFile(CodeAB,
                    TestHost.Source("1", TestHost.Event("Changed", "On_Root_A_Changed")) + TestHost.Source("2", TestHost.Event("Changed", "On_Root_B_Changed"))));

                // Show returns whether the dialog reports a change. The first step only selects,
                // so the second step sees the button caption for a connected, enabled handler.
                bool changed = DialogDriver.Show(dialog,
                    d => d.Select("A", "Changed"),
                    d =>
                    {
                        Assert.Equal("Disable event handler", d.Field<ToolStripButton>("toolStripButtonEnable").Text);
                        // The three toggles go through the toolbar button, Ctrl+E and the menu
                        // item in turn: enabled to disabled, back to enabled, then disabled again.
                        // The button caption follows each state.
                        d.Click("toolStripButtonEnable");
                        Assert.Equal(Disabled, Image(d, "A", "Changed"));
                        Assert.Equal("Enable event handler.", d.Field<ToolStripButton>("toolStripButtonEnable").Text);
                        d.Press(Keys.Control | Keys.E);
                        Assert.Equal(WithHandler, Image(d, "A", "Changed"));
                        Assert.Equal("Disable event handler", d.Field<ToolStripButton>("toolStripButtonEnable").Text);
                        d.Click("menuItemEnableHandler");
                        Assert.Equal(Disabled, Image(d, "A", "Changed"));
                        // B's connection keeps its image, so a toggle touches only the selected
                        // connection.
                        Assert.Equal(WithHandler, Image(d, "B", "Changed"));
                        d.Click("buttonOK");
                    });

                // Printed captures what the Python print calls write while both sources raise
                // Changed.
                string printed = TestHost.Printed(() =>
                {
                    host.A.RaiseChanged(new Payload());
                    host.B.RaiseChanged(new Payload());
                });

                Assert.True(changed);
                // Only B's output appears, so the connection left disabled at OK does not run.
                Assert.Equal("b\n", printed);
            }
        }

        [Fact]
        public void DeleteAsksThenRemovesTheFunctionAndTheConnectionAndNoKeepsBoth()
        {
            using (TestHost host = new TestHost())
            {
                // A third function gives A a second connection, so deletes can be tried on three
                // connections through three different commands.
                string code = CodeAB + "\ndef On_Root_A_ValueSet(value, text):\n    print(\"v\")\n";
                EventsDialog dialog = host.Dialog(TestHost.EventsFile(code,
                    TestHost.Source("1", TestHost.Event("Changed", "On_Root_A_Changed"), TestHost.Event("ValueSet", "On_Root_A_ValueSet"))
                    + TestHost.Source("2", TestHost.Event("Changed", "On_Root_B_Changed"))));
                // The driver is taken out of the lambdas so that its recorded message boxes can be
                // counted after the dialog has closed.
                DialogDriver driver = null;
                string kept = null;

                bool changed = DialogDriver.Show(dialog,
                    d => { driver = d; d.Answers.Enqueue(DialogResult.No); d.Select("A", "Changed"); d.Click("toolStripButtonDelete"); },
                    d =>
                    {
                        // Snapshot of the editor after the refused delete, compared with the
                        // original code once the dialog is closed.
                        kept = d.Editor.FullText;
                        Assert.Equal(WithHandler, Image(d, "A", "Changed"));
                        // Each later delete gets a Yes and takes a different path: the toolbar
                        // button, the menu item, then the Delete key in the tree.
                        d.Answers.Enqueue(DialogResult.Yes);
                        d.Click("toolStripButtonDelete");
                    },
                    d => { d.Answers.Enqueue(DialogResult.Yes); d.Select("A", "ValueSet"); d.Click("menuItemDeleteHandler"); },
                    d => { d.Answers.Enqueue(DialogResult.Yes); d.Select("B", "Changed"); d.PressInTree(Keys.Delete); },
                    d =>
                    {
                        // After three confirmed deletes every connection shows no handler, and no
                        // def is left in the editor.
                        Assert.Equal(new[] { NoHandler, NoHandler, NoHandler }, new[] { Image(d, "A", "Changed"), Image(d, "A", "ValueSet"), Image(d, "B", "Changed") });
                        Assert.DoesNotContain("def", d.Editor.FullText);
                        d.Click("buttonOK");
                    });

                // A's Changed no longer has a handler, so raising it prints nothing.
                string printed = TestHost.Printed(() => host.A.RaiseChanged(new Payload()));

                Assert.True(changed);
                // The editor text may carry CRLF line ends, so they are folded to LF before
                // comparing with the source text.
                Assert.Equal(code, kept.Replace("\r\n", "\n"));
                // Four boxes: one for the refused delete and one for each of the three confirmed
                // deletes.
                Assert.Equal(4, driver.MessageBoxes.Count);
                Assert.Equal("", printed);
                // With every connection removed, the saved file holds no source element.
                Assert.DoesNotContain("<source", host.Save());
            }
        }

        [Fact]
        public void ASourceNodeMenuDisablesOrDeletesEveryConnectionBelowIt()
        {
            using (TestHost host = new TestHost())
            {
                // Adds a function for the connection under A's child C, so the branch below A
                // holds two connections and B holds one outside it.
                string code = CodeAB + "\ndef On_Root_A_C_Changed(payload):\n    print(\"c\")\n";
                EventsDialog dialog = host.Dialog(TestHost.EventsFile(code,
                    TestHost.Source("1", TestHost.Event("Changed", "On_Root_A_Changed")) + TestHost.Source("1,5", TestHost.Event("Changed", "On_Root_A_C_Changed"))
                    + TestHost.Source("2", TestHost.Event("Changed", "On_Root_B_Changed"))));
                DialogDriver driver = null;

                DialogDriver.Show(dialog,
                    d => { driver = d; d.Select("A"); d.Click("disableAllToolStripMenuItem"); },
                    d =>
                    {
                        // Both connections below A are disabled, while B's connection, outside the
                        // branch, keeps its handler.
                        Assert.Equal(new[] { Disabled, Disabled, WithHandler }, new[] { Image(d, "A", "Changed"), Image(d, "A", "C", "Changed"), Image(d, "B", "Changed") });
                        d.Answers.Enqueue(DialogResult.Yes);
                        // Deleting the branch is confirmed once for all connections below A.
                        d.Click("deleteAllEventHandlerBelowThisNodeToolStripMenuItem");
                    },
                    d =>
                    {
                        Assert.Equal(new[] { NoHandler, NoHandler, WithHandler }, new[] { Image(d, "A", "Changed"), Image(d, "A", "C", "Changed"), Image(d, "B", "Changed") });
                        // Collects the def lines cut at the opening parenthesis. Only B's function
                        // remains, so the branch delete also removed both functions under A.
                        Assert.Equal("def On_Root_B_Changed", string.Join("|", d.Editor.FullText.Split('\n').Where(l => l.StartsWith("def")).Select(l => l.Split('(')[0])));
                        d.Click("buttonCancel");
                    });

                // One box only: the branch delete asked once and disabling asked nothing.
                Assert.Single(driver.MessageBoxes);
            }
        }

        [Fact]
        public void LocateInCodePutsTheCaretOnTheDefOrMarksTheFunctionAsNotFound()
        {
            using (TestHost host = new TestHost())
            {
                // Two leading lines push the first def to row 3 and B's def to row 6, with rows
                // counted from 1. On_Root_A_ValueSet is connected but absent from the code.
                EventsDialog dialog = host.Dialog(TestHost.EventsFile("x = 1\n\n" + CodeAB,
                    TestHost.Source("1", TestHost.Event("Changed", "On_Root_A_Changed"), TestHost.Event("ValueSet", "On_Root_A_ValueSet"))
                    + TestHost.Source("2", TestHost.Event("Changed", "On_Root_B_Changed"))));

                DialogDriver.Show(dialog,
                    d => { d.Select("A", "Changed"); d.Click("toolStripButtonLocateInCode"); },
                    d =>
                    {
                        // Locating A's Changed puts the caret on its def row, which is 3.
                        Assert.Equal(3, d.Editor.Selection.RowStart);
                        d.Select("B", "Changed");
                        // Ctrl+Q is the keyboard route to the same command, landing on B's def at
                        // row 6.
                        d.Press(Keys.Control | Keys.Q);
                        Assert.Equal(6, d.Editor.Selection.RowStart);
                        d.Select("A", "ValueSet");
                        d.Click("menuItemLocateInCode");
                        // A connected function missing from the editor gets the not-found image, a
                        // red info message and a disabled locate button.
                        Assert.Equal(NotFound, Image(d, "A", "ValueSet"));
                        Assert.Equal("Function not found in editor.", d.Info.Text);
                        Assert.True(d.InfoIsRed);
                        Assert.False(d.Enabled("toolStripButtonLocateInCode"));
                        d.Click("buttonCancel");
                    });
            }
        }

        [Fact]
        public void LocateInTreeSelectsTheEventOfTheFunctionAroundTheCaretOrSaysNoneWasFound()
        {
            using (TestHost host = new TestHost())
            {
                // Rows: 1 import, 3 A's def, 6 B's def, 7 B's print, 9 On_Unknown's def, 10 its
                // pass. On_Unknown matches no event name.
                string code = "import sys\n\n" + CodeAB + "\ndef On_Unknown():\n    pass\n";
                EventsDialog dialog = host.Dialog(TestHost.EventsFile(code,
                    TestHost.Source("1", TestHost.Event("Changed", "On_Root_A_Changed")) + TestHost.Source("2", TestHost.Event("Changed", "On_Root_B_Changed"))));
                string[] selected = new string[3];

                DialogDriver.Show(dialog,
                    d => { d.Select("A", "ValueSet"); d.Editor.Select(7, 5, 7, 5); d.Click("toolStripButtonLocateInTree"); },
                    d =>
                    {
                        selected[0] = Selected(d);
                        // The caret row is left where it was.
                        Assert.Equal(7, d.Editor.Selection.RowStart);
                        // Reselecting A's ValueSet first makes each later result come from the
                        // lookup and not from the previous selection.
                        d.Select("A", "ValueSet");
                        // Row 10 lies in On_Unknown's body, and the expected selection there is
                        // still B's Changed.
                        d.Editor.Select(10, 5, 10, 5);
                        d.Press(Keys.Control | Keys.T);
                        selected[1] = Selected(d);
                        // Row 1, above any def, is expected to select A's Changed.
                        d.Editor.Select(1, 1, 1, 1);
                        d.Press(Keys.Control | Keys.T);
                        selected[2] = Selected(d);
                        // With only the unknown function in the editor there is no event to
                        // select, and the info line reports this in red.
                        d.Editor.FullText = "def On_Unknown():\n    pass\n";
                        d.Press(Keys.Control | Keys.T);
                        Assert.True(d.InfoIsRed);
                        Assert.StartsWith("The name of the event", d.Info.Text);
                        d.Click("buttonCancel");
                    });

                Assert.Equal(new[] { @"Root\B\Changed", @"Root\B\Changed", @"Root\A\Changed" }, selected);
            }
        }

        [Fact]
        public void SynchronizeMarksMissingFunctionsClearsTheMarkAndConnectsGeneratedNames()
        {
            using (TestHost host = new TestHost())
            {
                // A's Changed has its function. On_Root_A_C_ValueSet follows the generated name
                // pattern but has no connection. B's Changed is connected but has no function.
                string code = "def On_Root_A_Changed(payload):\n    pass\n\ndef On_Root_A_C_ValueSet(value, text):\n    print(text)\n";
                EventsDialog dialog = host.Dialog(TestHost.EventsFile(code,
                    TestHost.Source("1", TestHost.Event("Changed", "On_Root_A_Changed")) + TestHost.Source("2", TestHost.Event("Changed", "On_Root_B_Changed"))));

                bool changed = DialogDriver.Show(dialog,
                    d => d.Click("toolStripButtonEditorSynchronize"),
                    d =>
                    {
                        // Expected after synchronize: the found function keeps its handler image,
                        // and the missing one is marked not found. The unconnected function with a
                        // generated name becomes connected. A's ValueSet, with neither a function
                        // nor a connection, stays without a handler.
                        Assert.Equal(new[] { WithHandler, NotFound, WithHandler, NoHandler },
                            new[] { Image(d, "A", "Changed"), Image(d, "B", "Changed"), Image(d, "A", "C", "ValueSet"), Image(d, "A", "ValueSet") });
                        d.Editor.FullText = code + "\ndef On_Root_B_Changed(payload):\n    pass\n";
                        // Ctrl+S synchronizes again after B's function is added, clearing the
                        // not-found mark.
                        d.Press(Keys.Control | Keys.S);
                        Assert.Equal(WithHandler, Image(d, "B", "Changed"));
                        d.Click("buttonOK");
                    });

                // The connection created by synchronize runs after OK and prints its text
                // argument.
                string printed = TestHost.Printed(() => host.C.RaiseValueSet(1, "c"));

                Assert.True(changed);
                Assert.Equal("c\n", printed);
                // No connection is saved for A's ValueSet, which synchronize left alone.
                Assert.DoesNotContain("On_Root_A_ValueSet", host.Save());
            }
        }

        [Fact]
        public void CheckSyntaxShowsTheOKTextInGreenOrSelectsTheErrorInRed()
        {
            using (TestHost host = new TestHost())
            {
                DialogDriver.Show(host.Dialog(),
                    d =>
                    {
                        // One valid line gives the success text in green.
                        d.Editor.FullText = "x = 1\n";
                        d.Click("toolStripButtonCheckSyntax");
                        Assert.Equal("The python code seems to have the right syntax.", d.Info.Text);
                        Assert.Equal(Color.Green, d.Info.ForeColor);
                        // The broken parameter list is on row 2. Ctrl+K checks again, and the
                        // error is selected as one character in red.
                        d.Editor.FullText = "x = 1\ndef f(:\n    pass\n";
                        d.Press(Keys.Control | Keys.K);
                        Assert.True(d.InfoIsRed);
                        Assert.Equal(2, d.Editor.Selection.RowStart);
                        Assert.Equal(1, d.Editor.Selection.Text.Length);
                        d.Click("buttonCancel");
                    });
            }
        }

        [Fact]
        public void EditorButtonsActOnTheEditorAndFollowSelectionClipboardAndHistory()
        {
            using (TestHost host = new TestHost())
            {
                // The editor starts with the single line abc = 1 and no connections.
                EventsDialog dialog = host.Dialog(TestHost.EventsFile("abc = 1\n", ""));
                // The order of these names fixes the digit positions in the state strings below:
                // cut, copy, delete, paste, undo, redo.
                string[] enabled = { "toolStripButtonCut", "toolStripButtonCopy", "toolStripButtonDeleteSelection", "toolStripButtonPaste", "toolStripButtonUndo", "toolStripButtonRedo" };
                // Builds one digit per button, 1 for enabled, so "111000" means cut, copy and
                // delete are on and the rest are off.
                Func<DialogDriver, string> state = d => string.Concat(enabled.Select(n => d.Enabled(n) ? "1" : "0"));

                DialogDriver.Show(dialog,
                    d =>
                    {
                        // Clearing the clipboard first keeps paste disabled whatever an earlier
                        // test left there.
                        Clipboard.Clear();
                        // An empty selection leaves every button off; the next selection, columns
                        // 1 to 4, covers abc.
                        d.Editor.Select(1, 2, 1, 2);
                        Assert.Equal("000000", state(d));
                        d.Editor.Select(1, 1, 1, 4);
                        Assert.Equal("111000", state(d));
                        // Copying enables paste.
                        d.Click("toolStripButtonCopy");
                        Assert.Equal("abc", Clipboard.GetText());
                        Assert.Equal("111100", state(d));
                        // Cutting removes the selection, so cut, copy and delete turn off while
                        // paste and undo turn on.
                        d.Click("toolStripButtonCut");
                        Assert.Equal(" = 1", d.Editor.GetLineText(1));
                        Assert.Equal("000110", state(d));
                        // With the position 1,0 the paste is expected to land at the end of " =
                        // 1".
                        d.Editor.Select(1, 0, 1, 0);
                        d.Click("toolStripButtonPaste");
                        Assert.Equal(" = 1abc", d.Editor.GetLineText(1));
                        // A selection given with its end before its start, expected to cover the
                        // pasted abc.
                        d.Editor.Select(1, 5, 1, 0);
                        d.Click("toolStripButtonDeleteSelection");
                        Assert.Equal(" = 1", d.Editor.GetLineText(1));
                        // Undo restores abc; with that text selected and one step to redo, all six
                        // buttons are on.
                        d.Click("toolStripButtonUndo");
                        Assert.Equal(" = 1abc", d.Editor.GetLineText(1));
                        Assert.Equal("111111", state(d));
                        // Redo replays the delete, and with nothing left to redo its button turns
                        // off.
                        d.Click("toolStripButtonRedo");
                        Assert.Equal(" = 1", d.Editor.GetLineText(1));
                        Assert.False(d.Enabled("toolStripButtonRedo"));
                        d.Click("buttonCancel");
                    });
            }
        }

        [Fact]
        public void TheEventMenuEnablesItsItemsForTheSelectedNode()
        {
            using (TestHost host = new TestHost())
            {
                EventsDialog dialog = host.Dialog(TestHost.EventsFile(CodeAB,
                    TestHost.Source("1", TestHost.Event("Changed", "On_Root_A_Changed", false), TestHost.Event("ValueSet", "On_Root_A_ValueSet"))));
                // Digit order of the returned strings: generate, enable, delete, locate.
                string[] items = { "menuItemGenerate", "menuItemEnableHandler", "menuItemDeleteHandler", "menuItemLocateInCode" };
                // Selects a node, then calls the private Opening handler of the event context menu
                // by reflection with a fresh CancelEventArgs, because no control opens the menu
                // here. A cancelled opening returns "cancelled"; otherwise the result has one
                // enabled digit per item.
                Func<DialogDriver, string[], string> open = (d, path) =>
                {
                    d.Select(path);
                    CancelEventArgs args = new CancelEventArgs();
                    d.Form.GetType().GetMethod("contextMenuEvents_Opening", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(d.Form, new object[] { null, args });
                    return args.Cancel ? "cancelled" : string.Concat(items.Select(n => d.Enabled(n) ? "1" : "0"));
                };
                string[] states = null;
                string enableText = null;

                DialogDriver.Show(dialog, d =>
                {
                    // A source node cancels the menu. B's unconnected Changed offers only
                    // generate. A's disabled connection offers enable, delete and locate.
                    states = new[] { open(d, new[] { "A" }), open(d, new[] { "B", "Changed" }), open(d, new[] { "A", "Changed" }) };
                    // Read while A's disabled Changed is still selected, so the item offers
                    // enabling.
                    enableText = d.Field<ToolStripMenuItem>("menuItemEnableHandler").Text;
                    // Synchronize marks A's ValueSet as not found before its menu is opened, which
                    // leaves generate and delete on.
                    d.Click("toolStripButtonEditorSynchronize");
                    states = states.Concat(new[] { open(d, new[] { "A", "ValueSet" }) }).ToArray();
                    d.Click("buttonCancel");
                });

                Assert.Equal(new[] { "cancelled", "1000", "0111", "1010" }, states);
                Assert.Equal("Enable event handler.", enableText);
            }
        }

        [Fact]
        public void KeypadMultiplyExpandsTheWholeBranchAndAddOnlyItsChildren()
        {
            using (TestHost host = new TestHost())
            {
                // Three flags: A and C after Add, then C after Multiply.
                bool[] expanded = null;

                DialogDriver.Show(host.Dialog(), d =>
                {
                    // C is a child node of A, found by its text.
                    TreeNode a = d.Select("A");
                    TreeNode c = a.Nodes.Cast<TreeNode>().First(n => n.Text == "C");
                    // Collapse(false) also collapses the children, so C starts collapsed before
                    // each key.
                    a.Collapse(false);
                    // Add expands A only, leaving C collapsed.
                    PressInTreeCommand(d, Keys.Add);
                    expanded = new[] { a.IsExpanded, c.IsExpanded, false };
                    a.Collapse(false);
                    // Multiply expands the whole branch, C included.
                    PressInTreeCommand(d, Keys.Multiply);
                    expanded[2] = c.IsExpanded;
                    d.Click("buttonCancel");
                });

                Assert.Equal(new[] { true, false, true }, expanded);
            }
        }

        /// <summary>
        /// Sends a key down to the tree's ProcessCmdKey, as the message loop does before KeyDown.
        /// </summary>
        private static void PressInTreeCommand(DialogDriver d, Keys keys)
        {
            // Key-down message for the tree's handle. Both parameters are zero because
            // ProcessCmdKey takes the key from its keys argument. The method is protected, hence
            // the reflection.
            Message message = Message.Create(d.Tree.Handle, 0x100, IntPtr.Zero, IntPtr.Zero);
            object[] arguments = { message, keys };
            d.Tree.GetType().GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(d.Tree, arguments);
        }
    }
}
