// Stand-in for the host's code editor control: a range of the editor's text, as Select,
// Selection and SilentFind hand it out.
namespace torneTec.PythonIDE.Automation
{
    /// <summary>
    /// A range of the editor's text; rows and columns count from 1.
    /// </summary>
    public interface IPiSelection
    {
        /// <summary>
        /// Row of the range's start.
        /// </summary>
        int RowStart { get; }

        /// <summary>
        /// Column of the range's start.
        /// </summary>
        int ColumnStart { get; }

        /// <summary>
        /// Row of the range's end.
        /// </summary>
        int RowEnd { get; }

        /// <summary>
        /// Column of the range's end (the position after its last character).
        /// </summary>
        int ColumnEnd { get; }

        /// <summary>
        /// The text of the range; setting it replaces the range.
        /// </summary>
        string Text { get; set; }

        /// <summary>
        /// Copies the range to the clipboard and deletes it.
        /// </summary>
        void Cut();

        /// <summary>
        /// Copies the range to the clipboard.
        /// </summary>
        void Copy();

        /// <summary>
        /// Replaces the range with the clipboard's text.
        /// </summary>
        void Paste();

        /// <summary>
        /// Deletes the range.
        /// </summary>
        void Delete();
    }
}
