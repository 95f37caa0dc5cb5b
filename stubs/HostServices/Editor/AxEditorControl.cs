// Stand-in for the host's code editor control (an ActiveX control in the host): a WinForms control
// on a RichTextBox with 1-based rows and columns, its own undo history (Mono's RichTextBox undo is
// unreliable), clipboard editing, a silent regex search, and through GetOcx() a Python syntax check
// and a function browser.
// The box holds line breaks as "\n" only; FullText and the other texts handed out use the line
// break of the text last assigned to FullText ("\n" when its first line break is a bare "\n",
// else "\r\n").
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using torneTec.CmnDSEditorControlInternalLib3;
using torneTec.PythonIDE.Automation;

namespace AxdSPACE.CmnDSEditorControlAutomationLib3
{
    /// <summary>
    /// Handler of <see cref="AxEditorControl.OnCaretPosChanged"/>.
    /// </summary>
    public delegate bool _IPiEditorControlEvents_OnCaretPosChangedEventHandler(object sender, _IPiEditorControlEvents_OnCaretPosChangedEvent e);

    /// <summary>
    /// Arguments of <see cref="AxEditorControl.OnCaretPosChanged"/>.
    /// </summary>
    public class _IPiEditorControlEvents_OnCaretPosChangedEvent : EventArgs
    {
    }

    /// <summary>
    /// The code editor control.
    /// </summary>
    public class AxEditorControl : Control, ISupportInitialize
    {
        private readonly EditorTextBox textBox;
        private readonly EditorOcx ocx;
        private readonly Font editorFont;
        private readonly Stack<Snapshot> undoStack = new Stack<Snapshot>();
        private readonly Stack<Snapshot> redoStack = new Stack<Snapshot>();
        private string text = string.Empty;
        private int selectionStart;
        private int selectionLength;
        private string lineBreak = "\r\n";
        private bool updating;

        /// <summary>
        /// Creates an empty editor.
        /// </summary>
        public AxEditorControl()
        {
            editorFont = new Font(FontFamily.GenericMonospace, 9f);
            textBox = new EditorTextBox(this);
            textBox.Dock = DockStyle.Fill;
            textBox.Font = editorFont;
            textBox.WordWrap = false;
            textBox.AcceptsTab = true;
            textBox.DetectUrls = false;
            textBox.HideSelection = false;
            textBox.ScrollBars = RichTextBoxScrollBars.Both;
            textBox.TextChanged += TextBoxTextChanged;
            textBox.SelectionChanged += TextBoxSelectionChanged;
            textBox.KeyUp += TextBoxSelectionChanged;
            textBox.MouseUp += TextBoxSelectionChanged;
            Controls.Add(textBox);
            ocx = new EditorOcx(this);
        }

        /// <summary>
        /// Raised when the caret or the selection moves. The handlers' results are ignored.
        /// </summary>
        public event _IPiEditorControlEvents_OnCaretPosChangedEventHandler OnCaretPosChanged;

        /// <summary>
        /// Raised when the text or the undo state changes.
        /// </summary>
        public event EventHandler OnCommandStateChanged;

        /// <summary>
        /// Gets or sets the whole text. Setting it is an edit that can be undone; the caret goes to the start.
        /// </summary>
        public string FullText
        {
            get
            {
                return ToExternal(text);
            }
            set
            {
                string newText = Normalize(value);
                lineBreak = DetectLineBreak(value);
                if (newText != text)
                {
                    PushUndo();
                    Apply(newText, 0, 0);
                    RaiseCommandStateChanged();
                }
                else
                {
                    SetSelection(0, 0);
                }
            }
        }

