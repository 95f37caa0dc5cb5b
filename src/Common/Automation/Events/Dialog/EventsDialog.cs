/*
 * Runs the events editing dialog for an EventManager. The setters fill one
 * EventsDialogConfiguration, and SetEventManager adds editable copies of the manager's event
 * contexts to it. ShowDialog passes that configuration, along with the manager's info provider,
 * code services and message handler, to an EventsDialogForm. The copies are written back to the
 * manager only when the form closes with OK. SetEventManager must therefore be called before
 * ShowDialog, and failures are reported through the manager's message handler and then rethrown.
 */
using torneTec.AutomationEventServices.Messages;
using torneTec.Common.Automation.Events.Com;
using torneTec.Common.Automation.Events.Manager;
using torneTec.Common.Automation.Events.Properties;

using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace torneTec.Common.Automation.Events.Dialog
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IEventsDialog))]
    public class EventsDialog : IEventsDialog
    {
        private EventsDialogConfiguration configuration = new EventsDialogConfiguration();
        private EventManager eventManager = null;

        public void SetEventManager(IAutomationEventManager eventManager)
        {
            // The cast needs the concrete EventManager because ShowDialog uses its internal
            // services; any other IAutomationEventManager implementation throws
            // InvalidCastException here. The contexts are copied at this call, not when the dialog
            // opens.
            this.eventManager = (EventManager)eventManager;
            this.configuration.EventContexts = this.eventManager.CopyEventContexts();
        }

        public void SetEditorSite(torneTec.CmnDSEditorControlInternalLib3.IPiEditorControlSite editorSite)
        {
            this.configuration.EditorSite = editorSite;
        }

        public void SetServiceProvider(torneTec.Common.ServiceProviderInterfaces.ISpServiceProvider serviceProvider)
        {
            this.configuration.ServiceProvider = serviceProvider;
        }

        public void SetHelpManager(torneTec.Common.HelpAccess.IHelpManager helpManager)
        {
            this.configuration.HelpManager = helpManager;
        }

        public void SetKeyboardManager(torneTec.Common.Keyboard.IKeyboardManager keyboardManager)
        {
            this.configuration.KeyboardManager = keyboardManager;
        }

        public void SetSettingsReader(torneTec.Common.Configuration.IReadSettings readSettings)
        {
            this.configuration.ReadSettings = readSettings;
        }

        public void SetSettingsWriter(torneTec.Common.Configuration.IWriteSettings writeSettings)
        {
            this.configuration.WriteSettings = writeSettings;
        }

        public void SetHelpID(int helpID)
        {
            this.configuration.HelpID = helpID;
        }

        public void SetSelectedEventSource(IEventSourceInformation eventSource)
        {
            this.configuration.SelectedEventSource = eventSource;
        }

        public bool ShowDialog(IWin32Window owner)
        {
            // With no contexts to edit, the dialog is refused before any form is created, and
            // since this throw is outside the try, no message is submitted.
            if (this.configuration.EventContexts == null || this.configuration.EventContexts.Length == 0)
            {
                throw new InvalidOperationException();
            }

            bool hasChanged = false;

            try
            {
                using (EventsDialogForm form = new EventsDialogForm(this.configuration, this.eventManager.EventInfoProvider, this.eventManager.CodeServices, this.eventManager.MessageHandler))
                {
                    // Only an OK result writes the edits back and returns true; SetEventContexts
                    // matches the edited copies to the live contexts by name.
                    if (DialogResult.OK == form.ShowDialog(owner))
                    {
                        this.eventManager.SetEventContexts(this.configuration.EventContexts);
                        hasChanged = true;
                    }
                }
            }
            catch (TypeInfoException ex)
            {
                // Type-info failures get a detail message carrying the event interface ID, plus a
                // further child message with the inner exception's text when there is one. This
                // catch must stay ahead of the general one to be reached.
                torneTec.Common.MessageHandler.IMessage parentMessage = this.eventManager.MessageHandler.SubmitMessage(new CannotShowEventsDialog());
                torneTec.Common.MessageHandler.IMessage detailMessage = this.eventManager.MessageHandler.SubmitMessage(new NoTypeInfo(ex.EventIID.ToString()), parentMessage);

                if (ex.InnerException != null)
                {
                    this.eventManager.MessageHandler.SubmitMessage(new InternalError(ex.InnerException.Message), parentMessage);
                }

                this.eventManager.MessageHandler.DisplayMessages(parentMessage, detailMessage, Properties.Resources.MessageBoxTitle);
                // Rethrowing keeps the original stack, so callers still learn of the failure after
                // the user has seen the message.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including one raised while writing edits back, is reported as
                // an internal error with the exception text.
                torneTec.Common.MessageHandler.IMessage parentMessage = this.eventManager.MessageHandler.SubmitMessage(new CannotShowEventsDialog());
                torneTec.Common.MessageHandler.IMessage detailMessage = this.eventManager.MessageHandler.SubmitMessage(new InternalError(ex.Message), parentMessage);
                this.eventManager.MessageHandler.DisplayMessages(parentMessage, detailMessage, Properties.Resources.MessageBoxTitle);
                throw;
            }

            return hasChanged;
        }

        public bool ReadOnly
        {
            get
            {
                return this.configuration.ReadOnly;
            }
            set
            {
                this.configuration.ReadOnly = value;
            }
        }

        public IEventsDialogState DialogState
        {
            get
            {
                // Hands out a clone, not the stored state object, which the setter only updates in
                // place through Copy.
                return this.configuration.DialogState.Clone();
            }

            set
            {
                // Only an EventsDialogState is accepted. Null or any other IEventsDialogState
                // implementation is ignored without error, and an accepted value is copied into
                // the existing state rather than replacing it.
                EventsDialogState dialogState = value as EventsDialogState;

                if (dialogState != null)
                {
                    this.configuration.DialogState.Copy(dialogState);
                }
            }
        }
    }
}
