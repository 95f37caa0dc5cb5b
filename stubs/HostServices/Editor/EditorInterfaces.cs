// Stand-in for the host's code editor control: the internal interfaces of the editor's OCX
// (reached through AxEditorControl.GetOcx()), the site the host hands in and the search mask.
using torneTec.Common.ServiceProviderInterfaces;
using torneTec.PyIDECommonInternalLib3;
using torneTec.PythonIDE.Automation;

namespace torneTec.CmnDSEditorControlInternalLib3
{
    /// <summary>
    /// Flags for <see cref="IPiEditorControlInternal.SilentFind"/>.
    /// </summary>
    public enum SearchMask
    {
        /// <summary>
        /// The pattern is a regular expression; without this flag it is plain text.
        /// </summary>
        OnlyRegExp = 1
    }

    /// <summary>
    /// The host's site for an editor; the editor only keeps it.
    /// </summary>
    public interface IPiEditorControlSite
    {
    }

    /// <summary>
    /// Internal services of the editor control.
    /// </summary>
    public interface IPiEditorControlInternal
    {
        /// <summary>
        /// Keeps the host's site (null releases it).
        /// </summary>
        void SetSite(IPiEditorControlSite site);

        /// <summary>
        /// Keeps the host's service provider.
        /// </summary>
        void SetServiceProvider(ISpServiceProvider serviceProvider);

        /// <summary>
        /// Forgets the undo and redo history.
        /// </summary>
        void ClearUndoStack();

        /// <summary>
        /// Marks the current text as saved.
        /// </summary>
        void SetSavePoint();

        /// <summary>
        /// Searches from the selection without moving it (see SearchMask); returns the match or null.
        /// </summary>
        IPiSelection SilentFind(string pattern, int mask, bool backward);

        /// <summary>
        /// Returns the functions and methods defined in the text.
        /// </summary>
        IPiFunctionBrowserInformations GetFunctionBrowserInformation();

        /// <summary>
        /// Returns true when the text compiles as Python; else the error and its 1-based row and column.
        /// </summary>
        bool SilentCheckSyntax(out string message, out int row, out int column);
    }

    /// <summary>
    /// Undo and redo commands of the editor control.
    /// </summary>
    public interface IPiEditorControlCommandHandler
    {
        /// <summary>
        /// Undoes the last edit.
        /// </summary>
        void Undo();

        /// <summary>
        /// Redoes the last undone edit.
        /// </summary>
        void Redo();

        /// <summary>
        /// Returns true when there is an edit to undo.
        /// </summary>
        bool CanUndo();

        /// <summary>
        /// Returns true when there is an edit to redo.
        /// </summary>
        bool CanRedo();
    }
}
