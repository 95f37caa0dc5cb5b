// Stand-in for the host's code editor control: a range of the editor's text, fixed when it is
// handed out; its edit methods act on that range through the editor (and the clipboard).
using System.Windows.Forms;
using torneTec.PythonIDE.Automation;

namespace AxdSPACE.CmnDSEditorControlAutomationLib3
{
    /// <summary>
    /// A range of an editor's text, held as character offsets.
    /// </summary>
    internal sealed class EditorSelection : IPiSelection
    {
        private readonly AxEditorControl editor;
        private int start;
        private int end;

        internal EditorSelection(AxEditorControl editor, int start, int end)
        {
            this.editor = editor;
            this.start = start;
            this.end = end;
        }

        /// <summary>
        /// Row of the range's start.
        /// </summary>
        public int RowStart
        {
            get { return editor.RowOf(start); }
        }

        /// <summary>
        /// Column of the range's start.
        /// </summary>
        public int ColumnStart
        {
            get { return editor.ColumnOf(start); }
        }

        /// <summary>
        /// Row of the range's end.
        /// </summary>
        public int RowEnd
        {
            get { return editor.RowOf(end); }
        }

        /// <summary>
        /// Column of the range's end.
        /// </summary>
        public int ColumnEnd
        {
            get { return editor.ColumnOf(end); }
        }

        /// <summary>
        /// The range's text; setting it replaces the range and leaves this range as the caret after the new text.
        /// </summary>
        public string Text
        {
            get
            {
                return editor.GetRange(start, end);
            }
            set
            {
                int caret = editor.Replace(start, end, value);
                if (caret >= 0)
                {
                    start = caret;
                    end = caret;
                }
            }
        }

        /// <summary>
        /// Copies the range to the clipboard and deletes it.
        /// </summary>
        public void Cut()
        {
            Copy();
            Delete();
        }

        /// <summary>
        /// Copies the range to the clipboard; an empty range leaves the clipboard alone.
        /// </summary>
        public void Copy()
        {
            string selected = Text;
            if (selected.Length > 0)
            {
                Clipboard.SetText(selected);
            }
        }

        /// <summary>
        /// Replaces the range with the clipboard's text, if it holds text.
        /// </summary>
        public void Paste()
        {
            if (Clipboard.ContainsText())
            {
                Text = Clipboard.GetText();
            }
        }

        /// <summary>
        /// Deletes the range.
        /// </summary>
        public void Delete()
        {
            if (end > start)
            {
                Text = string.Empty;
            }
        }
    }
}
