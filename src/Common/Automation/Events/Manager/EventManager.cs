/*
 * Keeps an automation host's named event contexts and routes work to them. CreateContext needs
 * SetEventInvoker and SetCodeServices first. It gives each new context those services, one shared
 * sink manager, info provider and message handler, and any license and feature manager already
 * set; setting these later also pushes them to existing contexts. Per-context calls look a context
 * up by exact name, while sink notifications and events are broadcast to every context. For the
 * dialog, CopyEventContexts hands out editable copies and SetEventContexts copies accepted edits
 * back by name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

using torneTec.AutomationEventServices.Messages;

using torneTec.Common.Automation.Events.Context;
using torneTec.Common.Automation.Events.Sink;
using torneTec.Common.LicenseManager;
using torneTec.Common.FeatureManager;
using torneTec.Common.MessageHandler.DotNetAdapter;

namespace torneTec.Common.Automation.Events.Manager
{
    [ComVisible(true)]
    [ComDefaultInterface(typeof(IAutomationEventManager))]
    [ComSourceInterfaces(typeof(IAutomationEventManagerEvents))]
    [ClassInterface(ClassInterfaceType.None)]
    public class EventManager : IAutomationEventManager, IEventSourceAddedNotification, IEventSinkServices, IDisposable
    {
        #region message handler constants

        /// <summary>
        /// Passed to InitializeMessageHandler in the constructor; the resulting handler is shared
        /// with every context.
        /// </summary>
        static readonly int MessageMainModuleNumber = 216;
        static readonly int MessageSubModuleNumber = 1;
        static readonly string MessageModuleName = "AutomationEventServices";

        #endregion

        /// <summary>
        /// Contexts are kept in creation order, and nothing here removes one, so a context's
        /// position equals the ordinal its ContextId was created from.
        /// </summary>
        List<EventContext> contexts = new List<EventContext>();
        AdvisedSinkManager advisedSinkManager;
        IEventInvoker eventInvoker;
        IEventCodeServices codeServices;
        private EventInfoProvider eventInfoProvider = new EventInfoProvider();
        private MessageHandlerBase messageHandler = new MessageHandlerBase();
        private IDSLicenseManager licenseManager;
        private string automationLicense;
        private IDSFeatureManager featureManager;

        public EventManager()
        {
            // The sink manager receives this manager and is then shared by every context created
            // later.
            advisedSinkManager = new AdvisedSinkManager(this);
            messageHandler.InitializeMessageHandler(MessageMainModuleNumber, MessageSubModuleNumber, MessageModuleName);
        }

        internal EventInfoProvider EventInfoProvider
        {
            get
            {
                return this.eventInfoProvider;
            }
        }

        internal MessageHandlerBase MessageHandler
        {
            get
            {
                return this.messageHandler;
            }
        }

        internal IEventCodeServices CodeServices
        {
            get
            {
                return this.codeServices;
            }
        }

        internal IEventContext[] CopyEventContexts()
        {
            // The result is index-aligned with contexts, and each element is an editing copy, so
            // the dialog works on copies until SetEventContexts.
            IEventContext[] ret = new IEventContext[this.contexts.Count];

            for (int i = 0; i < this.contexts.Count; ++i)
            {
                ret[i] = this.contexts[i].CopyForEditing();
            }

            return ret;
        }

        internal void SetEventContexts(IEventContext[] eventContexts)
        {
            // Each edited context is matched to a live one by case-sensitive name. Stopping at the
            // first match is enough because CreateContext rejects duplicate names. Copies with no
            // matching name are skipped, and the cast throws InvalidCastException for anything
            // that is not an EventContext.
            foreach (IEventContext eventContext in eventContexts)
            {
                foreach (EventContext eventManagerContext in this.contexts)
                {
                    if (eventManagerContext.Name == eventContext.Name)
                    {
                        eventManagerContext.CopyFromEditor((EventContext)eventContext);
                        break;
                    }
                }
            }
        }

        #region IAutomationEventManager

        public void CloseContext(string contextName)
        {
            this.GetContext(contextName).Close();
        }

        public void CreateConnections(string contextName)
        {
            this.GetContext(contextName).CreateConnections();
        }

        public void CreateContext(string contextName, string displayName, IEventSourceInformation rootObject)
        {
            if (string.IsNullOrEmpty(contextName))
                throw new ArgumentException("No context name given.");

            if (rootObject == null)
                throw new ArgumentNullException();

            foreach (EventContext existingContext in this.contexts)
            {
                if (existingContext.Name == contextName)
                    throw new ArgumentException("Duplicate context name.");
            }

            // Count is the ordinal the new context would get, so ordinals 0 through MaximalOrdinal
            // are allowed. If MaximalOrdinal were 3, the fifth CreateContext call (Count 4) would
            // throw.
            if (this.contexts.Count > ContextId.MaximalOrdinal)
                throw new InvalidOperationException("Too many event contexts.");

            // These checks come after the name checks, so a bad or duplicate name is reported even
            // when services are missing.
            if (this.eventInvoker == null)
                throw new InvalidOperationException("No event invoker defined.");

            if (this.codeServices == null)
                throw new InvalidOperationException("No event code services defined.");

            if (string.IsNullOrEmpty(displayName))
                displayName = contextName;

            ContextId contextId = ContextId.Create(this.contexts.Count);
            EventContext context = new EventContext(contextName, contextId, displayName, rootObject, this.eventInvoker, this.codeServices, this.advisedSinkManager, eventInfoProvider, messageHandler);
            // Forwards the context's modification notices to subscribers of this manager's
            // EventContextModified.
            context.EventContextModified += new EventContextModifiedHandler(OnEventContextModified);
            // Applies license and feature settings given earlier, so those setters may be called
            // before or after contexts are created.
            context.SetAutomationLicense(this.licenseManager, this.automationLicense);
            context.SetFeatureManager(this.featureManager);
            this.contexts.Add(context);
        }

        public object GetContextAutomation(string contextName)
        {
            EventContext context = this.GetContext(contextName);
            return context.AutomationFacade;
        }

        public void LoadContext(string contextName, IStream stream)
        {
            EventContext context = this.GetContext(contextName);

            // A null stream is accepted here and selects the context's parameterless Load
            // overload.
            if (stream == null)
            {
                context.Load();
            }
            else
            {
                // The ComStream wrapper is disposed after loading, whether or not Load throws.
                using (ComStream comStream = new ComStream(stream))
                {
                    try
                    {
                        context.Load(comStream);
                    }
                    catch (System.Xml.XmlException xmlException)
                    {
                        // Only XML parse errors are reported here, as a format error naming the
                        // context, before being rethrown; other exceptions pass through
                        // unreported.
                        this.messageHandler.SubmitAndForgetMessage(new EventsFileFormatError(contextName, xmlException.Message));
                        throw;
                    }
                }
            }
        }

        public void SaveContext(string contextName, IStream stream)
        {
            EventContext context = this.GetContext(contextName);

            using (ComStream comStream = new ComStream(stream))
            {
                context.Save(comStream);
            }
        }

        public bool IsContextModified(string contextName)
        {
            return this.GetContext(contextName).IsModified;
        }

        /// <summary>
        /// Searches linearly by exact, case-sensitive name. An unknown name throws
        /// ArgumentException without a message, and every per-context public method relies on this
        /// lookup.
        /// </summary>
        private EventContext GetContext(string contextName)
        {
            EventContext context = null;

            foreach (EventContext c in this.contexts)
            {
                if (c.Name == contextName)
                {
                    context = c;
                    break;
                }
            }

            if (context == null)
                throw new ArgumentException();

            return context;
        }

        public void SetEventInvoker(IEventInvoker eventInvoker)
        {
            // Rejecting null means CreateContext's later null check can fail only when this was
            // never called.
            if (eventInvoker == null)
                throw new ArgumentNullException();

            this.eventInvoker = eventInvoker;
        }

        public void SetCodeServices(IEventCodeServices codeServices)
        {
            if (codeServices == null)
                throw new ArgumentNullException();

            this.codeServices = codeServices;
        }

        public void ReloadEvents()
        {
            foreach (EventContext context in this.contexts)
            {
                context.ReloadEvents();
            }
        }

        public void SetAutomationLicense(IDSLicenseManager licenseManager, string licenseName)
        {
            // Stored so that contexts created later receive the same license through
            // CreateContext.
            this.licenseManager = licenseManager;
            this.automationLicense = licenseName;

            foreach (EventContext context in this.contexts)
            {
                context.SetAutomationLicense(licenseManager, licenseName);
            }
        }


        public void SetFeatureManager(IDSFeatureManager featureManager)
        {
            this.featureManager = featureManager;

            foreach (EventContext context in this.contexts)
            {
                context.SetFeatureManager(featureManager);
            }
        }

        public void SetContextInitializationCode(string contextName, string initializationCode)
        {
            this.GetContext(contextName).InitializationCode = initializationCode;
        }

        #endregion

        #region EventContextModified

        public event EventContextModifiedHandler EventContextModified;

        /// <summary>
        /// The null check lets the event fire when there are no subscribers; the handler receives
        /// only the context's name.
        /// </summary>
        void OnEventContextModified(string contextName)
        {
            if (this.EventContextModified != null)
                this.EventContextModified(contextName);
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Detaches the license and feature manager from every context. The message handler is
            // destroyed once and nulled, so a second Dispose skips it, but the MessageHandler
            // property then returns null.
            this.licenseManager = null;
            foreach (EventContext context in this.contexts)
            {
                context.SetAutomationLicense(null, null);
                context.SetFeatureManager(null);
            }

            if (messageHandler != null)
            {
                messageHandler.DestroyMessageHandler();
                messageHandler = null;
            }
        }

        #endregion

        #region IEventSourceAddedNotification

        public void EventSourceAdded(IEventSourceInformation newEventSource)
        {
            // A null source is ignored rather than passed on to the contexts.
            if (newEventSource != null)
            {
                foreach (EventContext context in this.contexts)
                {
                    context.OnEventSourceAdded(newEventSource);
                }
            }
        }

        #endregion

        #region IEventSinkServices

        public void Invoke(int[] uniqueKey, string eventName, object[] arguments)
        {
            // Every event is offered to every context in creation order, with key and arguments
            // unchanged; this manager does no filtering.
            foreach (EventContext context in this.contexts)
            {
                context.Invoke(uniqueKey, eventName, arguments);
            }
        }

        public void OnEventSourceDeleting(int[] uniqueKey)
        {
            // Like Invoke, the deletion, closing and renaming notices below are broadcast to all
            // contexts.
            foreach (EventContext context in this.contexts)
            {
                context.OnEventSourceDeleting(uniqueKey);
            }
        }

        public void OnEventSourceClosing(int[] uniqueKey)
        {
            foreach (EventContext context in this.contexts)
            {
                context.OnEventSourceClosing(uniqueKey);
            }
        }

        public void OnEventSourceNameChanged(int[] uniqueKey)
        {
            foreach (EventContext context in this.contexts)
            {
                context.OnEventSourceNameChanged(uniqueKey);
            }
        }

        #endregion
    }
}
