using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AxdSPACE.CmnDSEditorControlAutomationLib3;
using torneTec.Common.Automation.Events.Dialog;

namespace torneTec.Common.Automation.Events.Tests
{
    /// <summary>
    /// Drives the open Events dialog as a person would: a WinForms timer runs one step per tick
    /// inside the dialog's message loop, and answers the message boxes that the dialog shows.
    /// </summary>
    public class DialogDriver
    {
        private readonly Form form;

        private DialogDriver(Form form)
        {
            this.form = form;
        }

        /// <summary>
        /// The texts of the message boxes shown so far.
        /// </summary>
        public readonly List<string> MessageBoxes = new List<string>();

        /// <summary>
        /// How the next message boxes are answered; when empty, with OK.
        /// </summary>
        public readonly Queue<DialogResult> Answers = new Queue<DialogResult>();

        public Form Form
        {
            get { return form; }
        }

        /// <summary>
        /// Shows the dialog on the UI thread and runs the steps in it; returns what ShowDialog returned.
        /// </summary>
        public static bool Show(EventsDialog dialog, params Action<DialogDriver>[] steps)
        {
            bool result = false;
            UiThread.Run(() => result = ShowHere(dialog, steps));
            return result;
        }

        private static bool ShowHere(EventsDialog dialog, Action<DialogDriver>[] steps)
        {
            DialogDriver driver = null;
            Exception failure = null;
            bool busy = false;
            int next = 0;
            int ticks = 0;
            // Mono does not fire a timer again while its tick runs, so a second timer answers the
            // message boxes that a step opens.
            using (Timer timer = new Timer())
            using (Timer messageBoxTimer = new Timer())
            {
                messageBoxTimer.Interval = timer.Interval = 50;
                messageBoxTimer.Tick += delegate
                {
                    Form messageBox = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                    if (messageBox != null && messageBox.Visible && driver != null)
                    {
                        driver.MessageBoxes.Add((string)messageBox.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(messageBox));
                        messageBox.DialogResult = driver.Answers.Count > 0 ? driver.Answers.Dequeue() : DialogResult.OK;
                    }
                };
                timer.Tick += delegate
                {
                    Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "EventsDialogForm" && f.Visible);
                    if (busy || form == null)
                    {
                        return;
                    }
                    driver = driver ?? new DialogDriver(form);
                    busy = true;
                    try
                    {
                        if (next < steps.Length)
                        {
                            steps[next++](driver);
                        }
                        else if (++ticks > 400)
                        {
                            throw new TimeoutException("The dialog stayed open after the last step.");
                        }
                    }
                    catch (Exception exception)
                    {
                        failure = exception;
                        form.DialogResult = DialogResult.Abort;
                    }
                    finally
                    {
                        busy = false;
                    }
                };
                messageBoxTimer.Start();
                timer.Start();
                bool result = dialog.ShowDialog(null);
                if (failure != null)
                {
                    throw new Exception("A step failed in the dialog.", failure);
                }
                return result;
            }
        }

        public T Field<T>(string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        public void Click(string toolStripItemOrButton)
        {
            object item = form.GetType().GetField(toolStripItemOrButton, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            ToolStripItem toolStripItem = item as ToolStripItem;
            if (toolStripItem != null)
            {
                toolStripItem.PerformClick();
            }
            else
            {
                ((Button)item).PerformClick();
            }
        }

        public bool Enabled(string toolStripItem)
        {
            return Field<ToolStripItem>(toolStripItem).Enabled;
        }

        /// <summary>
        /// Presses a shortcut key of the dialog.
        /// </summary>
        public void Press(Keys keys)
        {
            Message message = Message.Create(form.Handle, 0x100, IntPtr.Zero, IntPtr.Zero);
            object[] arguments = { message, keys };
            form.GetType().GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, arguments);
        }

        public TabControl Tabs
        {
            get { return Field<TabControl>("tabControlEvents"); }
        }

        public TreeView Tree
        {
            get { return (TreeView)Tabs.SelectedTab.Controls[0]; }
        }

        public AxEditorControl Editor
        {
            get { return (AxEditorControl)Field<ToolStripContainer>("toolStripContainerEditor").ContentPanel.Controls.Cast<Control>().First(c => c.Visible); }
        }

        public RichTextBox Info
        {
            get { return Field<RichTextBox>("richTextBoxInfo"); }
        }

        /// <summary>
        /// The node at the path of node texts below the root node.
        /// </summary>
        public TreeNode Node(params string[] path)
        {
            TreeNode node = Tree.Nodes[0];
            foreach (string text in path)
            {
                node = node.Nodes.Cast<TreeNode>().First(n => n.Text == text);
            }
            return node;
        }

        /// <summary>
        /// Selects the node at the path of node texts below the root node.
        /// </summary>
        public TreeNode Select(params string[] path)
        {
            TreeNode node = Node(path);
            Tree.SelectedNode = node;
            return node;
        }

        /// <summary>
        /// Raises a key press on the tree view.
        /// </summary>
        public void PressInTree(Keys key)
        {
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Tree, new object[] { new KeyEventArgs(key) });
        }

        public bool InfoIsRed
        {
            get { return Info.ForeColor == Color.Red; }
        }
    }
}