        /// <summary>
        /// Gets the number of rows (an empty text has one).
        /// </summary>
        public int LineCount
        {
            get
            {
                int count = 1;
                foreach (char c in text)
                {
                    if (c == '\n')
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Gets or sets whether the user and the selection's edit methods may change the text.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return textBox.ReadOnly;
            }
            set
            {
                textBox.ReadOnly = value;
            }
        }

        /// <summary>
        /// Gets the current selection.
        /// </summary>
        public IPiSelection Selection
        {
            get
            {
                int start;
                int length;
                ReadBoxSelection(out start, out length);
                return new EditorSelection(this, start, start + length);
            }
        }

        /// <summary>
        /// Returns the object that implements IPiEditorControlInternal and IPiEditorControlCommandHandler.
        /// </summary>
        public object GetOcx()
        {
            return ocx;
        }

        /// <summary>
        /// Returns the text of a 1-based row without its line break.
        /// </summary>
        public string GetLineText(int row)
        {
            if ((row < 1) || (row > LineCount))
            {
                throw new ArgumentOutOfRangeException(nameof(row));
            }
            int start = LineStart(row);
            return text.Substring(start, LineEnd(start) - start);
        }

        /// <summary>
        /// Selects from (startRow, startColumn) to (endRow, endColumn), 1-based; a column of 0 is
        /// the end of its row and a row of 0 the last row. Returns the new selection.
        /// </summary>
        public IPiSelection Select(int startRow, int startColumn, int endRow, int endColumn)
        {
            int start = ToOffset(startRow, startColumn);
            int end = ToOffset(endRow, endColumn);
            if (end < start)
            {
                int swap = start;
                start = end;
                end = swap;
            }
            SetSelection(start, end - start);
            return Selection;
        }

        /// <summary>
        /// Does nothing; the editor needs no deferred initialization.
        /// </summary>
        public void BeginInit()
        {
        }

        /// <summary>
        /// Does nothing; the editor needs no deferred initialization.
        /// </summary>
        public void EndInit()
        {
        }

        /// <summary>
        /// Hands the focus on to the text box.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            textBox.Focus();
        }

