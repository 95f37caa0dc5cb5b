/*
 * Shows a dialog in which each enabled event context gets its own tab with a tree of event sources
 * and their events, and its own embedded code editor holding that context's Python code. The
 * constructor turns the enabled contexts into ContextContainer entries, restores size, location
 * and splitter positions from settings, builds the tabs, trees and editors, and then reselects the
 * last context and node. Every helper that needs the active context, tree or editor indexes
 * contextContainers with tabControlEvents.SelectedIndex, so the tab order and the list order must
 * stay identical. A tree node's Tag tells what it is: an IEventSourceInformation for a source, an
 * IEventConnection for an event with a handler, and null for an event without one. Generating,
 * deleting, enabling and synchronizing handlers change both the connection configuration and the
 * editor text, and closing with OK checks syntax everywhere and copies each editor's text back
 * into its context.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using torneTec.AutomationEventServices.Messages;
using torneTec.Common.Automation.Events.Properties;
using torneTec.Common.Automation.Events.Utils;
using torneTec.Common.Configuration;
using torneTec.Common.HelpAccess;
using torneTec.Common.MessageHandler;
using torneTec.Common.MessageHandler.DotNetAdapter;
using torneTec.Common.Visualization;
using AxdSPACE.CmnDSEditorControlAutomationLib3;
using torneTec.CmnDSEditorControlInternalLib3;
using torneTec.PythonIDE.Automation;
using torneTec.PyIDECommonInternalLib3;
using Internal = torneTec.CmnDSEditorControlInternalLib3;

namespace torneTec.Common.Automation.Events.Dialog
{
    using Resources = torneTec.Common.Automation.Events.Properties.Resources;

    /// <summary>
    /// Holds one ContextContainer per enabled context, and the position of each container in
    /// contextContainers equals the index of its tab page. That match is what lets
    /// GetActiveContext, GetActiveTreeView and GetActiveEditor find the current tab's objects from
    /// SelectedIndex alone, and what makes ShowSelectedEditor show the right editor.
    /// </summary>
    internal class EventsDialogForm : Form
    {
        #region / settings key /
        /// <summary>
        /// Regular expression for the editor's silent search: it matches a line that starts with
        /// def, then one or more spaces or tabs, then On_. Only handler-style functions whose names
        /// begin with On_ are found when the caret walks the code in SelectFunctionInTree.
        /// </summary>
        private static readonly string FunctionStartPattern = @"^def[ \t]+On_";
        /// <summary>
        /// Settings section shared by all value names below; the constructor reads them and
        /// StoreSettings writes them, so a name changed on one side only makes the restored value
        /// fall back to its default.
        /// </summary>
        private static readonly string SettingsKeyName = "EventsDialog";
        private static readonly string SizeWidthValueName = "SizeWidth";
        private static readonly string SizeHeightValueName = "SizeHeight";
        private static readonly string LocationXValueName = "LocationX";
        private static readonly string LocationYValueName = "LocationY";
        private static readonly string HorizontalSplitterDistanceValueName = "HorizontalSplitterDistance";
        private static readonly string VerticalSplitterDistanceValueName = "VerticalSplitterDistance";
        #endregion / settings key /

        #region / members /
        /// <summary>
        /// Supplies the list of events for a source in a context when the trees are built, and the
        /// single event whose help text ShowInfoText displays.
        /// </summary>
        private readonly IEventInfoProvider eventInfoProvider;
        /// <summary>
        /// Finds the line range of a named function in source text and rewrites text to remove a
        /// function; its COM exceptions are turned into a syntax-error warning by the Try helpers.
        /// </summary>
        private readonly IEventCodeServices codeServices;
        /// <summary>
        /// Filled in the constructor in configuration order, skipping null and disabled contexts;
        /// each entry later receives its tree view and editor, and every entry is disposed with the
        /// form.
        /// </summary>
        private readonly List<ContextContainer> contextContainers = new List<ContextContainer>();
        private EventsDialogConfiguration dialogConfiguration;
        /// <summary>
        /// Remembers the image list index of each managed Icon object already added, so a source
        /// that returns the same Icon again reuses its slot instead of growing the list.
        /// </summary>
        private Dictionary<Icon, int> icons = new Dictionary<Icon, int>();
        /// <summary>
        /// Same cache for raw unmanaged icon handles; a handle that produced no image is not stored
        /// and is tried again next time.
        /// </summary>
        private Dictionary<IntPtr, int> unmanagedIconHandles = new Dictionary<IntPtr, int>();
        /// <summary>
        /// Single image list shared by every tree; the first seven entries are the fixed folder and
        /// event images added for the first context, which the ImageIndex values point at, and
        /// custom source icons are appended after them.
        /// </summary>
        private ImageList treeViewImageList = new ImageList();
        /// <summary>
        /// Receives a CannotConnectEvent message whenever adding a connection to a context
        /// configuration throws.
        /// </summary>
        private MessageHandlerBase messageHandler;
        /// <summary>
        /// Set on a left mouse down with more than one click and cleared by the next BeforeExpand,
        /// which cancels that one expansion; this blocks the expand a double click would otherwise
        /// cause and leaves the double-click handler to decide what happens.
        /// </summary>
        private bool cancelExpand;

        private IContainer components;
        private SplitContainer splitContainerVertical;
        private Button buttonOK;
        private Button buttonCancel;
        private Button buttonHelp;
        private TabControl tabControlEvents;
        private ToolTip toolTipEventsDialog;
        private ContextMenuStrip contextMenuEvents;
        private ToolStripMenuItem menuItemGenerate;
        private ToolStripMenuItem menuItemEnableHandler;
        private ToolStripMenuItem menuItemDeleteHandler;
        private ToolStrip toolStripTreeView;
        private ToolStripButton toolStripButtonGenerate;
        private ToolStripButton toolStripButtonEnable;
        private ToolStripButton toolStripButtonDelete;
        private ToolStripButton toolStripButtonLocateInCode;
        private ToolStripButton toolStripButtonCheckSyntax;
        private SplitContainer splitContainerHorizontal;
        private Label labelEvents;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripSeparator toolStripSeparator3;
        private RichTextBox richTextBoxInfo;
        private ToolStripContainer toolStripContainerEditor;
        private ToolStrip toolStripEditor;
        private ToolStripButton toolStripButtonEditorSynchronize;
        private ToolStripButton toolStripButtonLocateInTree;
        private ToolStripSeparator toolStripSeparator;
        private ToolStripButton toolStripButtonCut;
        private ToolStripButton toolStripButtonCopy;
        private ToolStripButton toolStripButtonPaste;
        private ToolStripButton toolStripButtonDeleteSelection;
        private ToolStripMenuItem menuItemLocateInCode;
        private ToolStripButton toolStripButtonUndo;
        private ToolStripButton toolStripButtonRedo;
        private ContextMenuStrip contextMenuNodes;
        private ToolStripMenuItem disableAllToolStripMenuItem;
        private ToolStripMenuItem deleteAllEventHandlerBelowThisNodeToolStripMenuItem;
        #endregion / members /

        #region / constructor /
        /// <summary>
        /// All arguments are checked before InitializeComponent runs, so a null argument or a
        /// configuration without any enabled context throws before a single control exists.
        /// </summary>
        public EventsDialogForm(EventsDialogConfiguration configuration, IEventInfoProvider eventInfoProvider, IEventCodeServices codeServices, MessageHandlerBase messageHandler)
        {
            if (    (null == configuration)
                 || (null == eventInfoProvider)
                 || (null == codeServices)
                 || (null == messageHandler) )
            {
                throw new System.ArgumentNullException();
            }

            // Null and disabled contexts are left out here, and the order kept fixes both the tab
            // order and the index every getter uses.
            foreach (IEventContext context in configuration.EventContexts)
            {
                if ((null != context) && (context.Enabled)) 
                {
                    contextContainers.Add(new ContextContainer(context));
                }
            }

            // At least one container is required because the rest of the form reads
            // contextContainers[tabControlEvents.SelectedIndex] and expects a valid entry.
            if (0 == contextContainers.Count)
            {
                throw new System.ArgumentException(torneTec.Common.Automation.Events.Resources.NonLocalizable.InternalErrors.NoEventContextEnabled);
            }

            InitializeComponent();

            // One pixel of padding on each side leaves room for the border that SplitterPanelPaint
            // draws along the inside edge of the panel.
            this.splitContainerVertical.Panel1.DockPadding.All = 1;
            this.splitContainerVertical.Panel2.DockPadding.All = 1;
            this.splitContainerVertical.Panel1.Paint += SplitterPanelPaint;
            this.splitContainerVertical.Panel2.Paint += SplitterPanelPaint;

            // Only the top edge of the info panel is padded, so its border line appears above the
            // info text.
            this.splitContainerHorizontal.Panel2.DockPadding.Top = 1;
            this.splitContainerHorizontal.Panel2.Paint += SplitterPanelPaint;

            this.eventInfoProvider = eventInfoProvider;
            this.codeServices = codeServices;
            this.dialogConfiguration = configuration;
            this.messageHandler = messageHandler;

            // Read-only mode disables both tool strips, both context menus and OK, and
            // CreateEditorControls later makes each editor read-only. EnableEventHandler,
            // DeleteEventHandler and GenerateEventHandler check ReadOnly themselves too, because
            // keyboard shortcuts and the tree's key handler reach them without going through the
            // tool strips.
            if (dialogConfiguration.ReadOnly)
            {
                toolStripEditor.Enabled = false;
                toolStripTreeView.Enabled = false;
                contextMenuEvents.Enabled = false;
                contextMenuNodes.Enabled = false;
                buttonOK.Enabled = false;
            }

            // Without a settings reader the size and placement from the resources are kept; with
            // one, each missing value falls back to its default, so a first run opens at 910 by
            // 560 with its top left corner at (100, 100).
            IReadSettings settings = dialogConfiguration.ReadSettings;
            if (null != settings)
            {
                Width = settings.ReadInt32(SettingsKeyName, SizeWidthValueName, 910);
                Height = settings.ReadInt32(SettingsKeyName, SizeHeightValueName, 560);
                // Manual start position is needed for the Location assigned below to be used
                // instead of the form's automatic placement.
                StartPosition = FormStartPosition.Manual;
                int locationX = settings.ReadInt32(SettingsKeyName, LocationXValueName, 100);
                int locationY = settings.ReadInt32(SettingsKeyName, LocationYValueName, 100);
                Location = new Point(locationX, locationY);
                // Splitter distances are restored before the trees and editors are created inside
                // the panels.
                splitContainerVertical.SplitterDistance = settings.ReadInt32(SettingsKeyName, VerticalSplitterDistanceValueName, 300);
                splitContainerHorizontal.SplitterDistance = settings.ReadInt32(SettingsKeyName, HorizontalSplitterDistanceValueName, 420);
            }

            // Note: Perform initialization of contents or dynamic parts after loading the settings
            FillEventSourceTabAndTree();
            // Editors are created after the trees; ShowSelectedEditor at the end of
            // CreateEditorControls hides all but the selected tab's editor.
            CreateEditorControls(configuration);
            // Restores the tab that was active when the dialog last closed; a remembered name that
            // no longer matches an enabled context is ignored, and the first tab stays selected.
            if (!String.IsNullOrEmpty(configuration.DialogState.LastSelectedContextName))
            {
                ContextContainer lastSelectedContextContainer = contextContainers.Find(context => configuration.DialogState.LastSelectedContextName == context.EventContext.Name);
                if (null != lastSelectedContextContainer)
                {
                    tabControlEvents.SelectTab(lastSelectedContextContainer.EventContext.Name);
                }
            }
            // Needed even when no tab change happened, because SelectedIndexChanged fires only on
            // a real change; this sets editor visibility, the default selected node and the
            // buttons for the current tab.
            UpdateTabControlIndexDependentElements(tabControlEvents.SelectedIndex);
            // A source requested by the caller wins over the remembered one, and both are shown
            // with the remembered event name so that event's node is selected too; either call may
            // switch to another tab.
            if (null != configuration.SelectedEventSource)
            {
                ShowSelectedEventSource(configuration.SelectedEventSource.UniqueKey, configuration.DialogState.LastSelectedEventName);
            }
            else if (null != configuration.DialogState.LastSelectedUniqueKey)
            {
                ShowSelectedEventSource(configuration.DialogState.LastSelectedUniqueKey, configuration.DialogState.LastSelectedEventName);
            }
            // Gives keyboard focus to the tree of whichever tab is selected at the end, which may
            // differ from the restored tab after ShowSelectedEventSource searched the others.
            contextContainers[tabControlEvents.SelectedIndex].TreeView.Select();
        }
        #endregion / constructor /

        #region / dispose /
        /// <summary>
        /// Disposes each ContextContainer and the shared image list, neither of which is registered
        /// in the designer's components container, before the base class disposes the controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var contextContainer in contextContainers)
                {
                    contextContainer.Dispose();
                }
                if (null != components)
                {
                    components.Dispose();
                }
                // The shared list is disposed once, after the containers whose trees use it.
                treeViewImageList.Dispose();
            }

            base.Dispose(disposing);
        }
        #endregion / dispose /

        #region / designer generated code /
        /// <summary>
        /// Creates the fixed controls and wires their events; the tab pages, trees and editors are
        /// added at run time, and most texts, sizes and positions come from the form's resources
        /// through ApplyResources. Several context menu items reuse the tool strip button click
        /// handlers, so a button and its menu item behave the same.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EventsDialogForm));
            this.toolStripContainerEditor = new System.Windows.Forms.ToolStripContainer();
            this.toolStripEditor = new System.Windows.Forms.ToolStrip();
            this.toolStripButtonEditorSynchronize = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonLocateInTree = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonCut = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonCopy = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonPaste = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonDeleteSelection = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonUndo = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonRedo = new System.Windows.Forms.ToolStripButton();
            this.splitContainerVertical = new System.Windows.Forms.SplitContainer();
            this.splitContainerHorizontal = new System.Windows.Forms.SplitContainer();
            this.tabControlEvents = new System.Windows.Forms.TabControl();
            this.richTextBoxInfo = new System.Windows.Forms.RichTextBox();
            this.toolStripTreeView = new System.Windows.Forms.ToolStrip();
            this.toolStripButtonGenerate = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonEnable = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonDelete = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonLocateInCode = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonCheckSyntax = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonHelp = new System.Windows.Forms.Button();
            this.toolTipEventsDialog = new System.Windows.Forms.ToolTip(this.components);
            this.contextMenuEvents = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.menuItemGenerate = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemEnableHandler = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemDeleteHandler = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemLocateInCode = new System.Windows.Forms.ToolStripMenuItem();
            this.labelEvents = new System.Windows.Forms.Label();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.contextMenuNodes = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.disableAllToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteAllEventHandlerBelowThisNodeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripContainerEditor.TopToolStripPanel.SuspendLayout();
            this.toolStripContainerEditor.SuspendLayout();
            this.toolStripEditor.SuspendLayout();
            this.splitContainerVertical.Panel1.SuspendLayout();
            this.splitContainerVertical.Panel2.SuspendLayout();
            this.splitContainerVertical.SuspendLayout();
            this.splitContainerHorizontal.Panel1.SuspendLayout();
            this.splitContainerHorizontal.Panel2.SuspendLayout();
            this.splitContainerHorizontal.SuspendLayout();
            this.toolStripTreeView.SuspendLayout();
            this.contextMenuEvents.SuspendLayout();
            this.contextMenuNodes.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolStripContainerEditor
            // 
            this.toolStripContainerEditor.BottomToolStripPanelVisible = false;
            resources.ApplyResources(this.toolStripContainerEditor.ContentPanel, "toolStripContainerEditor.ContentPanel");
            resources.ApplyResources(this.toolStripContainerEditor, "toolStripContainerEditor");
            this.toolStripContainerEditor.LeftToolStripPanelVisible = false;
            this.toolStripContainerEditor.Name = "toolStripContainerEditor";
            this.toolStripContainerEditor.RightToolStripPanelVisible = false;
            this.toolStripContainerEditor.TopToolStripPanel.Controls.Add(this.toolStripEditor);
            this.toolStripContainerEditor.TopToolStripPanel.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            // 
            // toolStripEditor
            // 
            resources.ApplyResources(this.toolStripEditor, "toolStripEditor");
            this.toolStripEditor.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStripEditor.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButtonEditorSynchronize,
            this.toolStripButtonLocateInTree,
            this.toolStripSeparator,
            this.toolStripButtonCut,
            this.toolStripButtonCopy,
            this.toolStripButtonPaste,
            this.toolStripButtonDeleteSelection,
            this.toolStripButtonUndo,
            this.toolStripButtonRedo});
            this.toolStripEditor.Name = "toolStripEditor";
            this.toolStripEditor.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.toolStripEditor.Stretch = true;
            // 
            // toolStripButtonEditorSynchronize
            // 
            this.toolStripButtonEditorSynchronize.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonEditorSynchronize.Image = Properties.Resources.SychronizeListHS;
            resources.ApplyResources(this.toolStripButtonEditorSynchronize, "toolStripButtonEditorSynchronize");
            this.toolStripButtonEditorSynchronize.Name = "toolStripButtonEditorSynchronize";
            this.toolStripButtonEditorSynchronize.Click += new System.EventHandler(this.toolStripButtonEditorSynchronize_Click);
            // 
            // toolStripButtonLocateInTree
            // 
            this.toolStripButtonLocateInTree.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonLocateInTree.Image = Properties.Resources.DoubleLeftArrowHS;
            resources.ApplyResources(this.toolStripButtonLocateInTree, "toolStripButtonLocateInTree");
            this.toolStripButtonLocateInTree.Name = "toolStripButtonLocateInTree";
            this.toolStripButtonLocateInTree.Click += new System.EventHandler(this.toolStripButtonLocateInTree_Click);
            // 
            // toolStripSeparator
            // 
            this.toolStripSeparator.Name = "toolStripSeparator";
            resources.ApplyResources(this.toolStripSeparator, "toolStripSeparator");
            // 
            // toolStripButtonCut
            // 
            this.toolStripButtonCut.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonCut.Image = Properties.Resources.Cut;
            resources.ApplyResources(this.toolStripButtonCut, "toolStripButtonCut");
            this.toolStripButtonCut.Name = "toolStripButtonCut";
            this.toolStripButtonCut.Click += new System.EventHandler(this.toolStripButtonCut_Click);
            // 
            // toolStripButtonCopy
            // 
            this.toolStripButtonCopy.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonCopy.Image = Properties.Resources.Copy;
            resources.ApplyResources(this.toolStripButtonCopy, "toolStripButtonCopy");
            this.toolStripButtonCopy.Name = "toolStripButtonCopy";
            this.toolStripButtonCopy.Click += new System.EventHandler(this.toolStripButtonCopy_Click);
            // 
            // toolStripButtonPaste
            // 
            this.toolStripButtonPaste.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonPaste.Image = Properties.Resources.Paste;
            resources.ApplyResources(this.toolStripButtonPaste, "toolStripButtonPaste");
            this.toolStripButtonPaste.Name = "toolStripButtonPaste";
            this.toolStripButtonPaste.Click += new System.EventHandler(this.toolStripButtonPaste_Click);
            // 
            // toolStripButtonDeleteSelection
            // 
            this.toolStripButtonDeleteSelection.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonDeleteSelection.Image = Properties.Resources.EditDelete;
            resources.ApplyResources(this.toolStripButtonDeleteSelection, "toolStripButtonDeleteSelection");
            this.toolStripButtonDeleteSelection.Name = "toolStripButtonDeleteSelection";
            this.toolStripButtonDeleteSelection.Click += new System.EventHandler(this.toolStripButtonDeleteSelection_Click);
            // 
            // toolStripButtonUndo
            // 
            this.toolStripButtonUndo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonUndo.Image = Properties.Resources.Edit_UndoHS;
            resources.ApplyResources(this.toolStripButtonUndo, "toolStripButtonUndo");
            this.toolStripButtonUndo.Name = "toolStripButtonUndo";
            this.toolStripButtonUndo.Click += new System.EventHandler(this.toolStripButtonUndo_Click);
            // 
            // toolStripButtonRedo
            // 
            this.toolStripButtonRedo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonRedo.Image = Properties.Resources.Edit_RedoHS;
            resources.ApplyResources(this.toolStripButtonRedo, "toolStripButtonRedo");
            this.toolStripButtonRedo.Name = "toolStripButtonRedo";
            this.toolStripButtonRedo.Click += new System.EventHandler(this.toolStripButtonRedo_Click);
            // 
            // splitContainerVertical
            // 
            resources.ApplyResources(this.splitContainerVertical, "splitContainerVertical");
            this.splitContainerVertical.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainerVertical.Name = "splitContainerVertical";
            this.splitContainerVertical.Panel1.Controls.Add(this.splitContainerHorizontal);
            this.splitContainerVertical.Panel1.Controls.Add(this.toolStripTreeView);
            this.splitContainerVertical.Panel2.Controls.Add(this.toolStripContainerEditor);
            // 
            // splitContainerHorizontal
            // 
            resources.ApplyResources(this.splitContainerHorizontal, "splitContainerHorizontal");
            this.splitContainerHorizontal.Name = "splitContainerHorizontal";
            this.splitContainerHorizontal.Panel1.Controls.Add(this.tabControlEvents);
            this.splitContainerHorizontal.Panel2.Controls.Add(this.richTextBoxInfo);
            // 
            // tabControlEvents
            // 
            resources.ApplyResources(this.tabControlEvents, "tabControlEvents");
            this.tabControlEvents.Name = "tabControlEvents";
            this.tabControlEvents.SelectedIndex = 0;
            this.tabControlEvents.SelectedIndexChanged += new System.EventHandler(this.tabControlEvents_SelectedIndexChanged);
            // 
            // richTextBoxInfo
            // 
            this.richTextBoxInfo.BorderStyle = System.Windows.Forms.BorderStyle.None;
            resources.ApplyResources(this.richTextBoxInfo, "richTextBoxInfo");
            this.richTextBoxInfo.Name = "richTextBoxInfo";
            this.richTextBoxInfo.ReadOnly = true;
            // 
            // toolStripTreeView
            // 
            resources.ApplyResources(this.toolStripTreeView, "toolStripTreeView");
            this.toolStripTreeView.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStripTreeView.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButtonGenerate,
            this.toolStripButtonEnable,
            this.toolStripButtonDelete,
            this.toolStripButtonLocateInCode,
            this.toolStripSeparator3,
            this.toolStripButtonCheckSyntax});
            this.toolStripTreeView.Name = "toolStripTreeView";
            this.toolStripTreeView.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            // 
            // toolStripButtonGenerate
            // 
            this.toolStripButtonGenerate.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonGenerate.Image = Properties.Resources.NewDocumentHS;
            resources.ApplyResources(this.toolStripButtonGenerate, "toolStripButtonGenerate");
            this.toolStripButtonGenerate.Name = "toolStripButtonGenerate";
            this.toolStripButtonGenerate.Click += new System.EventHandler(this.toolStripButtonGenerate_Click);
            // 
            // toolStripButtonEnable
            // 
            this.toolStripButtonEnable.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonEnable.Image = Properties.Resources.ProtectFormHS;
            resources.ApplyResources(this.toolStripButtonEnable, "toolStripButtonEnable");
            this.toolStripButtonEnable.Name = "toolStripButtonEnable";
            this.toolStripButtonEnable.Click += new System.EventHandler(this.toolStripButtonEnable_Click);
            // 
            // toolStripButtonDelete
            // 
            this.toolStripButtonDelete.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonDelete.Image = Properties.Resources.delete;
            resources.ApplyResources(this.toolStripButtonDelete, "toolStripButtonDelete");
            this.toolStripButtonDelete.Name = "toolStripButtonDelete";
            this.toolStripButtonDelete.Click += new System.EventHandler(this.toolStripButtonDelete_Click);
            // 
            // toolStripButtonLocateInCode
            // 
            this.toolStripButtonLocateInCode.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonLocateInCode.Image = Properties.Resources.DoubleRightArrowHS;
            resources.ApplyResources(this.toolStripButtonLocateInCode, "toolStripButtonLocateInCode");
            this.toolStripButtonLocateInCode.Name = "toolStripButtonLocateInCode";
            this.toolStripButtonLocateInCode.Click += new System.EventHandler(this.toolStripButtonLocateInCode_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            resources.ApplyResources(this.toolStripSeparator3, "toolStripSeparator3");
            // 
            // toolStripButtonCheckSyntax
            // 
            this.toolStripButtonCheckSyntax.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonCheckSyntax.Image = Properties.Resources.CheckGrammarHS;
            resources.ApplyResources(this.toolStripButtonCheckSyntax, "toolStripButtonCheckSyntax");
            this.toolStripButtonCheckSyntax.Name = "toolStripButtonCheckSyntax";
            this.toolStripButtonCheckSyntax.Click += new System.EventHandler(this.toolStripButtonCheckSyntax_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            // 
            // buttonOK
            // 
            resources.ApplyResources(this.buttonOK, "buttonOK");
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.UseVisualStyleBackColor = true;
            // 
            // buttonCancel
            // 
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // buttonHelp
            // 
            resources.ApplyResources(this.buttonHelp, "buttonHelp");
            this.buttonHelp.Name = "buttonHelp";
            this.buttonHelp.UseVisualStyleBackColor = true;
            this.buttonHelp.Click += new System.EventHandler(this.buttonHelp_Click);
            // 
            // toolTipEventsDialog
            // 
            this.toolTipEventsDialog.ToolTipTitle = "Events Dialog";
            // 
            // contextMenuEvents
            // 
            this.contextMenuEvents.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuItemGenerate,
            this.menuItemEnableHandler,
            this.menuItemDeleteHandler,
            this.menuItemLocateInCode});
            this.contextMenuEvents.Name = "contextMenuEvents";
            resources.ApplyResources(this.contextMenuEvents, "contextMenuEvents");
            this.contextMenuEvents.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuEvents_Opening);
            // 
            // menuItemGenerate
            // 
            this.menuItemGenerate.Image = Properties.Resources.NewDocumentHS;
            resources.ApplyResources(this.menuItemGenerate, "menuItemGenerate");
            this.menuItemGenerate.Name = "menuItemGenerate";
            this.menuItemGenerate.Click += new System.EventHandler(this.toolStripButtonGenerate_Click);
            // 
            // menuItemEnableHandler
            // 
            this.menuItemEnableHandler.Image = Properties.Resources.ProtectFormHS;
            this.menuItemEnableHandler.Name = "menuItemEnableHandler";
            resources.ApplyResources(this.menuItemEnableHandler, "menuItemEnableHandler");
            this.menuItemEnableHandler.Click += new System.EventHandler(this.toolStripButtonEnable_Click);
            // 
            // menuItemDeleteHandler
            // 
            this.menuItemDeleteHandler.Image = Properties.Resources.delete;
            this.menuItemDeleteHandler.Name = "menuItemDeleteHandler";
            resources.ApplyResources(this.menuItemDeleteHandler, "menuItemDeleteHandler");
            this.menuItemDeleteHandler.Click += new System.EventHandler(this.toolStripButtonDelete_Click);
            // 
            // menuItemLocateInCode
            // 
            this.menuItemLocateInCode.Image = Properties.Resources.DoubleRightArrowHS;
            this.menuItemLocateInCode.Name = "menuItemLocateInCode";
            resources.ApplyResources(this.menuItemLocateInCode, "menuItemLocateInCode");
            this.menuItemLocateInCode.Click += new System.EventHandler(this.toolStripButtonLocateInCode_Click);
            // 
            // labelEvents
            // 
            resources.ApplyResources(this.labelEvents, "labelEvents");
            this.labelEvents.Cursor = System.Windows.Forms.Cursors.Default;
            this.labelEvents.Name = "labelEvents";
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            resources.ApplyResources(this.toolStripSeparator2, "toolStripSeparator2");
            // 
            // contextMenuNodes
            // 
            this.contextMenuNodes.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.disableAllToolStripMenuItem,
            this.deleteAllEventHandlerBelowThisNodeToolStripMenuItem});
            this.contextMenuNodes.Name = "contextMenuNodes";
            resources.ApplyResources(this.contextMenuNodes, "contextMenuNodes");
            // 
            // disableAllToolStripMenuItem
            // 
            this.disableAllToolStripMenuItem.Image = Properties.Resources.ProtectFormHS;
            this.disableAllToolStripMenuItem.Name = "disableAllToolStripMenuItem";
            resources.ApplyResources(this.disableAllToolStripMenuItem, "disableAllToolStripMenuItem");
            this.disableAllToolStripMenuItem.Click += new System.EventHandler(this.disableAllToolStripMenuItem_Click);
            // 
            // deleteAllEventHandlerBelowThisNodeToolStripMenuItem
            // 
            this.deleteAllEventHandlerBelowThisNodeToolStripMenuItem.Image = Properties.Resources.delete;
            this.deleteAllEventHandlerBelowThisNodeToolStripMenuItem.Name = "deleteAllEventHandlerBelowThisNodeToolStripMenuItem";
            resources.ApplyResources(this.deleteAllEventHandlerBelowThisNodeToolStripMenuItem, "deleteAllEventHandlerBelowThisNodeToolStripMenuItem");
            this.deleteAllEventHandlerBelowThisNodeToolStripMenuItem.Click += new System.EventHandler(this.deleteAllEventHandlersBelowThisNodeToolStripMenuItem_Click);
            // 
            // EventsDialogForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.Controls.Add(this.labelEvents);
            this.Controls.Add(this.buttonHelp);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.splitContainerVertical);
            this.Controls.Add(this.buttonOK);
            this.MinimizeBox = false;
            this.Name = "EventsDialogForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.EventsDialogForm_FormClosing);
            this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.EventsDialogForm_HelpRequested);
            this.toolStripContainerEditor.TopToolStripPanel.ResumeLayout(false);
            this.toolStripContainerEditor.TopToolStripPanel.PerformLayout();
            this.toolStripContainerEditor.ResumeLayout(false);
            this.toolStripContainerEditor.PerformLayout();
            this.toolStripEditor.ResumeLayout(false);
            this.toolStripEditor.PerformLayout();
            this.splitContainerVertical.Panel1.ResumeLayout(false);
            this.splitContainerVertical.Panel1.PerformLayout();
            this.splitContainerVertical.Panel2.ResumeLayout(false);
            this.splitContainerVertical.ResumeLayout(false);
            this.splitContainerHorizontal.Panel1.ResumeLayout(false);
            this.splitContainerHorizontal.Panel2.ResumeLayout(false);
            this.splitContainerHorizontal.ResumeLayout(false);
            this.toolStripTreeView.ResumeLayout(false);
            this.toolStripTreeView.PerformLayout();
            this.contextMenuEvents.ResumeLayout(false);
            this.contextMenuNodes.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion / designer generated code /

        #region / helper methods for window controls /
        /// <summary>
        /// Looks for the source node whose Name is the space-joined unique key, as built by
        /// GetUniqueKeyAsString; for key {3, 7} the name searched is "3 7 ". The current tab is
        /// searched first, then every tab from last to first. When the node is found it is selected
        /// and expanded, and a child event whose text equals eventName is selected and located in
        /// the code; when nothing is found the original tab is selected again.
        /// </summary>
        private void ShowSelectedEventSource(int[] uniqueKey, string eventName)
        {
            int selectedIndex = tabControlEvents.SelectedIndex;
            TreeView activeTreeView = GetActiveTreeView();
            string compoundKey = GetUniqueKeyAsString(uniqueKey);
            TreeNode[] currentNodes = activeTreeView.Nodes.Find(compoundKey, true);
            if (0 == currentNodes.Length)
            {
                // Each assignment to SelectedIndex raises SelectedIndexChanged, so every tab
                // visited updates editor visibility and buttons; with no match anywhere the loop
                // ends with tab 0 selected.
                for (int idx = (contextContainers.Count - 1); idx >= 0; idx--)
                {
                    tabControlEvents.SelectedIndex = idx;
                    activeTreeView = GetActiveTreeView();
                    compoundKey = GetUniqueKeyAsString(uniqueKey);
                    currentNodes = activeTreeView.Nodes.Find(compoundKey, true);
                    if (0 < currentNodes.Length)
                    {
                        break;
                    }
                }
            }

            // Nodes.Find searches the whole tree, since its second argument asks for child nodes
            // too.
            if (0 < currentNodes.Length)
            {
                // Only the first matching node is used; the loop always breaks after handling it.
                foreach (TreeNode currentNode in currentNodes)
                {
                    currentNode.TreeView.SelectedNode = currentNode;
                    currentNode.Expand();
                    // Event nodes have no Name, so the event child is matched by its display text.
                    if (!String.IsNullOrEmpty(eventName))
                    {
                        foreach (TreeNode subNode in currentNode.TreeView.SelectedNode.Nodes)
                        {
                            if (subNode.Text == eventName)
                            {
                                subNode.EnsureVisible();
                                currentNode.TreeView.SelectedNode = subNode;
                                // Moves the editor caret to the event's handler function; for an
                                // event without connection nothing happens.
                                LocateEventHandlerInCode();
                                break;
                            }
                        }
                    }
                    // Focus goes back to the tree even after LocateEventHandlerInCode has focused
                    // the editor.
                    currentNode.TreeView.Focus();
                    if (tabControlEvents.SelectedIndex != selectedIndex)
                    {
                        // The tab changed during the search: update for the tab where the node was found.
                        UpdateTabControlIndexDependentElements(tabControlEvents.SelectedIndex);
                    }
                    else
                    {
                        // Still on the starting tab, so only the buttons and the info text need
                        // refreshing for the chosen node.
                        UpdateButtons(currentNode.TreeView.SelectedNode);
                    }

                    break;
                }
            }
            else
            {
                // Returns to the tab that was active before the search; this raises
                // SelectedIndexChanged again when the loop left another tab selected.
                tabControlEvents.SelectedIndex = selectedIndex;
            }
        }

        /// <summary>
        /// All editors are docked to fill the same panel, and only the one whose index equals the
        /// selected tab is visible; this is how switching tabs switches editors. With three
        /// contexts and tab 1 selected, editors 0 and 2 are hidden and editor 1 is shown.
        /// </summary>
        private void ShowSelectedEditor()
        {
            int selectedIndex = tabControlEvents.SelectedIndex;
            for (int idx = 0; idx < contextContainers.Count; idx++)
            {
                contextContainers[idx].Editor.Visible = (idx == selectedIndex);
            }

            // Lays the panel out again so the editor that just became visible fills it.
            toolStripContainerEditor.ContentPanel.ResumeLayout(false);
            toolStripContainerEditor.ContentPanel.PerformLayout();
        }
        #endregion / helper methods for window controls /

        #region / event handlers for window controls /
        /// <summary>
        /// Draws a frame in the system's dark control colour along the inside edge of a splitter
        /// panel; width and height minus one keep the right and bottom lines inside the panel, and
        /// a pen width of 0 draws the thinnest line.
        /// </summary>
        private void SplitterPanelPaint(object sender, PaintEventArgs paintEventArgs)
        {
            var splitterPanel = sender as SplitterPanel;
            if (null != splitterPanel)
            {
                Graphics graphics = paintEventArgs.Graphics;
                using (Pen pen = new Pen(SystemColors.ControlDark, 0))
                {
                    graphics.DrawRectangle(pen, 0, 0, (splitterPanel.Width - 1), (splitterPanel.Height - 1));
                }
            }
        }
        #endregion / event handlers for window controls /

        #region / event handlers for dialog management /
        /// <summary>
        /// Only an OK close is validated: every editor must pass the syntax check, and then each
        /// editor's text is assigned to its context's Code in container order. If the check fails,
        /// or an assignment throws ArgumentException, the close is cancelled, the tab concerned is
        /// shown and a warning box appears; contexts before a failing assignment keep the code
        /// already assigned.
        /// </summary>
        private void EventsDialogForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (DialogResult.OK == DialogResult)
            {
                bool syntaxCheckResult = this.CheckSyntaxInAllContexts();
                if (syntaxCheckResult)
                {
                    foreach (ContextContainer contextContainer in contextContainers)
                    {
                        AxEditorControl currentEditor = contextContainer.Editor;
                        try
                        {
                            contextContainer.EventContext.Code = currentEditor.FullText;
                        }
                        catch (ArgumentException argumentException)
                        {
                            // The info box shows the exception text in red and the first line is
                            // selected so the user sees where to start looking.
                            tabControlEvents.SelectTab(contextContainer.EventContext.Name);
                            richTextBoxInfo.Text = argumentException.Message;
                            richTextBoxInfo.ForeColor = Color.Red;
                            currentEditor.Select(1, 1, 1, 1); // Select first line in editor
                            e.Cancel = true;
                            MessageBox.Show(this, Properties.Resources.PythonErrorMessage, Properties.Resources.EventsDialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            break;
                        }
                    }
                }
                else
                {
                    e.Cancel = true;
                    MessageBox.Show(this, Properties.Resources.SyntaxErrorsMessage, Properties.Resources.EventsDialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            // Runs for Cancel and for closing the window too, so the layout and the last selection
            // are stored however the dialog ends, unless the close was cancelled above.
            if (!e.Cancel)
            {
                StoreSettings();
            }
        }

        /// <summary>
        /// Also fires when code sets SelectedIndex or calls SelectTab, which keeps the visible
        /// editor and the buttons in step with every tab change.
        /// </summary>
        private void tabControlEvents_SelectedIndexChanged(object sender, EventArgs e)
        {
            int selectedIndex = ((TabControl) sender).SelectedIndex;
            UpdateTabControlIndexDependentElements(selectedIndex);
        }

        /// <summary>
        /// Selects the root node when the tab's tree has nothing selected, so the buttons describe
        /// a real node; with an empty tree SelectedNode stays null and UpdateButtons treats it like
        /// an event without handler.
        /// </summary>
        private void UpdateTabControlIndexDependentElements(int index)
        {
            TreeView treeView = contextContainers[index].TreeView;
            if ((null == treeView.SelectedNode) && (0 < treeView.GetNodeCount(false)))
            {
                treeView.SelectedNode = treeView.Nodes[0];
            }
            ShowSelectedEditor();
            UpdateButtons(treeView.SelectedNode);
        }
        #endregion / event handlers for dialog management /

        #region / event handlers for tree view /
        /// <summary>
        /// Return generates a handler and Delete removes one for the selected node. Keypad multiply
        /// and plus are swallowed when the node is already expanded, and keypad minus when it is
        /// already collapsed, so those keys only pass to the tree when they can change the node.
        /// </summary>
        private void treeViewEvents_KeyDown(object sender, KeyEventArgs e)
        {
            if ((Keys.Return == e.KeyCode) || (Keys.Delete == e.KeyCode))
            {
                IEventContext context = GetActiveContext();
                TreeNode selectedNode = ((TreeView)sender).SelectedNode;
                if (null != context)
                {
                    // GenerateEventHandler ignores source nodes and DeleteEventHandler ignores
                    // nodes without connection, and both do nothing in read-only mode.
                    if (Keys.Return == e.KeyCode)
                    {
                        GenerateEventHandler(selectedNode, context);
                        e.Handled = true;
                    }
                    else if (Keys.Delete == e.KeyCode)
                    {
                        DeleteEventHandler(selectedNode, context);
                        e.Handled = true;
                    }
                }
            }
            else if ((Keys.Multiply == e.KeyCode) || (Keys.Add == e.KeyCode))
            {
                TreeNode selectedNode = ((TreeView)sender).SelectedNode;
                if((null != selectedNode) && selectedNode.IsExpanded)
                {
                    e.Handled = true;
                }
            }
            else if (Keys.Subtract == e.KeyCode)
            {
                TreeNode selectedNode = ((TreeView)sender).SelectedNode;
                if ((null != selectedNode) && !selectedNode.IsExpanded)
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// A right click first selects the node under the pointer, so the context menus and their
        /// handlers act on that node; for the other buttons a double click arms cancelExpand for
        /// the next BeforeExpand.
        /// </summary>
        private void treeViewEvents_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                var treeView = (TreeView)sender;
                TreeNode treeNode = treeView.GetNodeAt(e.Location);
                // Only a different node is assigned, so right-clicking the selected node does not
                // run the selection events again.
                if ((null != treeNode) && (!ReferenceEquals(treeNode, treeView.SelectedNode)))
                {
                    treeView.SelectedNode = treeNode;
                }
            }
            else
            {
                cancelExpand = (e.Clicks > 1);
            }
        }

        /// <summary>
        /// The flag is consumed once per expand. The closed folder image switches to the open one.
        /// Custom icons have other indices and are left unchanged.
        /// </summary>
        private void treeViewEvents_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            // Because the flag is cleared every time, a later explicit Expand call, such as the
            // one in the double-click handler, is not cancelled.
            e.Cancel = cancelExpand;
            cancelExpand = false;
            if (!e.Cancel)
            {
                if ((int)ImageIndex.ClosedFolder == e.Node.ImageIndex)
                {
                    e.Node.ImageIndex = e.Node.SelectedImageIndex = (int)ImageIndex.OpenFolder;
                }
            }
        }

        private void treeViewEvents_BeforeCollapse(object sender, TreeViewCancelEventArgs e)
        {
            // Mirror of the expand handler: an open folder image turns back into the closed one,
            // and a collapse is not cancelled here.
            if ((int)ImageIndex.OpenFolder == e.Node.ImageIndex)
            {
                e.Node.ImageIndex = e.Node.SelectedImageIndex = (int)ImageIndex.ClosedFolder;
            }
        }

        /// <summary>
        /// Decides by the selected node's Tag: a source node is expanded, an event without
        /// connection gets a generated handler, and a connected event either gets its missing
        /// function generated or has the caret moved to it. Right-button double clicks are ignored.
        /// </summary>
        private void treeViewEvents_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            TreeView treeView = sender as TreeView;
            TreeNode selectedNode = treeView.SelectedNode;
            if ((e.Button != MouseButtons.Right) && (null != selectedNode))
            {
                if (selectedNode.Tag is IEventSourceInformation)
                {
                    selectedNode.Expand();
                }
                else if (null == selectedNode.Tag)
                {
                    GenerateEventHandler(selectedNode, GetActiveContext());
                }
                else if (selectedNode.Tag is IEventConnection)
                {
                    IEventConnection eventConnection = selectedNode.Tag as IEventConnection;
                    string functionName = eventConnection.FunctionName;
                    if (eventConnection.FunctionNotFound)
                    {
                        GenerateEventHandler(selectedNode, GetActiveContext());
                    }
                    else
                    {
                        // If the function is not in the editor text the connection is marked not
                        // found, which switches its icon to the missing-function image and lets
                        // UpdateButtons enable Generate; finding it clears the mark.
                        AxEditorControl currentEditor = GetActiveEditor();
                        if ((null != currentEditor) && GoToFunctionInsertionPoint(currentEditor, functionName))
                        {
                            eventConnection.FunctionNotFound = false;
                        }
                        else
                        {
                            eventConnection.FunctionNotFound = true;
                        }
                    }
                    UpdateEventNodeIcon(selectedNode);
                    UpdateButtons(selectedNode);
                }
            }
        }

        /// <summary>
        /// Uses e.Node because SelectedNode still holds the previous node while BeforeSelect runs.
        /// </summary>
        private void treeViewEvents_BeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
            UpdateButtons(e.Node);
        }
        #endregion / event handlers for tree view /

        #region / button event handlers /
        /// <summary>
        /// Opens the help topic given by HelpID with the HELP_CONTEXT command; without a
        /// HelpManager, the Help button and F1 do nothing.
        /// </summary>
        private void DisplayHelp()
        {
            if (null != dialogConfiguration.HelpManager)
            {
                dialogConfiguration.HelpManager.DisplayHelp(String.Empty, dialogConfiguration.HelpID, HelpCommands.HELP_CONTEXT, 0);
            }
        }

        private void buttonHelp_Click(object sender, EventArgs e)
        {
            DisplayHelp();
        }
        #endregion / button event handlers /

        #region / tool bar button event handlers /
        /// <summary>
        /// Shared with the context menu's Generate item; focus is returned to the tree because
        /// GenerateEventHandler ends by focusing the editor.
        /// </summary>
        private void toolStripButtonGenerate_Click(object sender, EventArgs e)
        {
            GenerateEventHandler();
            GetActiveTreeView().Focus();
        }

        private void toolStripButtonLocateInCode_Click(object sender, EventArgs e)
        {
            LocateEventHandlerInCode();
        }

        /// <summary>
        /// Moves the caret to the first line of the selected event's handler function. When the
        /// function is not in the active editor's text, the connection is marked not found, its
        /// icon and the buttons are refreshed and the info box names the missing function in red;
        /// source nodes and events without connection are left alone.
        /// </summary>
        private void LocateEventHandlerInCode()
        {
            TreeView treeView = GetActiveTreeView();
            IEventContext context = GetActiveContext();
            if((null != treeView) && (null != context))
            {
                TreeNode selectedNode = treeView.SelectedNode;
                if (null != selectedNode.Tag)
                {
                    IEventConnection eventConnection = selectedNode.Tag as IEventConnection;
                    if (null != eventConnection)
                    {
                        string functionName = eventConnection.FunctionName;
                        AxEditorControl currentEditor = GetActiveEditor();
                        if ((null != currentEditor) && !GoToFunctionInsertionPoint(currentEditor, functionName))
                        {
                            eventConnection.FunctionNotFound = true;
                            UpdateEventNodeIcon(selectedNode);
                            UpdateButtons(selectedNode);
                            richTextBoxInfo.Text = String.Format(Resources.FunctionNotFound, functionName);
                            richTextBoxInfo.ForeColor = Color.Red;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shared with the context menu item; the action toggles, so one button both enables and
        /// disables, and UpdateButtons swaps its caption and tooltip.
        /// </summary>
        private void toolStripButtonEnable_Click(object sender, EventArgs e)
        {
            EnableEventHandler();
            GetActiveTreeView().Focus();
        }

        /// <summary>
        /// Shared with the context menu item; goes through the asking overload of
        /// DeleteEventHandler, so the user confirms before any code is removed.
        /// </summary>
        private void toolStripButtonDelete_Click(object sender, EventArgs e)
        {
            TreeView treeView = GetActiveTreeView();
            IEventContext context = GetActiveContext();
            if ((null != treeView) && (null != context))
            {
                TreeNode selectedNode = treeView.SelectedNode;
                DeleteEventHandler(selectedNode, context);
            }
            treeView.Focus();
        }

        /// <summary>
        /// A failing check already shows its own red message and selects the error position, so
        /// only success is reported here.
        /// </summary>
        private void toolStripButtonCheckSyntax_Click(object sender, EventArgs e)
        {
            bool syntaxCheckResult = CheckSyntaxInAllContexts();
            if(syntaxCheckResult)
            {
                richTextBoxInfo.Text = Resources.SyntaxCheckOkInfo;
                richTextBoxInfo.ForeColor = Color.Green;
            }
        }

        private void toolStripButtonEditorSynchronize_Click(object sender, EventArgs e)
        {
            SynchronizeEventHandlerWithCode();
        }

        private void toolStripButtonLocateInTree_Click(object sender, EventArgs e)
        {
            SelectFunctionInTree();
        }

        /// <summary>
        /// Paste is enabled right after a cut or copy that left text on the clipboard, without
        /// waiting for the editor's command-state event.
        /// </summary>
        private void toolStripButtonCut_Click(object sender, EventArgs e)
        {
            AxEditorControl editor = GetActiveEditor();
            if ((null != editor) && (null != editor.Selection))
            {
                editor.Selection.Cut();
                if (Clipboard.ContainsText())
                {
                    toolStripButtonPaste.Enabled = true;
                }
            }
        }

        private void toolStripButtonCopy_Click(object sender, EventArgs e)
        {
            AxEditorControl editor = GetActiveEditor();
            if ((null != editor) && (null != editor.Selection))
            {
                editor.Selection.Copy();
                if (Clipboard.ContainsText())
                {
                    toolStripButtonPaste.Enabled = true;
                }
            }
        }

        private void toolStripButtonPaste_Click(object sender, EventArgs e)
        {
            AxEditorControl editor = GetActiveEditor();
            if ((null != editor) && (null != editor.Selection))
            {
                editor.Selection.Paste();
            }
        }

        private void toolStripButtonDeleteSelection_Click(object sender, EventArgs e)
        {
            AxEditorControl editor = GetActiveEditor();
            if ((null != editor) && (null != editor.Selection))
            {
                editor.Selection.Delete();
            }
        }

        /// <summary>
        /// Undo and redo are reached through the editor's internal command handler interface, got
        /// by casting the hosted control object; if either cast fails the click does nothing.
        /// </summary>
        private void toolStripButtonUndo_Click(object sender, EventArgs e)
        {
            AxEditorControl editor = GetActiveEditor();
            if(null != editor)
            {
                var internalEditor = editor.GetOcx() as IPiEditorControlInternal;
                if(null != internalEditor)
                {
                    var commandHandler = internalEditor as IPiEditorControlCommandHandler;
                    if(null != commandHandler)
                    {
                        commandHandler.Undo();
                    }
                }
            }
        }

        private void toolStripButtonRedo_Click(object sender, EventArgs e)
        {
            AxEditorControl editor = GetActiveEditor();
            if (null != editor)
            {
                var internalEditor = editor.GetOcx() as IPiEditorControlInternal;
                if (null != internalEditor)
                {
                    var commandHandler = internalEditor as IPiEditorControlCommandHandler;
                    if (null != commandHandler)
                    {
                        commandHandler.Redo();
                    }
                }
            }
        }
        #endregion / tool bar button event handlers /
       
        #region / dynamic window control management /
        /// <summary>
        /// For each container adds a tab whose Name is the context name, so SelectTab(context.Name)
        /// reaches it, and an EventsTreeView filling the tab with the context in its Tag. The root
        /// node stands for context.RootObject, child source nodes are built recursively, and each
        /// source node gets its event nodes after its child sources. Sorting at the end orders the
        /// nodes alphabetically by text on every level.
        /// </summary>
        private void FillEventSourceTabAndTree()
        {
            foreach (ContextContainer contextContainer in contextContainers)
            {
                IEventContext context = contextContainer.EventContext;
                // Context names should be unique, since SelectTab by name and
                // ShowSelectedEventSource rely on the name to pick one tab.
                var tabPage = new TabPage(context.DisplayName);
                tabPage.Name = context.Name;
                tabPage.UseVisualStyleBackColor = true;
                tabPage.BorderStyle = BorderStyle.None;
                tabControlEvents.Controls.Add(tabPage);

                var treeView = new EventsTreeView();
                treeView.Parent = tabPage;
                treeView.Tag = context;
                treeView.Dock = DockStyle.Fill;
                treeView.BorderStyle = BorderStyle.None;
                treeView.Name = "treeViewEvents";
                // Keeps the selected node highlighted while the editor has focus, which happens
                // after locate and generate move the caret into the code.
                treeView.HideSelection = false;
                // The image list is shared by every tree, so the seven fixed images are added
                // again once per context. Their order must match the ImageIndex values used by
                // UpdateEventNodeIcon and by the expand and collapse handlers.
                treeViewImageList.ImageSize = new Size(16, 16);
                treeViewImageList.ColorDepth = ColorDepth.Depth32Bit;
                treeViewImageList.TransparentColor = Color.Transparent;
                treeViewImageList.Images.Add(Resources.Folder_closed_16);
                treeViewImageList.Images.Add(Resources.OpenFolder_16);
                treeViewImageList.Images.Add(Resources.Event_normal_16);
                treeViewImageList.Images.Add(Resources.Event_with_handler_16);
                treeViewImageList.Images.Add(Resources.Event_disabled_User_16);
                treeViewImageList.Images.Add(Resources.Event_disabled_Application_16);
                treeViewImageList.Images.Add(Resources.Event_without_function_16);
                treeView.ImageList = treeViewImageList;
                treeView.ImageIndex = treeView.SelectedImageIndex = (int)ImageIndex.OpenFolder;
                treeView.NodeMouseDoubleClick += treeViewEvents_NodeMouseDoubleClick;
                treeView.BeforeSelect += treeViewEvents_BeforeSelect;
                treeView.KeyDown += treeViewEvents_KeyDown;
                treeView.BeforeCollapse += treeViewEvents_BeforeCollapse;
                treeView.BeforeExpand += treeViewEvents_BeforeExpand;
                treeView.MouseDown += treeViewEvents_MouseDown;

                // The root node starts with the open folder image and is expanded, while child
                // sources start closed; both kinds get the node context menu for the bulk disable
                // and delete actions.
                var rootNode = new TreeNode();
                rootNode.Text = context.RootObject.Name;
                rootNode.Tag = context.RootObject;
                rootNode.ImageIndex = rootNode.SelectedImageIndex = (int)ImageIndex.OpenFolder;
                rootNode.Expand();
                // The context name is passed on so extended sources can return children specific
                // to this context.
                CreateChildNodesFromSourceInfoChildren(rootNode, GetChildEventSources(context.RootObject, context.Name), context);
                CreateEventNodes(rootNode, context);
                rootNode.ContextMenuStrip = contextMenuNodes;
                treeView.Nodes.Add(rootNode);
                treeView.Sort();

                // From here on GetActiveTreeView returns this tree for the container's tab.
                contextContainer.TreeView = treeView;
            }
        }

        /// <summary>
        /// Prefers the context-aware RetrieveChildren of IEventSourceInformationEx and otherwise
        /// uses the plain Children list; the result is returned as it is.
        /// </summary>
        private static IEventSourceInformations GetChildEventSources(IEventSourceInformation eventSource, string contextName)
        {
            IEventSourceInformations childEventSources;
            var extendedEventSource = eventSource as IEventSourceInformationEx;
            if (null != extendedEventSource)
            {
                childEventSources = extendedEventSource.RetrieveChildren(contextName);
            }
            else
            {
                childEventSources = eventSource.Children;
            }
            return childEventSources;
        }

        /// <summary>
        /// Joins the key numbers, each followed by a space, into a tree node Name; {12, 3} gives
        /// "12 3 " and a null key gives an empty string. The separator keeps {1, 23}, which gives
        /// "1 23 ", apart from {12, 3}. Node creation and the search in ShowSelectedEventSource
        /// both use this method, so the format must stay the same for both.
        /// </summary>
        private string GetUniqueKeyAsString(int[] key)
        {
            string compoundKey = String.Empty;
            if (null != key)
            {
                foreach (int idx in key)
                {
                    compoundKey += idx.ToString();
                    compoundKey += " ";
                }
            }
            
            return compoundKey;
        }

        /// <summary>
        /// Builds one node per source, named by its unique key so Nodes.Find can reach it, and
        /// recurses depth first into grandchildren before the node is added to its parent. Each new
        /// node then gets its event nodes and the node context menu; a custom icon from the source
        /// replaces the closed folder image.
        /// </summary>
        private void CreateChildNodesFromSourceInfoChildren(TreeNode parentNode, IEventSourceInformations eventSourceInformations, IEventContext context)
        {
            foreach (IEventSourceInformation child in eventSourceInformations)
            {
                var newNode = new TreeNode();
                newNode.Text = child.Name;
                newNode.Name = GetUniqueKeyAsString(child.UniqueKey);
                newNode.Tag = child;
                newNode.ImageIndex = (int)ImageIndex.ClosedFolder;
                newNode.SelectedImageIndex = (int)ImageIndex.ClosedFolder;

                // Set new image when node provides an icon
                var iconProvider = child as IIconProvider;
                // A managed icon takes precedence; the unmanaged handle is used only when the
                // source does not implement IIconProvider at all, not when its managed icon is
                // null.
                if (null != iconProvider)
                {
                    Icon icon = iconProvider.Icon;
                    if (null != icon)
                    {
                        int imageIndex = GetImageIndex(icon);
                        newNode.ImageIndex = imageIndex;
                        newNode.SelectedImageIndex = imageIndex;
                    }
                }
                else
                {
                    var unmanagedIconProvider = child as IUnmanagedIconProvider;
                    if(null != unmanagedIconProvider)
                    {
                        IntPtr iconHandle = unmanagedIconProvider.IconHandle;
                        if(iconHandle != IntPtr.Zero)
                        {
                            int imageIndex = GetImageIndex(iconHandle);
                            // A negative index means the handle produced no image, so the node
                            // keeps the closed folder image.
                            if(0 <= imageIndex)
                            {
                                newNode.ImageIndex = imageIndex;
                                newNode.SelectedImageIndex = imageIndex;
                            }
                            // The provider is told the handle has been dealt with once
                            // GetImageIndex is done with it, whether or not an image was produced.
                            unmanagedIconProvider.HandleDetached(iconHandle);
                        }
                    }
                }
                
                IEventSourceInformations grandChildEventSources = GetChildEventSources(child, context.Name);
                if (null != grandChildEventSources)
                {
                    CreateChildNodesFromSourceInfoChildren(newNode, grandChildEventSources, context);
                }

                parentNode.Nodes.Add(newNode);
                // Event nodes are created after the node has joined its parent; CreateEventNodes
                // reads the source back from node.Tag.
                CreateEventNodes(newNode, context);
                newNode.ContextMenuStrip = contextMenuNodes;
            }
        }

        /// <summary>
        /// Adds one child per event the provider reports for the node's source in this context.
        /// Each event node's Tag is the connection the context configuration finds for that source
        /// and event name, so a null Tag marks an event without handler; every event node gets the
        /// event context menu and an icon from UpdateEventNodeIcon.
        /// </summary>
        private void CreateEventNodes(TreeNode node, IEventContext context)
        {
            IEventConnectionConfiguration configuration = context.Configuration;
            // Called only for the root and for child source nodes, whose Tag is always an event
            // source, so the cast holds.
            var eventSource = (IEventSourceInformation)node.Tag;
            IEventInfo[] events = eventInfoProvider.GetEvents(eventSource, context);
            if (null != events)
            {
                foreach (IEventInfo evt in events)
                {
                    var eventNode = new TreeNode(evt.Name);
                    eventNode.ContextMenuStrip = contextMenuEvents;

                    IEventConnection connection = configuration.Find(eventSource, evt.Name);
                    eventNode.Tag = connection;
                    node.Nodes.Add(eventNode);
                    UpdateEventNodeIcon(eventNode);
                }
            }
        }

        /// <summary>
        /// Creates one editor control per container inside the shared editor panel, gives it the
        /// configured site and service provider, wires its caret and command-state events, and
        /// loads the context's code. Every editor is created visible, and ShowSelectedEditor hides
        /// the others at the end.
        /// </summary>
        private void CreateEditorControls(EventsDialogConfiguration configuration)
        {
            foreach (ContextContainer contextContainer in contextContainers)
            {
                IEventContext context = contextContainer.EventContext;
                var newEditorControl = new AxEditorControl();
                ((System.ComponentModel.ISupportInitialize)(newEditorControl)).BeginInit();
                newEditorControl.Enabled = true;
                newEditorControl.Name = "editorControl_" + context.Name;
                newEditorControl.Visible = true;
                newEditorControl.Parent = toolStripContainerEditor.ContentPanel;
                newEditorControl.Dock = DockStyle.Fill;
                ((System.ComponentModel.ISupportInitialize)(newEditorControl)).EndInit();

                var internalAccess = newEditorControl.GetOcx() as IPiEditorControlInternal;
                internalAccess.SetSite(configuration.EditorSite);
                internalAccess.SetServiceProvider(configuration.ServiceProvider);
                newEditorControl.OnCaretPosChanged += editorControl_OnCaretPosChanged;
                newEditorControl.OnCommandStateChanged += editorControl_OnCommandStateChanged;
                // Stored before the text is loaded, so GetActiveEditor already returns this editor
                // for its tab.
                contextContainer.Editor = newEditorControl;

                newEditorControl.FullText = context.Code;
                newEditorControl.IsReadOnly = dialogConfiguration.ReadOnly;
                // Clearing the undo stack after loading means the first Undo cannot remove the
                // loaded code, and SetSavePoint marks this text as the unchanged state.
                internalAccess.ClearUndoStack();
                internalAccess.SetSavePoint();
            }

            ShowSelectedEditor();
        }

        /// <summary>
        /// Raised by any editor but always reads the active editor: undo and redo follow the
        /// command handler, cut, copy and delete follow whether the selection holds text, and paste
        /// follows whether the clipboard holds text, even when no editor is found.
        /// </summary>
        private void editorControl_OnCommandStateChanged(object sender, EventArgs e)
        {
            AxEditorControl currentEditor = GetActiveEditor();
            if(null != currentEditor)
            {
                var internalEditor = currentEditor.GetOcx() as IPiEditorControlInternal;
                if (null != internalEditor)
                {
                    var commandHandler = internalEditor as IPiEditorControlCommandHandler;
                    if (null != commandHandler)
                    {
                        toolStripButtonUndo.Enabled = commandHandler.CanUndo();
                        toolStripButtonRedo.Enabled = commandHandler.CanRedo();
                    }
                }

                var selection = currentEditor.Selection;
                if(null != selection)
                {
                    if (!String.IsNullOrEmpty(selection.Text))
                    {
                        toolStripButtonCut.Enabled = true;
                        toolStripButtonCopy.Enabled = true;
                        toolStripButtonDeleteSelection.Enabled = true;
                    }
                    else 
                    {
                        toolStripButtonCut.Enabled = false;
                        toolStripButtonCopy.Enabled = false;
                        toolStripButtonDeleteSelection.Enabled = false;
                    }
                }
            }
            toolStripButtonPaste.Enabled = Clipboard.ContainsText();
        }

        /// <summary>
        /// Same selection and clipboard update as the command-state handler, without undo and redo;
        /// it returns true in every case.
        /// </summary>
        private bool editorControl_OnCaretPosChanged(object sender, _IPiEditorControlEvents_OnCaretPosChangedEvent e)
        {
            AxEditorControl currentEditor = GetActiveEditor();
            if (null != currentEditor)
            {
                var selection = currentEditor.Selection;
                if (null != selection)
                {
                    if (!String.IsNullOrEmpty(selection.Text))
                    {
                        toolStripButtonCut.Enabled = true;
                        toolStripButtonCopy.Enabled = true;
                        toolStripButtonDeleteSelection.Enabled = true;
                    }
                    else
                    {
                        toolStripButtonCut.Enabled = false;
                        toolStripButtonCopy.Enabled = false;
                        toolStripButtonDeleteSelection.Enabled = false;
                    }
                }
            }
            toolStripButtonPaste.Enabled = Clipboard.ContainsText();

            return true;
        }
        #endregion / dynamic window control management /

        #region / source code synchronization management /
        /// <summary>
        /// Finds the handler for the function at or before the caret and selects it in the tree. The
        /// search first goes from the end of the caret's row back toward the start of the file, then
        /// from the caret's row toward the end.
        /// Definitions that match no connection are skipped. The editor selection is restored
        /// afterwards.
        /// </summary>
        private void SelectFunctionInTree()
        {
            AxEditorControl editor = GetActiveEditor();
            if (null != editor)
            {
                // The selection is saved because FindNextFunctionDefinition moves it onto each def
                // line it finds.
                int originalStartRow = editor.Selection.RowStart;
                int originalStartColumn = editor.Selection.ColumnStart;
                int originalEndRow = editor.Selection.RowEnd;
                int originalEndColumn = editor.Selection.ColumnEnd;

                bool functionNameFoundInTree = false;

                // Search backwards from the end of the caret's row to the beginning
                editor.Select(originalStartRow, 0, originalStartRow, 0);
                // Each def line whose name matches no connection leaves the caret on that line, so
                // the next search goes on past it; with def lines at rows 40, 25 and 10 above the
                // caret, the loop tries 40, then 25, then 10, and stops at the first name that is
                // some event's handler.
                while (false == functionNameFoundInTree)
                {
                    // Each loop stops when no further def line is found.
                    string functionNameInFocus = FindNextFunctionDefinition(false);
                    if(String.IsNullOrEmpty(functionNameInFocus))
                    {
                        break;
                    }
                    functionNameFoundInTree = SelectFunctionNameInTree(functionNameInFocus);
                }

                if (false == functionNameFoundInTree)
                {
                    // Go back to the start of the (original) caret's row and search to the end
                    editor.Select(originalStartRow, 1, originalStartRow, 1);
                    while (false == functionNameFoundInTree)
                    {
                        string functionNameInFocus = FindNextFunctionDefinition(true);
                        if (String.IsNullOrEmpty(functionNameInFocus))
                        {
                            break;
                        }
                        functionNameFoundInTree = SelectFunctionNameInTree(functionNameInFocus);
                    }
                }

                // Reported only when neither direction found a handler; the selection is restored
                // in both cases.
                if (false == functionNameFoundInTree)
                {
                    richTextBoxInfo.Text = Resources.EventNameNotFound;
                    richTextBoxInfo.ForeColor = Color.Red;
                }

                // Restore selection as it was before
                editor.Select(originalStartRow, originalStartColumn, originalEndRow, originalEndColumn);
            }
        }

        /// <summary>
        /// Searches the whole active tree for the event whose connection names this function,
        /// scrolls it into view, selects it and focuses the tree; it returns false when no
        /// connection uses the name.
        /// </summary>
        private bool SelectFunctionNameInTree(string functionName)
        {
            bool functionFoundInTree = false;
            TreeView treeView = GetActiveTreeView();
            TreeNode foundNode = FindNodeFromName(treeView.Nodes, functionName);
            if (null != foundNode)
            {
                foundNode.EnsureVisible();
                foundNode.TreeView.SelectedNode = foundNode;
                foundNode.TreeView.Focus();
                functionFoundInTree = true;
            }

            return functionFoundInTree;
        }

        /// <summary>
        /// Depth first and pre-order: a node's own connection is checked before its children, and
        /// the first match in tree order wins. The comparison is exact and case-sensitive, and
        /// source nodes fail the cast and only pass the search on to their children.
        /// </summary>
        private TreeNode FindNodeFromName(TreeNodeCollection currentNodes, string functionNameInFocus)
        {
            TreeNode foundNode = null;
            foreach (TreeNode node in currentNodes)
            {
                if (node.Tag != null)
                {
                    var eventConnection = node.Tag as IEventConnection;
                    if ((null != eventConnection) && functionNameInFocus.Equals(eventConnection.FunctionName))
                    {
                        foundNode = node;
                    }
                }

                if (null == foundNode)
                {
                    foundNode = FindNodeFromName(node.Nodes, functionNameInFocus);
                }

                if (null != foundNode)
                {
                    break;
                }
            }
            return foundNode;
        }

        /// <summary>
        /// Runs the editor's silent regular expression search for FunctionStartPattern from the
        /// current selection, backward when searchForward is false. A hit is accepted only if it
        /// lies strictly after the starting row and column for a forward search, or strictly before
        /// it for a backward one; a hit on the wrong side counts as no hit, and the empty string
        /// returned then ends the loops in SelectFunctionInTree.
        /// </summary>
        private string FindNextFunctionDefinition(bool searchForward)
        {
            string foundFunctionName = "";

            // Get reference to editor and editor's control internal interface
            AxEditorControl editor = GetActiveEditor();
            if (null != editor)
            {
                var editorControlInternal = (editor.GetOcx() as IPiEditorControlInternal);
                if (null != editorControlInternal)
                {
                    // Get starting position
                    int startRow = editor.Selection.RowStart;
                    int startColumn = editor.Selection.ColumnStart;

                    // Search silently for next/previous function definition positions
                    torneTec.PythonIDE.Automation.IPiSelection foundPosition = editorControlInternal.SilentFind(FunctionStartPattern, (int)(SearchMask.OnlyRegExp), !searchForward);

                    if (null != foundPosition)
                    {
                        int foundRowStart = foundPosition.RowStart;
                        int foundColumnStart = foundPosition.ColumnStart;

                        if (searchForward)
                        { 
                            if((foundRowStart > startRow)
                              || ((foundRowStart == startRow) && (foundColumnStart > startColumn)))
                            { 
                                foundFunctionName = GetFunctionNameFromDefLine(editor.GetLineText(foundRowStart));
                                // The caret moves onto the found row so the next call starts from
                                // this definition.
                                editor.Select(foundRowStart, 0, foundRowStart, 0);
                            }
                        }
                        else
                        {
                            if((foundRowStart < startRow)
                              || ((foundRowStart == startRow) && (foundColumnStart < startColumn)))
                            { 
                                foundFunctionName = GetFunctionNameFromDefLine(editor.GetLineText(foundRowStart));
                                editor.Select(foundRowStart, 1, foundRowStart, 1);
                            }
                        }
                    }
                }
            }

            return foundFunctionName;
        }

        /// <summary>
        /// Expects a line that starts with def, as the search pattern ensures: it drops the first
        /// three characters, cuts at the first opening parenthesis and trims, so "def
        /// On_Click(self, e):" gives "On_Click". A line without a parenthesis keeps everything
        /// after def.
        /// </summary>
        private static string GetFunctionNameFromDefLine(string line)
        {
            // Drop 'def' keyword
            line = line.Substring(3);

            // Drop arguments of function definition line
            int argumentListStartIndex = line.IndexOf('(');
            if(0 <= argumentListStartIndex)
            {
                line = line.Substring(0, argumentListStartIndex);
            }
            return line.Trim();
        }

        /// <summary>
        /// Appends the method and function entries of the active editor's function browser to the
        /// caller's list and skips every other entry type. It returns true only when the browser
        /// information was obtained; a COM failure is shown in an error box and yields false.
        /// </summary>
        private bool RetrieveFunctionInfoObjects(ref List<IPiFunctionBrowserInformation> functionObjects)
        {
            bool retrievedSuccessfully = false;
            AxEditorControl editor = GetActiveEditor();
            if (null != editor)
            {
                var editorControlInternal = (editor.GetOcx() as IPiEditorControlInternal);
                if (null != editorControlInternal)
                {
                    try
                    {
                        IPiFunctionBrowserInformations functionBrowserInformations = editorControlInternal.GetFunctionBrowserInformation();
                        if (null != functionBrowserInformations)
                        {
                            int infoCount = functionBrowserInformations.Count;
                            for (int idx = 0; idx < infoCount; idx++)
                            {
                                IPiFunctionBrowserInformation functionInfo = functionBrowserInformations.Item(idx);
                                FunctionBrowserInformationType type = functionInfo.Type;
                                if ((FunctionBrowserInformationType.PiFunctionBrowserInformationTypeMethod == type) 
                                  ||(FunctionBrowserInformationType.PiFunctionBrowserInformationTypeFunction == type))
                                {
                                    functionObjects.Add(functionInfo);
                                }
                            }
                            retrievedSuccessfully = true;
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException comException)
                    {
                        MessageBox.Show(this, comException.Message, Resources.EventsDialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            return retrievedSuccessfully;
        }

        /// <summary>
        /// Walks the tree recursively and matches event nodes against the names of the functions
        /// found in the code, removing each name once a node claims it. A connected event whose
        /// function is missing is marked not found, and a not-found event whose function has
        /// reappeared is cleared. An event without connection gets a trial connection that stays
        /// only if its function name is in the list. With code defining On_A and On_B, node A
        /// connected to On_A keeps its state, node C whose new connection names On_B keeps it, and
        /// other connected nodes are marked not found.
        /// </summary>
        private void UpdateEventConnections(TreeNodeCollection currentNodes, ref List<string> functionNames)
        {
            foreach (TreeNode node in currentNodes)
            {
                if (null != node.Tag)
                {
                    int index = -1;
                    var eventConnection = node.Tag as IEventConnection;
                    if (null != eventConnection)
                    {
                        // FindIndex returns the first equal name, so a name defined twice in the
                        // code can be claimed by two nodes, one per entry.
                        index = functionNames.FindIndex(input => (input == eventConnection.FunctionName));
                        if (-1 != index)
                        {
                            functionNames.RemoveAt(index);
                            if (eventConnection.FunctionNotFound)
                            {
                                eventConnection.FunctionNotFound = false;
                                UpdateEventNodeIcon(node);
                            }
                        }
                        else
                        {
                            eventConnection.FunctionNotFound = true;
                            UpdateEventNodeIcon(node);
                        }
                    }
                }
                else if(null != node.Parent)
                {
                    var parentSource = node.Parent.Tag as IEventSourceInformation;
                    if (null != parentSource)
                    {
                        IEventContext context = GetActiveContext();
                        try
                        {
                            // Adding the connection is how the function name a new handler would
                            // use is learned; when Add throws, the failure goes to the info box
                            // and the message handler and the walk goes on with the rest of the
                            // tree.
                            IEventConnection createdConnection = context.Configuration.Add(parentSource, node.Text);
                            int index = functionNames.FindIndex(input => (input == createdConnection.FunctionName));
                            if (-1 != index)
                            {
                                node.Tag = createdConnection;
                                UpdateEventNodeIcon(node);
                                functionNames.RemoveAt(index);
                            }
                            else
                            {
                                // Dismiss added connection
                                createdConnection.Delete();
                            }
                        }
                        catch (Exception exception)
                        {
                            richTextBoxInfo.Text = Resources.CannotConnectEventSource;
                            richTextBoxInfo.ForeColor = Color.Red;
                            messageHandler.SubmitAndForgetMessage(new CannotConnectEvent(exception.Message), null);
                        }
                    }
                }

                // Recurses into every node's children, including event nodes, which have none.
                UpdateEventConnections(node.Nodes, ref functionNames);
            }
        }

        /// <summary>
        /// Asks the code services for the first and last line of the function; -1 as the first line
        /// means it is absent. A COM exception is treated as a syntax problem: a warning is shown
        /// and false is returned with both lines at -1.
        /// </summary>
        private bool TryGetFunctionLocation(string sourceCode, string functionName, out int firstLine, out int lastLine)
        {
            bool functionFound = false;
            firstLine = -1;
            lastLine = -1;
            try
            {
                codeServices.GetFunctionLocation(sourceCode, functionName, out firstLine, out lastLine);
                functionFound = (-1 != firstLine);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                MessageBox.Show(this, Resources.FunctionNotFoundBecauseOfSyntaxError, Resources.EventsDialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return functionFound;
        }

        /// <summary>
        /// Removes the function by calling DefineFunction with null as its third argument;
        /// modifiedCode starts as the input text, so a failure leaves the caller holding the
        /// unchanged code.
        /// </summary>
        private bool TryDeleteFunction(string sourceCode, string functionName, out string modifiedCode)
        {
            bool successfullyDeleted = false;
            modifiedCode = sourceCode;
            try
            {
                codeServices.DefineFunction(sourceCode, functionName, null, out modifiedCode);
                successfullyDeleted = true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                MessageBox.Show(this, Resources.FunctionNotFoundBecauseOfSyntaxError, Resources.EventsDialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return successfullyDeleted;
        }

        /// <summary>
        /// Puts the caret at the start of the function's first line and focuses the editor; it
        /// returns false when the function is absent or its location could not be determined, and
        /// lastLine is not used.
        /// </summary>
        private bool GoToFunctionInsertionPoint(AxEditorControl currentEditor, string functionName)
        {
            bool functionFoundAndFocused = false;
            if (null != currentEditor)
            {
                string sourceText = currentEditor.FullText;
                int firstLine;
                int lastLine;
                if (TryGetFunctionLocation(sourceText, functionName, out firstLine, out lastLine))
                {
                    currentEditor.Select(firstLine, 1, firstLine, 1);
                    functionFoundAndFocused = true;
                    currentEditor.Focus();
                }
            }
            return functionFoundAndFocused;
        }

        /// <summary>
        /// Brings the active tab's tree in line with the functions currently defined in its editor;
        /// other tabs are not touched, and nothing changes when the function list cannot be read.
        /// </summary>
        private void SynchronizeEventHandlerWithCode()
        {
            var functionInfos = new List<IPiFunctionBrowserInformation>();
            if (RetrieveFunctionInfoObjects(ref functionInfos))
            {
                var functionNames = new List<string>();
                foreach (IPiFunctionBrowserInformation functionInfo in functionInfos)
                {
                    functionNames.Add(functionInfo.Name);
                }

                TreeView treeView = GetActiveTreeView();
                UpdateEventConnections(treeView.Nodes, ref functionNames);
                UpdateButtons(treeView.SelectedNode);
            }
        }
        #endregion / source code synchronization management /

        #region / connection management/
        /// <summary>
        /// Flips Enabled on the selected event's connection; ClearError runs first, so an error
        /// stored on the connection no longer decides the icon or the info text. Source nodes,
        /// events without connection and read-only mode are ignored.
        /// </summary>
        private void EnableEventHandler()
        {
            TreeView treeView = GetActiveTreeView();
            if ((null != treeView) && (!dialogConfiguration.ReadOnly))
            {
                TreeNode selectedNode = treeView.SelectedNode;
                if (null != selectedNode)
                {
                    var eventConnection = selectedNode.Tag as IEventConnection;
                    if (null != eventConnection)
                    {
                        eventConnection.ClearError();
                        eventConnection.Enabled = !eventConnection.Enabled;
                        UpdateEventNodeIcon(selectedNode);
                        UpdateButtons(selectedNode);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the selected event's connection and, when its function exists in the active
        /// editor, the function text as well. With askForRemoval the user is asked first, and
        /// answering No keeps both the code and the connection; without it, as in bulk deletion,
        /// both go without asking. If the function is not in the code, only the connection is
        /// removed.
        /// </summary>
        private void DeleteEventHandler(TreeNode selectedNode, IEventContext currentContext, bool askForRemoval)
        {
            if ((null != selectedNode) && (!dialogConfiguration.ReadOnly))
            {
                var eventConnection = selectedNode.Tag as IEventConnection;
                if (null != eventConnection)
                {
                    bool deleteSource = true;
                    AxEditorControl currentEditor = GetActiveEditor();
                    if (null != currentEditor)
                    {
                        string functionName = eventConnection.FunctionName;
                        string sourceCode = currentEditor.FullText;
                        int firstLine;
                        int lastLine;
                        if (TryGetFunctionLocation(sourceCode, functionName, out firstLine, out lastLine))
                        {
                            if (askForRemoval)
                            {
                                DialogResult result = MessageBox.Show(this, Resources.RemoveEventHandlerQuery, Resources.EventsDialogTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                                if (DialogResult.Yes != result)
                                {
                                    deleteSource = false;
                                }
                            }

                            if (deleteSource)
                            {
                                string changedCode = null;
                                if (TryDeleteFunction(sourceCode, functionName, out changedCode))
                                {
                                    currentEditor.FullText = changedCode;
                                }
                                // The caret goes to the line where the function started, whether
                                // or not rewriting the code succeeded.
                                currentEditor.Select(firstLine, 1, firstLine, 1);
                            }
                        }
                    }

                    // Remove event handler and update tree view
                    if (deleteSource)
                    {
                        eventConnection.Delete();
                        // Clearing Tag turns the node back into an event without handler:
                        // UpdateButtons enables Generate and the icon becomes the plain event
                        // image.
                        selectedNode.Tag = null;
                        UpdateButtons(selectedNode);
                        UpdateEventNodeIcon(selectedNode);
                    }
                }
            }
        }

        /// <summary>
        /// Overload for interactive deletion: it asks before removing code and turns a COM failure
        /// into the syntax-error warning.
        /// </summary>
        private void DeleteEventHandler(TreeNode selectedNode, IEventContext currentContext)
        {
            try 
            {
                DeleteEventHandler(selectedNode, currentContext, true);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                MessageBox.Show(this, Resources.FunctionNotFoundBecauseOfSyntaxError, Resources.EventsDialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Acts on the active tab's selected node; used by the tool strip button, the context menu
        /// and Ctrl+N.
        /// </summary>
        private void GenerateEventHandler()
        {
            TreeView treeView = GetActiveTreeView();
            IEventContext context = GetActiveContext();
            if ((null != treeView) && (null != context))
            {
                TreeNode selectedNode = treeView.SelectedNode;
                GenerateEventHandler(selectedNode, context);
            }
        }

        /// <summary>
        /// Ensures the selected event has a connection, creating one in the context configuration
        /// if needed, then appends the connection's default handler code when its function is
        /// missing and moves the caret to that function. A null node, source nodes and read-only
        /// mode are ignored. If creating the connection fails, the node's Tag stays null, so the
        /// function name is null and no code is written.
        /// </summary>
        private void GenerateEventHandler(TreeNode selectedNode, IEventContext context)
        {
            if ((null != selectedNode) 
              && !(selectedNode.Tag is IEventSourceInformation) 
              && !dialogConfiguration.ReadOnly)
            {
                AxEditorControl currentEditor = GetActiveEditor();
                if (null != currentEditor)
                {
                    var eventConnection = selectedNode.Tag as IEventConnection;
                    if (null == eventConnection)
                    {
                        // An event node without a Tag always sits under a source node, whose Tag
                        // holds its event source.
                        var parentSource = (IEventSourceInformation) selectedNode.Parent.Tag;
                        try
                        {
                            eventConnection = context.Configuration.Add(parentSource, selectedNode.Text);
                            selectedNode.Tag = eventConnection;
                            UpdateEventNodeIcon(selectedNode);
                        }
                        catch (Exception exception)
                        {
                            richTextBoxInfo.Text = Resources.CannotConnectEventSource;
                            richTextBoxInfo.ForeColor = Color.Red;
                            messageHandler.SubmitAndForgetMessage(new CannotConnectEvent(exception.Message), null);
                        }
                    }
                    else if (eventConnection.FunctionNotFound)
                    {
                        // An old not-found mark is cleared first; the code below writes the
                        // function again if it really is missing.
                        eventConnection.FunctionNotFound = false;
                        UpdateEventNodeIcon(selectedNode);
                    }

                    string functionName = GetEventHandlerFunctionName(selectedNode);
                    if (!String.IsNullOrEmpty(functionName))
                    {
                        int firstLine;
                        int lastLine;
                        string sourceText = currentEditor.FullText;
                        if (!TryGetFunctionLocation(sourceText, functionName, out firstLine, out lastLine))
                        {
                            // The default code is treated as having Windows line ends and is
                            // converted to the marker the existing text uses, so in a text with
                            // other line ends the inserted handler matches the rest.
                            string endOfLineMarker = StringUtils.GetEndOfLineMarker(sourceText);
                            string defaultHandlerCode = eventConnection.DefaultHandlerCode;
                            if (endOfLineMarker != StringUtils.WindowsEolMarker)
                            {
                                defaultHandlerCode = defaultHandlerCode.Replace(StringUtils.WindowsEolMarker, endOfLineMarker);
                            }

                            // Scans upward for the last line that is not white space; in a 12-line
                            // text whose last 3 lines are blank, lastLine ends at 9, and an empty
                            // or all-blank text ends at 0.
                            lastLine = currentEditor.LineCount;
                            for(; 0 < lastLine; lastLine--)
                            {
                                string line = currentEditor.GetLineText(lastLine);
                                if(!StringUtils.IsWhiteSpace(line))
                                {
                                    break;
                                }
                            }

                            // With existing code, two line ends go in front of the handler so one
                            // blank line separates it from the last code line; with no code at all
                            // the handler becomes the whole text.
                            if(0 < lastLine)
                            {
                                defaultHandlerCode = endOfLineMarker + endOfLineMarker + defaultHandlerCode;
                                IPiSelection selection = currentEditor.Select(lastLine, 0, 0, 0);
                                selection.Text = defaultHandlerCode;
                            }
                            else
                            {
                                currentEditor.FullText = defaultHandlerCode;
                            }
                        }
                        // Runs even when the function already existed, so Generate on a connected
                        // event only moves the caret to its handler.
                        GoToFunctionInsertionPoint(currentEditor, functionName);
                    }
                    currentEditor.Focus();
                }

                UpdateButtons(selectedNode);
            }
        }
        #endregion / connection management /

        #region / syntax and status helpers /
        /// <summary>
        /// Checks each editor in tab order and stops at the first error: that tab is selected, the
        /// message with row and column is shown in red, and the character at the error position is
        /// selected. The result starts as false and takes the value of each check made, so it is
        /// true only when at least one editor was checked and none reported an error.
        /// </summary>
        private bool CheckSyntaxInAllContexts()
        {
            bool syntaxCheckResult = false;
            foreach(ContextContainer contextContainer in contextContainers)
            {
                AxEditorControl editor = contextContainer.Editor;
                var internalEditor = editor.GetOcx() as IPiEditorControlInternal;
                if (null != internalEditor)
                {
                    string message;
                    int row;
                    int column;
                    syntaxCheckResult = internalEditor.SilentCheckSyntax(out message, out row, out column);
                    if (!syntaxCheckResult)
                    {
                        tabControlEvents.SelectTab(contextContainer.EventContext.Name);
                        richTextBoxInfo.Text = String.Format(Resources.SyntaxErrorInfo, message, row, column);
                        richTextBoxInfo.ForeColor = Color.Red;
                        editor.Select(row, column, row, column + 1);
                        break;
                    }
                }
            }
            return syntaxCheckResult;
        }

        /// <summary>
        /// Chooses the image by priority: no connection gives the plain event image; otherwise a
        /// missing function beats an error, an error beats a user disable, and only an enabled,
        /// error-free connection with its function present shows the handler image.
        /// </summary>
        private void UpdateEventNodeIcon(TreeNode treeNode)
        {
            ImageIndex imageIndex = ImageIndex.Event;
            var eventConnection = treeNode.Tag as IEventConnection;
            if (null != eventConnection)
            {
                if (eventConnection.FunctionNotFound)
                {
                    imageIndex = ImageIndex.Event_handler_not_found;
                }
                else if (eventConnection.HasError)
                {
                    imageIndex = ImageIndex.Event_disabled_by_application;
                }
                else if (!eventConnection.Enabled)
                {
                    imageIndex = ImageIndex.Event_disabled_by_user;
                }
                else
                {
                    imageIndex = ImageIndex.Event_with_handler;
                }
            }
            treeNode.ImageIndex = (int)imageIndex;
            treeNode.SelectedImageIndex = (int)imageIndex;
        }

        /// <summary>
        /// Sets the tree tool strip buttons and the info box from the node's Tag. Null, meaning an
        /// event without handler or no node at all, allows only Generate; a source node disables
        /// all four buttons and clears the info text; a connected event allows Generate only while
        /// its function is missing, and Enable and Locate only while it is present. The Enable
        /// caption follows the connection's state, and a stored error replaces the event help text.
        /// </summary>
        private void UpdateButtons(TreeNode treeNode)
        {
            // Black is reset first so a red message from an earlier action does not colour the
            // next text.
            richTextBoxInfo.ForeColor = Color.Black;
            object tagObject = null;
            if (null != treeNode)
            {
                tagObject = treeNode.Tag;
            }

            if (null == tagObject)
            {
                toolStripButtonGenerate.Enabled = true;
                toolStripButtonEnable.Enabled = false;
                toolStripButtonEnable.Text = Resources.DisableEventHandlerCaption;
                toolStripButtonEnable.ToolTipText = Resources.DisableEventHandlerToolTip;
                toolStripButtonDelete.Enabled = false;
                toolStripButtonLocateInCode.Enabled = false;
                ShowInfoText(treeNode);
            }
            else if (tagObject is IEventSourceInformation)
            {
                toolStripButtonGenerate.Enabled = false;
                toolStripButtonEnable.Enabled = false;
                toolStripButtonDelete.Enabled = false;
                toolStripButtonLocateInCode.Enabled = false;
                richTextBoxInfo.Text = string.Empty;
            }
            else if (tagObject is IEventConnection)
            {
                var eventConnection = treeNode.Tag as IEventConnection;
                if(eventConnection.FunctionNotFound)
                {
                    toolStripButtonGenerate.Enabled = true;
                    toolStripButtonEnable.Enabled = false;
                    toolStripButtonDelete.Enabled = true;
                    toolStripButtonLocateInCode.Enabled = false;
                }
                else
                {
                    toolStripButtonGenerate.Enabled = false;
                    toolStripButtonEnable.Enabled = true;
                    toolStripButtonDelete.Enabled = true;
                    toolStripButtonLocateInCode.Enabled = true;
                }
                    
                if (eventConnection.Enabled)
                {
                    toolStripButtonEnable.Text = Resources.DisableEventHandlerCaption;
                    toolStripButtonEnable.ToolTipText = Resources.DisableEventHandlerToolTip;
                }
                else
                {
                    toolStripButtonEnable.Text = Resources.EnableEventHandlerCaption;
                    toolStripButtonEnable.ToolTipText = Resources.EnableEventHandlerToolTip;
                }

                if (eventConnection.HasError)
                {
                    richTextBoxInfo.Text = eventConnection.LastError;
                    richTextBoxInfo.ForeColor = Color.Red;
                }
                else
                {
                    ShowInfoText(treeNode);
                }
            }
        }

        /// <summary>
        /// Shows the help text of the event a node stands for, found by its parent's source and its
        /// own text; a node without a parent, or an event the provider does not know, leaves the
        /// previous text in place.
        /// </summary>
        private void ShowInfoText(TreeNode treeNode)
        {
            if (null != treeNode)
            {
                var eventSrcNode = treeNode.Parent;
                if (null != eventSrcNode)
                {
                    IEventInfo evt = eventInfoProvider.GetEvent((IEventSourceInformation) treeNode.Parent.Tag, treeNode.Text);
                    if (null != evt)
                    {
                        richTextBoxInfo.Text = evt.HelpText;
                    }
                }
            }
        }

        private void contextMenuEvents_Opening(object sender, CancelEventArgs e)
        {
            e.Cancel = true;            // Let this handler cancel the event to show the context menu

            // Reads the current selection, which the right-click MouseDown handler has already
            // moved to the clicked node; the menu then opens only for event nodes, with items
            // enabled by the same rules as UpdateButtons.
            TreeView treeView = GetActiveTreeView();
            TreeNode selectedNode = treeView.SelectedNode;
            if ((null != selectedNode) && !(selectedNode.Tag is IEventSourceInformation)) 
            {
                var eventConnection = selectedNode.Tag as IEventConnection;
                if (null != eventConnection)
                {
                    menuItemGenerate.Enabled = eventConnection.FunctionNotFound;
                    menuItemDeleteHandler.Enabled = true;
                    menuItemEnableHandler.Enabled = !eventConnection.FunctionNotFound;
                    menuItemEnableHandler.Text = eventConnection.Enabled ? Resources.DisableEventHandlerCaption : Resources.EnableEventHandlerCaption;
                    menuItemLocateInCode.Enabled = !eventConnection.FunctionNotFound;
                }
                else
                {
                    menuItemGenerate.Enabled = true;
                    menuItemDeleteHandler.Enabled = false;
                    menuItemEnableHandler.Enabled = false;
                    menuItemLocateInCode.Enabled = false;
                    menuItemEnableHandler.Text = Resources.DisableEventHandlerCaption;
                }

                e.Cancel = false;       // Allow opening context menu since connection
            }
        }
        #endregion / syntax and status helpers /

        #region / trivial getters /
        /// <summary>
        /// Each of these three getters expects SelectedIndex to be a valid index into
        /// contextContainers, which holds while a tab is selected because tabs and containers were
        /// created in the same order.
        /// </summary>
        private IEventContext GetActiveContext()
        {
            int selectedIndex = tabControlEvents.SelectedIndex;
            return contextContainers[selectedIndex].EventContext;
        }

        private TreeView GetActiveTreeView()
        {
            int selectedIndex = tabControlEvents.SelectedIndex;
            return contextContainers[selectedIndex].TreeView;
        }

        private AxEditorControl GetActiveEditor()
        {
            int selectedIndex = tabControlEvents.SelectedIndex;
            return contextContainers[selectedIndex].Editor;
        }

        /// <summary>
        /// Null when the node is missing or has no connection; GenerateEventHandler then writes no
        /// code.
        /// </summary>
        private string GetEventHandlerFunctionName(TreeNode selectedNode)
        {
            string functionName = null;
            if (null != selectedNode)
            {
                var eventConnection = selectedNode.Tag as IEventConnection;
                if (null != eventConnection)
                {
                    functionName = eventConnection.FunctionName;
                }
            }
            return functionName;
        }
        #endregion / trivial getters /

        #region / settings /
        /// <summary>
        /// Records the active context and the selection for the next opening: for a source node its
        /// unique key, for an event node the parent's key and the event's text. The constructor
        /// later hands these to ShowSelectedEventSource; afterwards size, location and splitter
        /// distances are written when a settings writer exists.
        /// </summary>
        private void StoreSettings()
        {
            dialogConfiguration.DialogState.LastSelectedContextName = GetActiveContext().Name;
            // Cleared first so an old selection from an earlier session is not kept when nothing
            // is selected now.
            dialogConfiguration.DialogState.LastSelectedUniqueKey = null;
            dialogConfiguration.DialogState.LastSelectedEventName = string.Empty;
            TreeView treeView = GetActiveTreeView();
            TreeNode selectedNode = treeView.SelectedNode;
            if (null != selectedNode)
            {
                var selectedSrcObj = selectedNode.Tag as IEventSourceInformation;
                if (null != selectedSrcObj)
                {
                    dialogConfiguration.DialogState.LastSelectedUniqueKey = selectedSrcObj.UniqueKey;
                }
                else
                {
                    TreeNode parentNode = selectedNode.Parent;
                    if (null != parentNode)
                    {
                        var parentSrcObj = parentNode.Tag as IEventSourceInformation;
                        if (null != parentSrcObj)
                        {
                            dialogConfiguration.DialogState.LastSelectedUniqueKey = parentSrcObj.UniqueKey;
                        }
                    }
                    dialogConfiguration.DialogState.LastSelectedEventName = selectedNode.Text;
                }
            }

            IWriteSettings settings = dialogConfiguration.WriteSettings;
            if (null != settings)
            {
                settings.WriteInt32(SettingsKeyName, SizeWidthValueName, Width);
                settings.WriteInt32(SettingsKeyName, SizeHeightValueName, Height);
                settings.WriteInt32(SettingsKeyName, LocationXValueName, Location.X);
                settings.WriteInt32(SettingsKeyName, LocationYValueName, Location.Y);
                settings.WriteInt32(SettingsKeyName, VerticalSplitterDistanceValueName, splitContainerVertical.SplitterDistance);
                settings.WriteInt32(SettingsKeyName, HorizontalSplitterDistanceValueName, splitContainerHorizontal.SplitterDistance);
            }
        }
        #endregion / settings /

        #region / image list managment /
        /// <summary>
        /// Returns the cached index for a handle or adds an image for it: first as a bitmap made
        /// from the handle, and if that throws an ExternalException, as an icon made from it. The
        /// index is taken as Images.Count just before the Add, which is the slot the new image
        /// gets, and then cached, so each handle adds at most one image; -1 means no image was
        /// produced.
        /// </summary>
        private int GetImageIndex(IntPtr unmanagedIconHandle)
        {
            int imageIndex;
            // GDI+ is able to create a Bitmap object from an unmanaged icon handle :-)
            if (!unmanagedIconHandles.TryGetValue(unmanagedIconHandle, out imageIndex))
            {
                imageIndex = -1;
                try
                {
                    using (Bitmap bitmap = Bitmap.FromHbitmap(unmanagedIconHandle))
                    {
                        if(null != bitmap)
                        {
                            // The bitmap is copied into the list because the one made from the
                            // handle is disposed when the using block ends.
                            imageIndex = treeViewImageList.Images.Count;
                            unmanagedIconHandles.Add(unmanagedIconHandle, imageIndex);
                            treeViewImageList.Images.Add(new Bitmap(bitmap));
                        }
                    }
                }
                catch(System.Runtime.InteropServices.ExternalException)
                {
                }

                if (-1 == imageIndex)
                {
                    using (Icon icon = Icon.FromHandle(unmanagedIconHandle))
                    {
                        if (null != icon)
                        {
                            imageIndex = treeViewImageList.Images.Count;
                            unmanagedIconHandles.Add(unmanagedIconHandle, imageIndex);
                            treeViewImageList.Images.Add(icon);
                        }
                    }
                }
            }
            return imageIndex;
        }
        /// <summary>
        /// Same cache for managed icons, keyed by the Icon object; a new icon gets Images.Count as
        /// its index, so with nine images already in the list it becomes image 9.
        /// </summary>
        private int GetImageIndex(Icon icon)
        {
            int imageIndex;
            if (!icons.TryGetValue(icon, out imageIndex))
            {
                imageIndex = treeViewImageList.Images.Count;
                icons.Add(icon, imageIndex);
                treeViewImageList.Images.Add(icon);
            }
            return imageIndex;
        }
        #endregion / image list managment /

        #region / keyboard handling /
        /// <summary>
        /// Handles Ctrl shortcuts at form level for key-down and system key-down messages: Ctrl+E
        /// toggles the handler, Ctrl+K checks syntax, Ctrl+N generates, Ctrl+Q locates in code,
        /// Ctrl+S synchronizes with the code and Ctrl+T locates the function in the tree. A handled
        /// key is not passed on; every other key goes to the base class.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            bool handled = false;
            const int WM_KEYDOWN = 0x100;
            const int WM_SYSKEYDOWN = 0x104;
            if ((msg.Msg == WM_KEYDOWN) || (msg.Msg == WM_SYSKEYDOWN))
            {
                switch(keyData)
                {
                    case Keys.Control | Keys.E:
                        EnableEventHandler();
                        handled = true;
                        break;
                    case Keys.Control | Keys.K:
                        // Shows the same success message as the Check Syntax button; a failure has
                        // already shown its own message.
                        bool syntaxCheckResult = CheckSyntaxInAllContexts();
                        if (syntaxCheckResult)
                        {
                            richTextBoxInfo.Text = Resources.SyntaxCheckOkInfo;
                            richTextBoxInfo.ForeColor = Color.Green;
                        }
                        handled = true;
                        break;
                    case Keys.Control | Keys.N:
                        GenerateEventHandler();
                        handled = true;
                        break;
                    case Keys.Control | Keys.Q:
                        LocateEventHandlerInCode();
                        handled = true;
                        break;
                    case Keys.Control | Keys.S:
                        SynchronizeEventHandlerWithCode();
                        handled = true;
                        break;
                    case Keys.Control | Keys.T:
                        SelectFunctionInTree();
                        handled = true;
                        break;
                }
            }

            if(!handled)
            {
                handled = base.ProcessCmdKey(ref msg, keyData);
            }
            return handled;
        }
        #endregion / keyboard handling /

        #region*   #CASED_EVENT_FUNCTIONALITY*


        #region / Disable all assiciated handlers /

        /// <summary>
        /// Disables every connected event below the selected node at any depth, then refreshes the
        /// buttons for the selected node and clears the info text.
        /// </summary>
        private void disableAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            TreeView treeView = GetActiveTreeView();

            if (treeView != null)
            {
                TreeNode selectedNode = treeView.SelectedNode;
                DisableAllSubNodes(selectedNode);

                UpdateButtons(selectedNode);
                richTextBoxInfo.Text = string.Empty;
            }
        }

        /// <summary>
        /// Disable all assiciated handlers below the given node.
        /// </summary>
        /// <param name="selectedNode">Selected node.</param>
        private void DisableAllSubNodes(TreeNode selectedNode)
        {
            if (selectedNode != null)
            {
                foreach (TreeNode targetNode in selectedNode.Nodes)
                {
                    // Target node is an event node and can be disabled
                    var eventConnection = targetNode.Tag as IEventConnection;
                    if (null != eventConnection)
                    {
                        // ClearError runs as in EnableEventHandler, but Enabled is set to false
                        // rather than toggled, so running this twice still leaves every handler
                        // disabled.
                        eventConnection.ClearError();
                        eventConnection.Enabled = false;
                        UpdateEventNodeIcon(targetNode);
                    }
                    else
                    {
                        // Target node is a sub node, so step into node
                        var targetNodeSource = targetNode.Tag as IEventSourceInformation;
                        if (null != targetNodeSource)
                        {
                            DisableAllSubNodes(targetNode);
                        }
                    }

                }
            }
        }

        #endregion / Disable all assiciated handlers /


        #region / Delete all assiciated handlers /

        /// <summary>
        /// Asks once for the whole subtree, then deletes every connection below the selected source
        /// node, together with its function code, without asking again; when the selection is not a
        /// source node, only the info text is cleared.
        /// </summary>
        private void deleteAllEventHandlersBelowThisNodeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            TreeView treeView = GetActiveTreeView();
            IEventContext context = GetActiveContext();

            if ((treeView != null) && (context != null))
            {
                TreeNode selectedNode = treeView.SelectedNode;
                var selectedSrcObj = selectedNode.Tag as IEventSourceInformation;

                if (null != selectedSrcObj)
                {
                    DialogResult result = MessageBox.Show(this, Resources.RemoveAllEventHandlersQuery, Resources.EventsDialogTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (DialogResult.Yes == result)
                    {
                        DeleteAllUnderlyingEventHandlers(selectedNode, context);
                    }
                }

                richTextBoxInfo.Text = string.Empty;
            }

            treeView.Focus();
        }

        /// <summary>
        /// Delete all assiciated event handlers.
        /// </summary>
        /// <param name="selectedNode">Selected node.</param>
        /// <param name="currentContext">Current context object.</param>
        private void DeleteAllUnderlyingEventHandlers(TreeNode selectedNode, IEventContext currentContext)
        {
            // A COM failure ends the whole walk, so handlers not yet visited stay in place, and
            // the syntax warning is shown once.
            try
            {
                foreach(TreeNode targetNode in selectedNode.Nodes)
                {
                    // Target node is an event node and can be deleted
                    var eventConnection = targetNode.Tag as IEventConnection;
                    if (null != eventConnection)
                    {
                        eventConnection.ClearError();
                        // askForRemoval is false because the caller has already asked once for the
                        // whole subtree.
                        this.DeleteEventHandler(targetNode, currentContext, false);
                    }
                    else
                    {
                        // Target node is a sub node, so step into node
                        var targetNodeSource = targetNode.Tag as IEventSourceInformation;
                        if (null != targetNodeSource)
                        {
                            this.DeleteAllUnderlyingEventHandlers(targetNode, currentContext);
                        }
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                MessageBox.Show(this, Resources.FunctionNotFoundBecauseOfSyntaxError, Resources.EventsDialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        #endregion / Delete all assiciated handlers /

        /// <summary>
        /// Raised when the user presses F1 and shows the same help topic as the Help button.
        /// </summary>
        private void EventsDialogForm_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            // Show help...
            DisplayHelp();
        }


        #endregion / CASED_EVENT_FUNCTIONALITY /
    }
}
