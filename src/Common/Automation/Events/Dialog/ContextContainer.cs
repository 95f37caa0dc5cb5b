using System;
using System.Windows.Forms;
using AxdSPACE.CmnDSEditorControlAutomationLib3;
using torneTec.CmnDSEditorControlInternalLib3;

namespace torneTec.Common.Automation.Events.Dialog
{
    /// <summary>
    /// A helper class exactly holding one event context. This is necessary because
    /// the old dialog was capable of dealing with several event context at once.
    /// </summary>
    internal class ContextContainer : IDisposable
    {
        #region members
        /// <summary>
        /// Required and only set in the constructor; a container never holds a null context.
        /// </summary>
        private IEventContext eventContext;
        /// <summary>
        /// Starts null and is assigned later through the TreeView setter; Dispose disposes whatever
        /// is set here, so the container owns it.
        /// </summary>
        private TreeView treeView;
        private AxEditorControl editor;
        #endregion

        #region construction & destruction & disposal
        /// <summary>
        /// Creates an instance of ContextContainer.
        /// </summary>
        /// <param name="context">Some event context.</param>
        internal ContextContainer(IEventContext context)
        {
            // A container without a context is rejected at once, so EventContext can be used later
            // without a null check.
            if (context == null)
            {
                throw new ArgumentNullException();
            }
            eventContext = context;
        }
        #endregion

        #region properties
        /// <summary>
        /// Gets the event context.
        /// </summary>
        internal IEventContext EventContext { get { return eventContext; } }

        /// <summary>
        /// Gets or sets the tree view for displaying event contexts, etc.
        /// The property is writable for internal reasons, see the constructor for
        /// OptionsDialog!
        /// </summary>
        internal TreeView TreeView
        {
            get { return treeView; }
            set { treeView = value; }
        }

        /// <summary>
        /// Gets or sets the editor control for viewing code.
        /// The property is writable for internal reasons, see the constructor for
        /// OptionsDialog!
        /// </summary>
        internal AxEditorControl Editor
        {
            get { return editor; }
            set { editor = value; }
        }
        #endregion

        #region private and protected methods
        /// <summary>
        /// Cleans up the context represented by the container.
        /// </summary>
        public void Dispose()
        {
            // release anything having a reference to us
            if (editor != null)
            {
                // Clears the control's site before disposing, so the underlying control no longer
                // refers back to its host once the wrapper is gone.
                IPiEditorControlInternal internalEditor = editor.GetOcx() as IPiEditorControlInternal;
                if (internalEditor != null)
                {
                    internalEditor.SetSite(null);
                }
                editor.Dispose();
            }
            // Either control may never have been assigned, so each is disposed only when present;
            // calling Dispose again repeats the calls on the same objects.
            if (treeView != null)
            {
                treeView.Dispose();
            }
        }
        #endregion
    }
}