        /// <summary>
        /// Releases the editor's font.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                editorFont.Dispose();
            }
        }

        #region internal services of the selection and the OCX

        internal bool CanUndo
        {
            get { return undoStack.Count > 0; }
        }

        internal bool CanRedo
        {
            get { return redoStack.Count > 0; }
        }

        /// <summary>
        /// The text between two offsets, with the editor's line breaks.
        /// </summary>
        internal string GetRange(int start, int end)
        {
            Clamp(ref start, ref end);
            return ToExternal(text.Substring(start, end - start));
        }

        /// <summary>
        /// Replaces the range by the given text (any line breaks) and puts the caret after it.
        /// Returns the caret offset, or -1 when the editor is read-only.
        /// </summary>
        internal int Replace(int start, int end, string newPart)
        {
            if (IsReadOnly)
            {
                return -1;
            }
            Clamp(ref start, ref end);
            newPart = Normalize(newPart);
            PushUndo();
            Apply(text.Substring(0, start) + newPart + text.Substring(end), start + newPart.Length, 0);
            RaiseCommandStateChanged();
            return selectionStart;
        }

        /// <summary>
        /// The 1-based row of an offset.
        /// </summary>
        internal int RowOf(int offset)
        {
            offset = Math.Max(0, Math.Min(offset, text.Length));
            int row = 1;
            for (int i = 0; i < offset; i++)
            {
                if (text[i] == '\n')
                {
                    row++;
                }
            }
            return row;
        }

        /// <summary>
        /// The 1-based column of an offset.
        /// </summary>
        internal int ColumnOf(int offset)
        {
            offset = Math.Max(0, Math.Min(offset, text.Length));
            int lineStart = (offset == 0) ? 0 : text.LastIndexOf('\n', offset - 1) + 1;
            return offset - lineStart + 1;
        }

        /// <summary>
        /// See IPiEditorControlInternal.SilentFind.
        /// </summary>
        internal IPiSelection Find(string pattern, int mask, bool backward)
        {
            if ((mask & (int)SearchMask.OnlyRegExp) == 0)
            {
                pattern = Regex.Escape(pattern);
            }
            var regex = new Regex(pattern, RegexOptions.Multiline);
            int start;
            int length;
            ReadBoxSelection(out start, out length);
            Match found = null;
            if (backward)
            {
                for (Match match = regex.Match(text); match.Success && (match.Index < start); match = match.NextMatch())
                {
                    found = match;
                }
            }
            else
            {
                Match match = regex.Match(text, start + length);
                if (match.Success)
                {
                    found = match;
                }
            }
            return (found == null) ? null : new EditorSelection(this, found.Index, found.Index + found.Length);
        }

        /// <summary>
        /// The text with "\n" line breaks.
        /// </summary>
        internal string CodeText
        {
            get { return text; }
        }

        internal void Undo()
        {
            if (!IsReadOnly && (undoStack.Count > 0))
            {
                redoStack.Push(CurrentSnapshot());
                Restore(undoStack.Pop());
            }
        }

        internal void Redo()
        {
            if (!IsReadOnly && (redoStack.Count > 0))
            {
                undoStack.Push(CurrentSnapshot());
                Restore(redoStack.Pop());
            }
        }

        internal void ClearUndoHistory()
        {
            undoStack.Clear();
            redoStack.Clear();
            RaiseCommandStateChanged();
        }

        #endregion

        #region text model

        private static string Normalize(string value)
        {
            return (value ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        }

        private static string DetectLineBreak(string value)
        {
            int index = (value ?? string.Empty).IndexOf('\n');
            return ((index > 0) && (value[index - 1] != '\r')) || (index == 0) ? "\n" : "\r\n";
        }

        private string ToExternal(string value)
        {
            return (lineBreak == "\n") ? value : value.Replace("\n", lineBreak);
        }

        private int LineStart(int row)
        {
            int start = 0;
            for (int current = 1; current < row; current++)
            {
                start = text.IndexOf('\n', start) + 1;
            }
            return start;
        }

        private int LineEnd(int lineStart)
        {
            int end = text.IndexOf('\n', lineStart);
            return (end < 0) ? text.Length : end;
        }

        private int ToOffset(int row, int column)
        {
            int lineCount = LineCount;
            if ((row == 0) || (row > lineCount))
            {
                row = lineCount;
            }
            row = Math.Max(row, 1);
            int start = LineStart(row);
            int length = LineEnd(start) - start;
            if ((column == 0) || (column > length + 1))
            {
                column = length + 1;
            }
            column = Math.Max(column, 1);
            return start + column - 1;
        }

        private void Clamp(ref int start, ref int end)
        {
            start = Math.Max(0, Math.Min(start, text.Length));
            end = Math.Max(start, Math.Min(end, text.Length));
        }

        /// <summary>
        /// Records the text and selection before an edit and forgets what was undone.
        /// </summary>
        private void PushUndo()
        {
            undoStack.Push(CurrentSnapshot());
            redoStack.Clear();
        }

        /// <summary>
        /// The text with the box's selection; during a user edit the box is already ahead, so the
        /// selection last seen is taken.
        /// </summary>
        private Snapshot CurrentSnapshot()
        {
            if (textBox.Text != text)
            {
                return new Snapshot(text, selectionStart, selectionLength);
            }
            int start;
            int length;
            ReadBoxSelection(out start, out length);
            return new Snapshot(text, start, length);
        }

        /// <summary>
        /// The box's selection as offsets into the text. Mono's SelectionLength counts a line
        /// break twice, so the length is taken from the selected text.
        /// </summary>
        private void ReadBoxSelection(out int start, out int length)
        {
            start = Math.Max(0, Math.Min(textBox.SelectionStart, text.Length));
            length = Math.Max(0, Math.Min(Normalize(textBox.SelectedText).Length, text.Length - start));
        }

        /// <summary>
        /// Selects in the box. Mono's Select may select nothing when a selection is already set,
        /// so the selection is cleared first.
        /// </summary>
        private void BoxSelect(int start, int length)
        {
            textBox.Select(0, 0);
            textBox.Select(start, length);
        }

        private void Restore(Snapshot snapshot)
        {
            Apply(snapshot.Text, snapshot.Start, snapshot.Length);
            RaiseCommandStateChanged();
        }

        /// <summary>
        /// Puts text and selection into the box without recording them as a user edit.
        /// </summary>
        private void Apply(string newText, int start, int length)
        {
            updating = true;
            try
            {
                if (textBox.Text != newText)
                {
                    textBox.Text = newText;
                }
                BoxSelect(start, length);
            }
            finally
            {
                updating = false;
            }
            text = newText;
            selectionStart = start;
            selectionLength = length;
            RaiseCaretPosChanged();
        }

        private void SetSelection(int start, int length)
        {
            int oldStart;
            int oldLength;
            ReadBoxSelection(out oldStart, out oldLength);
            if ((start == oldStart) && (length == oldLength))
            {
                return;
            }
            updating = true;
            try
            {
                BoxSelect(start, length);
            }
            finally
            {
                updating = false;
            }
            selectionStart = start;
            selectionLength = length;
            RaiseCaretPosChanged();
        }

        /// <summary>
        /// A user edit in the box: keeps the box free of '\r' and records the edit for undo.
        /// </summary>
        private void TextBoxTextChanged(object sender, EventArgs e)
        {
            if (updating)
            {
                return;
            }
            string boxText = textBox.Text;
            if (boxText == text)
            {
                return;
            }
            int start = Math.Min(textBox.SelectionStart, boxText.Length);
            int length = Math.Min(textBox.SelectedText.Length, boxText.Length - start);
            PushUndo();
            if (boxText.IndexOf('\r') >= 0)
            {
                int end = Normalize(boxText.Substring(0, start + length)).Length;
                start = Normalize(boxText.Substring(0, start)).Length;
                Apply(Normalize(boxText), start, end - start);
            }
            else
            {
                text = boxText;
                selectionStart = start;
                selectionLength = length;
                RaiseCaretPosChanged();
            }
            RaiseCommandStateChanged();
        }

        private void TextBoxSelectionChanged(object sender, EventArgs e)
        {
            if (updating)
            {
                return;
            }
            int start;
            int length;
            ReadBoxSelection(out start, out length);
            if (((start != selectionStart) || (length != selectionLength)) && (textBox.Text == text))
            {
                selectionStart = start;
                selectionLength = length;
                RaiseCaretPosChanged();
            }
        }

        private void RaiseCaretPosChanged()
        {
            OnCaretPosChanged?.Invoke(this, new _IPiEditorControlEvents_OnCaretPosChangedEvent());
        }

        private void RaiseCommandStateChanged()
        {
            OnCommandStateChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        private struct Snapshot
        {
            public readonly string Text;
            public readonly int Start;
            public readonly int Length;

            public Snapshot(string text, int start, int length)
            {
                Text = text;
                Start = start;
                Length = length;
            }
        }

        /// <summary>
        /// The box; its undo, redo and clipboard keys go to the editor.
        /// </summary>
        private sealed class EditorTextBox : RichTextBox
        {
            private readonly AxEditorControl owner;

            public EditorTextBox(AxEditorControl owner)
            {
                this.owner = owner;
            }

            protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
            {
                switch (keyData)
                {
                    case Keys.Control | Keys.Z:
                        owner.Undo();
                        return true;
                    case Keys.Control | Keys.Y:
                    case Keys.Control | Keys.Shift | Keys.Z:
                        owner.Redo();
                        return true;
                    case Keys.Control | Keys.X:
                        owner.Selection.Cut();
                        return true;
                    case Keys.Control | Keys.C:
                        owner.Selection.Copy();
                        return true;
                    case Keys.Control | Keys.V:
                        owner.Selection.Paste();
                        return true;
                }
                return base.ProcessCmdKey(ref msg, keyData);
            }
        }
    }
}
