/*
 * Defines the COM interface of an events dialog. Callers hand it the event manager, editor site,
 * services and settings access through setters, may preset read-only mode, dialog state and the
 * selected source, and then show it for an owner window.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using torneTec.CmnDSEditorControlInternalLib3;
using torneTec.Common.Configuration;
using torneTec.Common.HelpAccess;
using torneTec.Common.Keyboard;
using torneTec.Common.ServiceProviderInterfaces;

namespace torneTec.Common.Automation.Events.Dialog
{
    /// <summary>
    /// As an IUnknown-based interface it is bound by vtable slot, so the member order here fixes
    /// the slot layout that COM callers rely on.
    /// </summary>
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEventsDialog
    {
        void SetEventManager(IAutomationEventManager eventManager);
        void SetEditorSite(IPiEditorControlSite editorSite);
        void SetServiceProvider(ISpServiceProvider serviceProvider);
        void SetHelpManager(IHelpManager helpManager);
        void SetKeyboardManager(IKeyboardManager keyboardManager);
        void SetSettingsReader(IReadSettings readSettings);
        void SetSettingsWriter(IWriteSettings writeSettings);
        void SetHelpID(int helpID);
        void SetSelectedEventSource(IEventSourceInformation eventSource);
        bool ReadOnly { get; set; }
        IEventsDialogState DialogState { get; set; }
        bool ShowDialog(IWin32Window owner);
    }
} // namespace torneTec.Common.Automation.Events.Dialog
