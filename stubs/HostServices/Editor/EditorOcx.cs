// Stand-in for the host's code editor control: the object behind AxEditorControl.GetOcx(), which
// offers the editor's internal services and its undo commands.
using AxdSPACE.CmnDSEditorControlAutomationLib3;
using torneTec.Common.ServiceProviderInterfaces;
using torneTec.PyIDECommonInternalLib3;
using torneTec.PythonIDE.Automation;

namespace torneTec.CmnDSEditorControlInternalLib3
{
    /// <summary>
    /// The editor's internal services, acting on one AxEditorControl.
    /// </summary>
    internal sealed class EditorOcx : IPiEditorControlInternal, IPiEditorControlCommandHandler
    {
        private readonly AxEditorControl editor;

        internal EditorOcx(AxEditorControl editor)
        {
            this.editor = editor;
        }

        /// <summary>
        /// The site last handed in.
        /// </summary>
        internal IPiEditorControlSite Site { get; private set; }

        /// <summary>
        /// The service provider last handed in.
        /// </summary>
        internal ISpServiceProvider ServiceProvider { get; private set; }

        /// <summary>
        /// Keeps the host's site (null releases it).
        /// </summary>
        public void SetSite(IPiEditorControlSite site)
        {
            Site = site;
        }

        /// <summary>
        /// Keeps the host's service provider.
        /// </summary>
        public void SetServiceProvider(ISpServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }

        /// <summary>
        /// Forgets the undo and redo history.
        /// </summary>
        public void ClearUndoStack()
        {
            editor.ClearUndoHistory();
        }

        /// <summary>
        /// Marks the current text as saved; nothing reads the save point, so nothing is kept.
        /// </summary>
        public void SetSavePoint()
        {
        }

        /// <summary>
        /// Forward: the first match starting at or after the selection's end; backward: the last
        /// match starting before the selection's start; null when there is none. ^ matches at each
        /// line start. The selection does not move.
        /// </summary>
        public IPiSelection SilentFind(string pattern, int mask, bool backward)
        {
            return editor.Find(pattern, mask, backward);
        }

        /// <summary>
        /// Returns the top-level functions and the methods of classes.
        /// </summary>
        public IPiFunctionBrowserInformations GetFunctionBrowserInformation()
        {
            return PythonSourceInspector.GetFunctions(editor.CodeText);
        }

        /// <summary>
        /// Returns true when the text (Python 2 print statements adapted) compiles with IronPython;
        /// else the error and its 1-based row and column.
        /// </summary>
        public bool SilentCheckSyntax(out string message, out int row, out int column)
        {
            return PythonSourceInspector.CheckSyntax(editor.CodeText, out message, out row, out column);
        }

        /// <summary>
        /// Undoes the last edit.
        /// </summary>
        public void Undo()
        {
            editor.Undo();
        }

        /// <summary>
        /// Redoes the last undone edit.
        /// </summary>
        public void Redo()
        {
            editor.Redo();
        }

        /// <summary>
        /// Returns true when there is an edit to undo.
        /// </summary>
        public bool CanUndo()
        {
            return editor.CanUndo;
        }

        /// <summary>
        /// Returns true when there is an edit to redo.
        /// </summary>
        public bool CanRedo()
        {
            return editor.CanRedo;
        }
    }
}
