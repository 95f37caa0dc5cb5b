using System;
using System.IO;
using System.Xml;

using torneTec.AutomationEventServices.Messages;

using torneTec.Common.Automation.Events.Automation;
using torneTec.Common.Automation.Events.Manager;
using torneTec.Common.Automation.Events.Sink;
using torneTec.Common.Automation.Events.Resources.NonLocalizable;

using torneTec.Common.FeatureManager;
using torneTec.Common.LicenseManager;
using torneTec.Common.ManagedResources;
using torneTec.Common.MessageHandler;
using torneTec.Common.MessageHandler.DotNetAdapter;


namespace torneTec.Common.Automation.Events.Context
{
    /// <summary>
    /// The context class contains all state information for the code in a context.
    /// It can store the code and contains a tree of event sink objects (ConnectedEventSink).
    /// Furthermore it has references for all services used to call the interpreter.
    /// </summary>
    internal class EventContext : IEventContext, IEventConnectionConfiguration
    {
        #region Construction

        /// <summary>
        /// Constructor, the root object has to be explicitly initialized with its EventSource.
        /// </summary>
        /// <param name="name">Context name.</param>
        /// <param name="id">Context id.</param>
        /// <param name="displayName">Display name. This is also known as descriptive name.</param>
        /// <param name="rootEventSourceInfo">Sink's object IEventSourceInformation instance.</param>
        /// <param name="eventInvoker">Service for calling Python functions.</param>
        /// <param name="codeServices">(Python's) code services.</param>
        /// <param name="advisedSinkManager">Sink manager.</param>
        /// <param name="eventInfoProvider">The event info provider.</param>
        /// <param name="messageHandler">Message handler.</param>
        internal EventContext(string name, ContextId id, string displayName, IEventSourceInformation rootEventSourceInfo,
            IEventInvoker eventInvoker, IEventCodeServices codeServices, AdvisedSinkManager advisedSinkManager,
            IEventInfoProvider eventInfoProvider, MessageHandlerBase messageHandler)
        {
            this.name = name;
            this.id = id;
            this.displayName = displayName;
            // Starts empty so the first PrepareContextCode below never sends a null prefix;
            // callers may set it later, before Load.
            InitializationCode = string.Empty;
            this.eventInvoker = eventInvoker;
            this.advisedSinkManager = advisedSinkManager;
            this.messageHandler = messageHandler;
            // The facade is built before the sink tree so that the root sink can already reach it
            // through this context.
            automationFacade = new EventContextAutomation(this);
            // The root sink is advised through the shared sink manager under this context's id, so
            // it may reuse a sink already advised for the same source.
            rootEventSink = new ConnectedEventSinkRoot(this, eventInfoProvider, codeServices,
                GetEventSink(rootEventSourceInfo));
            // Registers the context under Name in the interpreter even before any code is loaded,
            // so Invoke and ReloadContext always find it.
            PrepareContextCode(String.Empty);
        }

        
        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="sourceContext">Source context.</param>
        private EventContext(EventContext sourceContext)
        {
            name = sourceContext.Name;
            id = sourceContext.Id;
            displayName = sourceContext.DisplayName;
            eventInvoker = sourceContext.eventInvoker;
            // This is the only place codeServices is assigned; the public constructor passes it to
            // the root sink but leaves this field unset.
            codeServices = sourceContext.codeServices;
            // Copies the code text only; the interpreter context stays shared under the same Name,
            // so the copy never registers its own context.
            completeCode = sourceContext.Code;
            InitializationCode = sourceContext.InitializationCode;
            isValidCode = sourceContext.IsValidCode;
            advisedSinkManager = sourceContext.advisedSinkManager;
            messageHandler = sourceContext.messageHandler;
            automationFacade = new EventContextAutomation(this);
            isEnabled = sourceContext.Enabled;
            // The sink tree is copied for editing and owned by the copy, which lets the dialog
            // discard edits without touching the original tree.
            rootEventSink = sourceContext.rootEventSink.CopyForEditing(this);
        }

        #endregion
        #region Properties

        internal MessageHandlerBase MessageHandler
        {
            get { return messageHandler; }
        }

        /// <summary>
        /// Code to be prepended before the user code.
        /// </summary>
        internal string InitializationCode
        {
            private get;
            set;
        }

        #endregion
        #region Handling Python code

        /// <summary>
        /// Initialize a new context in the Python interpreter.
        /// </summary>
        /// <param name="code">Contents of the code editor.</param>
        private void PrepareContextCode(string code)
        {
            try
            {
                string reason;
                // CreateInitializedContext replaces any context of the same name, running
                // InitializationCode first and the editor code after it.
                isValidCode = eventInvoker.CreateInitializedContext(Name, InitializationCode, code, out reason);
                // The code is kept even when invalid so the editor still shows the user's text;
                // only the interpreter falls back to empty code.
                completeCode = code;
                
                if (!IsValidCode)
                {
                    string dummy;
                    // Reloads empty code so that no partly executed invalid code stays active in
                    // the interpreter.
                    eventInvoker.ReloadContext(Name, string.Empty, out dummy);

                    // The Python reason is attached to the context error as a child message, so
                    // both show up together.
                    IMessage m = messageHandler.SubmitMessage(new CreateContextError(Name));
                    messageHandler.SubmitAndForgetMessage(new PythonError(reason), m);
                }
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                // A missing licence is swallowed so an unlicensed client can still load and save
                // configurations; any other COM error propagates.
                if (e.ErrorCode != NotLicensedErrorCode)
                {
                    throw;
                }
            }
        }


        /// <summary>
        /// Reload the content of the Python context.
        /// </summary>
        /// <param name="code">Contents of the code editor.</param>
        private void ReloadContextCode(string code)
        {
            try
            {
                string reason;
                // Unlike PrepareContextCode, this keeps the existing context and its
                // InitializationCode and replaces only the user code.
                isValidCode = eventInvoker.ReloadContext(Name, code, out reason);
                completeCode = code;

                if (!IsValidCode)
                {
                    string dummy;
                    eventInvoker.ReloadContext(Name, string.Empty, out dummy);

                    IMessage m = messageHandler.SubmitMessage(new CreateContextError(Name));
                    messageHandler.SubmitAndForgetMessage(new PythonError(reason), m);
                }
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                if (e.ErrorCode != NotLicensedErrorCode)
                {
                    throw;
                }
            }
        }


        /// <summary>
        /// Close the context, i.e. remove it from the Python interpreter.
        /// </summary>
        private void CloseContextCode()
        {
            try
            {
                string dummy;
                // Creating the context again with empty code and no initialization code empties
                // it, which acts as removing it from the interpreter.
                eventInvoker.CreateInitializedContext(Name, string.Empty, string.Empty, out dummy);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                if (e.ErrorCode != NotLicensedErrorCode)
                {
                    throw;
                }
            }
        }

        #endregion
        #region Opening and closing

        /// <summary>
        /// Restore an initial state.
        /// </summary>
        internal void Close()
        {
            // Disabled first so no event is dispatched while the sink tree and code are being torn
            // down.
            isEnabled = false;
            rootEventSink.Close();

            completeCode = string.Empty;
            // Empty code counts as valid, so a closed context does not report a code error.
            isValidCode = true;
            CloseContextCode();

            // Closing is not a modification; the cleared state is never flagged as needing a save.
            isModified = false;
        }

        #endregion
        #region Licensing checks
        
        /// <summary>
        /// Stores the license manager and the license name for license checking.
        /// </summary>
        /// <param name="licenseManager">License manager instance</param>
        /// <param name="licenseName">License name</param>
        internal void SetAutomationLicense(IDSLicenseManager licenseManager, string licenseName)
        {
            this.licenseManager = licenseManager;
            automationLicense = licenseName;
        }


        /// <summary>
        /// Stores the feature manager for feature checking.
        /// </summary>
        /// <param name="featureManager">The DS feature manager instance.</param>
        internal void SetFeatureManager(IDSFeatureManager featureManager)
        {
            this.featureManager = featureManager;
        }


        /// <summary>
        /// This method tests whether the automation client has the necessary licenses to configure events.
        /// </summary>
        private void EnsureAutomationLicense()
        {
            // No check is made when no licence manager or licence name has been set; a
            // LicenseValid result other than 0 counts as unlicensed.
            if (licenseManager != null && !string.IsNullOrEmpty(automationLicense) &&
                licenseManager.LicenseValid(automationLicense) != 0)
            {
                // Uses the same HRESULT that the interpreter paths above ignore, so callers can
                // tell a licence failure from other COM errors.
                throw new System.Runtime.InteropServices.COMException(InternalErrors.NotLicensed,
                    NotLicensedErrorCode);
            }
        }


        /// <summary>
        /// Tests whether the it is possible to configure events programmatically.
        /// </summary>
        internal void EnsureMayConfigureEvents()
        {
            EnsureAutomationLicense();
            
            if (featureManager != null)
            {
                // Only an explicit boolean false blocks configuring; null, a missing feature or
                // any other value allows it.
                object featureValue = featureManager.GetFeatureValue("AutomationEventServices.MayConfigureEvents");
                if (false.Equals(featureValue))
                {
                    throw new System.InvalidOperationException(Resource.InvalidOperation);
                }
            }
        }

        #endregion
        #region Synchronizing code in Python interpreter

        /// <summary>
        /// Update the getter and setter functions wrt. the code in the editor.
        /// </summary>
        internal void ReloadEvents()
        {
            // Errors from earlier handler calls are cleared first so that they are not reported
            // again against the reloaded code.
            rootEventSink.ClearErrors();
            ReloadContextCode(Code);
        }

        #endregion
        #region File handling

        /// <summary>
        /// Extract the major version number from the <see ref="EventsFileSchemaVersion"/> attribute.
        /// </summary>
        /// <param name="versionString"><see ref="EventsFileSchemaVersion"/> attribute string</param>
        /// <returns>The major version number, or negative for incorrect version strings.</returns>
        private int GetMajorVersion(string versionString)
        {
            // Every malformed input gives -1, which can never equal the expected major version, so
            // Load rejects it.
            int majorVersion = -1;

            if (!String.IsNullOrEmpty(versionString))
            {
                //Correct version number format is <Major>.<Minor>
                string[] versionNumbers = versionString.Split('.');
                // Exactly one dot is required: "1.0" gives 1, while "1", "1.0.2" and "1.x" all
                // give -1.
                if (versionNumbers.Length == 2)
                {
                    try
                    {
                        majorVersion = Convert.ToInt32(versionNumbers[0]);
                        //The minor convert may fail with a formatexception.
                        Convert.ToInt32(versionNumbers[1]);
                    }
                    catch (Exception)
                    {
                        // Overflow and format errors both end here, so a bad minor part rejects
                        // the whole string even when the major part parsed.
                        majorVersion = -1;
                    }
                }
            }

            return majorVersion;
        }


        /// <summary>
        /// Read the context contents from the specified stream. Uses XML.
        /// </summary>
        /// <param name="stream">Input stream.</param>
        internal void Load(Stream stream)
        {
            // Clears the old state before reading, so a failed load never leaves old and new data
            // mixed.
            Close();

            XmlReaderSettings settings = new XmlReaderSettings();
            // Not checking characters matches Save, which also writes with CheckCharacters off, so
            // saved files can be read back.
            settings.CheckCharacters = false;
            settings.IgnoreComments = true;
            settings.IgnoreProcessingInstructions = true;
            // DTDs are ignored and the resolver is null, so no external entities or resources are
            // fetched while reading.
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;
            settings.ConformanceLevel = ConformanceLevel.Document;

            try
            {
                using (XmlReader reader = XmlReader.Create(stream, settings))
                {
                    // Moves onto the first node; IsStartElement then skips any whitespace or
                    // declaration before the root element.
                    reader.Read();
                    //Check whether the contents are in the correct format
                    if (!reader.IsStartElement(EventsTag))
                    {
                        throw new XmlException(Properties.Resources.EventsFileErrNoEventsTag);
                    }

                    int vMajor = GetMajorVersion(reader.GetAttribute(VersionAttr));
                    if (vMajor != EventsFileSchemaMajorVersion)
                    {
                        throw new XmlException(Properties.Resources.EventsFileErrWrongVersion);
                    }

                    string context = reader.GetAttribute(ContextAttr);
                    // A file saved by another context is rejected, because handler function names
                    // belong to one context's code.
                    if (context == null || context != Name)
                    {
                        throw new XmlException(Properties.Resources.EventsFileErrWrongContext);
                    }

                    // If no handlers element follows, the context loads with empty code.
                    string code = "";

                    if (!reader.IsEmptyElement)
                    {
                        reader.ReadStartElement();

                        // The handlers element is optional; Save leaves it out when the code is
                        // empty.
                        if (reader.IsStartElement(HandlersTag))
                        {
                            code = reader.ReadElementString(HandlersTag);
                        }

                        //Loop over source tags on the root level
                        while (reader.IsStartElement(SourceTag))
                        {
                            // An empty source element has no children to load, so it is only
                            // consumed.
                            if (reader.IsEmptyElement)
                            {
                                reader.ReadStartElement();
                            }
                            else
                            {
                                // A null key means the key was missing or unreadable; the subtree
                                // is still read so that the reader stays in step with the file.
                                int[] key = null;
                                
                                try
                                {
                                    string keyChain = reader.GetAttribute(KeyAttr);
                                    if (keyChain == null)
                                    {
                                        throw new XmlException(Properties.Resources.EventsFileErrNoEventSourceKey);
                                    }
                                    else
                                    {
                                        keyChain = keyChain.Trim();
                                        if (keyChain.Length > 0)
                                        {
                                            //Create key surrogate
                                            string[] keys = keyChain.Split(',');
                                            // Example: key "3,0,12" gives {3, 0, 12}, the path
                                            // from the root sink down to the source.
                                            key = new int[keys.Length];
                                            for (int i = 0; i < keys.Length; ++i)
                                            {
                                                try
                                                {
                                                    key[i] = Convert.ToInt32(keys[i]);
                                                }
                                                catch (Exception)
                                                {
                                                    throw new XmlException(Properties.Resources.EventsFileErrInvalidEventSourceKey);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            //In this case key remains an empty array, to distinguish this case from the above one
                                            key = new int[0];
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Key errors are reported and loading goes on, so one broken
                                    // source does not discard the whole file.
                                    MessageHandler.SubmitAndForgetMessage(
                                        new EventsFileFormatError(DisplayName, e.Message));
                                    key = null;
                                }

                                reader.ReadStartElement();
                                // Depth 0 marks the root level for the recursive sink load.
                                rootEventSink.Load(reader, key, 0);
                                reader.ReadEndElement();
                            }
                        }

                        reader.ReadEndElement();
                    }

                    // The XML is closed before the interpreter is prepared, so an interpreter
                    // error is not treated as a file error.
                    reader.Close();
                    // Code is compiled only after the whole sink tree has been read, and only if
                    // the file is well formed.
                    PrepareContextCode(code);
                }                
            }
            catch (XmlException)
            {
                // A malformed file leaves the context in the closed, empty state and not half
                // loaded.
                Close();
                throw;
            }
        }


        /// <summary>
        /// Called if there is no configuration to read. Initializes a virgin context
        /// and allows to edit the getter and setter combinations.
        /// </summary>
        internal void Load()
        {
            Close();
            // Registers an empty interpreter context, as the constructor does, after clearing the
            // state.
            PrepareContextCode(string.Empty);
        }


        /// <summary>
        /// Write the context contents to the specified stream. Uses XML.
        /// </summary>
        /// <param name="stream">Output stream</param>
        internal void Save(Stream stream)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.CheckCharacters = false;
            // Newlines in the handler code are written as they stand, so Python indentation and
            // line endings survive a round trip.
            settings.NewLineHandling = NewLineHandling.None;
            settings.ConformanceLevel = ConformanceLevel.Document;

            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                writer.WriteStartElement(EventsTag);
                // Always writes version "1.0"; Load accepts any minor version with major 1.
                writer.WriteAttributeString(VersionAttr, EventsFileSchemaVersion);
                writer.WriteAttributeString(ContextAttr, Name);

                if (Code.Length > 0)
                {
                    //Write event generator code only if non-empty
                    writer.WriteStartElement(HandlersTag);
                    writer.WriteString(Code);
                    writer.WriteEndElement();
                }

                // Sources are written after the handlers element, in the order Load expects them.
                rootEventSink.Save(writer);

                writer.WriteEndElement();
                // The writer is closed before the stream is flushed so that all buffered XML
                // reaches the stream.
                writer.Close();

            }

            stream.Flush();
            // The modified flag is cleared only after a complete write; an exception while writing
            // leaves it set.
            isModified = false;
        }

        #endregion
        #region Modifications

        /// <summary>
        /// Creates the connections of the sink tree and enables the context.
        /// </summary>
        internal void CreateConnections()
        {
            // The context is enabled only after every connection has been created, so events seen
            // earlier are not treated as live.
            rootEventSink.CreateConnections();
            isEnabled = true;
        }

        
        /// <summary>
        /// Indicate that the context needs to persist its data.
        /// </summary>
        internal bool IsModified
        {
            get { return isModified; }
        }


        /// <summary>
        /// Event that indicates that the context needs to persist its data.
        /// </summary>
        internal event EventContextModifiedHandler EventContextModified;


        /// <summary>
        /// Call this method at all modification states. It is not called when modifying an already modified context.
        /// </summary>
        internal void OnEventContextModified()
        {
            // The event fires only on the first change after a save or close; later changes stay
            // silent until isModified is cleared.
            if (!IsModified)
            {
                isModified = true;
                if (EventContextModified != null)
                {
                    EventContextModified(Name);
                }
            }
        }

        #endregion
        #region Event handling

        
        /// <summary>
        /// Calls the event generator function for the specified event source and event.
        /// </summary>
        /// <param name="uniqueKey">Unique key of event source (see EventSource.UniqueKey)</param>
        /// <param name="eventName">Event name</param>
        /// <param name="arguments">Array of event arguments</param>
        internal void Invoke(int[] uniqueKey, string eventName, object[] arguments)
        {
            // Events from sources missing from the sink tree are dropped without a message.
            ConnectedEventSink eventSink = GetEventSinkByKey(uniqueKey);
            if (eventSink != null)
            {
                ConnectedEvent e = eventSink.GetEventConnection(eventName);
                // MayInvoke lets a connection block calls, so one failing handler does not keep
                // raising errors.
                if (e != null && e.MayInvoke)
                {
                    try
                    {
                        string reason;
                        // The call runs in this context's interpreter namespace, named by the
                        // context's internal name.
                        if (!eventInvoker.Invoke(name, e.FunctionName, arguments, out reason))
                        {
                            // The error is stored on the connection and is kept until ClearErrors
                            // runs on reload.
                            e.SetError(reason);
                            IMessage m = messageHandler.SubmitMessage(new ExecuteHandlerError(e.FunctionName, Name));
                            IMessage mReason = messageHandler.SubmitMessage(new PythonError(reason), m);

                            // Runtime handler errors are shown to the user at once, unlike load
                            // errors, which are only queued.
                            messageHandler.DisplayMessages(m, mReason, Properties.Resources.MessageBoxTitle);
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException comException)
                    {
                        if (comException.ErrorCode != NotLicensedErrorCode)
                        {
                            throw;
                        }
                    }
                }
            }
        }
        
        
        /// <summary>
        /// Called from sink just before an unadvised event source object is destroyed.
        /// </summary>
        /// <param name="uniqueKey">Unique key of advised source object</param>
        internal void OnEventSourceDeleting(int[] uniqueKey)
        {
            ConnectedEventSink eventSink = GetEventSinkByKey(uniqueKey);
            if (eventSink != null)
            {
                eventSink.OnEventSourceDeleting();
            }
        }


        /// <summary>
        /// Called from sink just before the application closes.
        /// </summary>
        /// <param name="uniqueKey">Unique key of advised source object</param>
        internal void OnEventSourceClosing(int[] uniqueKey)
        {
            ConnectedEventSink eventSink = GetEventSinkByKey(uniqueKey);
            if (eventSink != null)
            {
                eventSink.OnEventSourceClosing();
            }
        }


        /// <summary>
        /// Handle the insertion of a new object at a source object.
        /// </summary>
        /// <param name="newEventSource">The object that has been added</param>
        internal void OnEventSourceAdded(IEventSourceInformation newEventSource)
        {
            // The new object's own key finds the sink kept for it while it was closed or not yet
            // there; that sink then advises its events again.
            int[] uniqueKey = newEventSource.UniqueKey;
            ConnectedEventSink eventSink = GetEventSinkByKey(uniqueKey);
            if (eventSink != null)
            {
                eventSink.OnEventSourceAdded(newEventSource);
            }
        }


        /// <summary>
        /// Called from sink if an event source has been renamed.
        /// Update the code with the other specified object names.
        /// May be called even when the name has not changed actually.
        /// </summary>
        /// <param name="uniqueKey">Unique key of advised source object</param>
        internal void OnEventSourceNameChanged(int[] uniqueKey)
        {
            ConnectedEventSink eventSink = GetEventSinkByKey(uniqueKey);
            if (eventSink != null)
            {
                // The sink rewrites the references in the code; equal text means no rename was
                // needed, so the interpreter is not reloaded.
                string newCode = eventSink.OnEventSourceNameChanged(Code);
                if (newCode != Code)
                {
                    ReloadContextCode(newCode);
                    // Code changed by a rename counts as a user change and must be saved.
                    OnEventContextModified();
                }
            }
        }

        #endregion
        #region Copying a context

        /// <summary>
        /// Advises an IEventSourceInformation object to receive events.
        /// </summary>
        /// <param name="eventSource">Event source to be advised</param>
        /// <returns>Either a new sink object, or the existing one connected to the same IEventSource pointer.</returns>
        internal EventSink GetEventSink(IEventSourceInformation eventSource)
        {
            // Sinks are shared through the manager and tracked per context id, so several contexts
            // can watch the same source.
            return advisedSinkManager.GetEventSink(eventSource, Id);
        }

        /// <summary>
        /// Hint that a sink is not used anymore.
        /// </summary>
        /// <param name="eventSink">Sink instance that is not needed anyway</param>
        internal void CloseEventSource(EventSink eventSink)
        {
            // Lets the manager release the sink once no context still uses it.
            advisedSinkManager.CloseEventSource(eventSink, Id);
        }


        /// <summary>
        /// Builds a copy of a context that can be used in the dialog.
        /// </summary>
        /// <returns>Copy of the context</returns>
        internal EventContext CopyForEditing()
        {
            // The copy shares the interpreter context and services but gets its own sink tree and
            // facade.
            return new EventContext(this);
        }


        /// <summary>
        /// Copies the data from the edit copy context to the original context.
        /// </summary>
        /// <param name="sourceContext">Source context</param>
        internal void CopyFromEditor(EventContext sourceContext)
        {
            // This local shadows the isModified field; it only decides whether the modified event
            // is raised below.
            bool isModified = rootEventSink.CopyFromEditor(sourceContext.rootEventSink);
            if (Code != sourceContext.Code)
            {
                isModified = true;
            }

            // The code is always reloaded, even when unchanged, so the interpreter picks up
            // functions for any connections changed in the editor.
            ReloadContextCode(sourceContext.Code);

            if (isModified)
            {
                OnEventContextModified();
            }
        }

        #endregion
        #region Automation

        /// <summary>
        /// The automation facade for the context.
        /// </summary>
        internal EventContextAutomation AutomationFacade
        {
            get { return automationFacade; }
        }

        
        /// <summary>
        /// The automation facade for the root event source connection.
        /// </summary>
        internal EventSourceAutomation RootEventSourceAutomationFacade
        {
            get { return rootEventSink.AutomationFacade; }
        }


        /// <summary>
        /// Looks up the automation facade for a configurable event source object.
        /// </summary>
        /// <param name="eventSource">An event source object from the topmost sub tree to be considered.</param>
        /// <returns>Automation facade for the specified event source object or null.</returns>
        internal EventSourceAutomation GetEventSourceAutomationFacade(IEventSourceInformation eventSource)
        {
            // Unlike Find, this creates any missing nodes along the key, so a facade is always
            // returned and the tree may grow.
            int[] uniqueKey = eventSource.UniqueKey;
            ConnectedEventSink eventSink = rootEventSink;
            if (uniqueKey != null)
            {
                foreach (int subTreeKey in uniqueKey)
                {
                    //Extend tree by non existing nodes
                    eventSink = eventSink.CreateChildEventSink(subTreeKey);
                }
            }

            return eventSink.AutomationFacade;
        }


        /// <summary>
        /// Called from the automation facade for setting a complete new code.
        /// </summary>
        /// <param name="completeCode">The new code</param>
        /// <exception cref="System.Runtime.InteropServices.COMException">If the Python interpreter rejects the code.</exception>
        internal void SetCodeViaAutomation(string completeCode)
        {
            // Equal code is ignored, so it is neither reloaded nor flagged as modified.
            if (Code != completeCode)
            {
                rootEventSink.ClearErrors();

                // Records whether the code before this call was valid, so that it is restored only
                // when it is known to work.
                bool isInitiallyValidCode = IsValidCode;
                string reason;
                isValidCode = eventInvoker.ReloadContext(Name, completeCode, out reason);
                if (IsValidCode)
                {
                    // The stored code changes only on success; on failure Code still holds the
                    // earlier text for the recovery below.
                    this.completeCode = completeCode;

                    OnEventContextModified();
                }
                else
                {
                    //Try to recover last code
                    string recoveryReason;
                    if (isInitiallyValidCode)
                    {
                        // Restores the earlier code in the interpreter.
                        isValidCode = eventInvoker.ReloadContext(Name, Code, out recoveryReason);
                    }
                    //In case of an error invalidate the code (the fallback code might be invalid as well (cannot be checked))
                    if (!IsValidCode)
                    {
                        // When recovery fails or is skipped, empty code runs so that nothing
                        // invalid stays active in the interpreter.
                        eventInvoker.ReloadContext(Name, string.Empty, out recoveryReason);
                    }

                    // Unlike the Code setter, this reports rejection as a COMException for
                    // automation clients.
                    throw new System.Runtime.InteropServices.COMException(reason);
                }
            }
        }

        #endregion
        #region Methods IEventContext

        /// <summary>
        /// Property Code. Contains the contents of the Python code editor.
        /// </summary>
        public string Code
        {
            get
            {
                return completeCode;
            }
            set
            {
                try
                {
                    string reason;

                    // The setter checks the code in a separate scratch context, so the live
                    // context keeps running its earlier code.
                    isValidCode = eventInvoker.CreateInitializedContext(CodeTestContext, InitializationCode, value,
                        out reason);
                    // Stored before the validity check throws, so even rejected text stays in the
                    // editor; the live interpreter context is not reloaded here.
                    completeCode = value;

                    string dummy;
                    // The scratch context is emptied again straight away so no test code is left
                    // behind.
                    eventInvoker.CreateInitializedContext(CodeTestContext, string.Empty, string.Empty, out dummy);

                    if (!IsValidCode)
                    {
                        // The ArgumentException is thrown inside the try block, but only a
                        // COMException is caught, so it reaches the caller.
                        throw new System.ArgumentException(reason);
                    }
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    if (e.ErrorCode != NotLicensedErrorCode)
                    {
                        throw;
                    }
                }
            }
        }

        
        /// <summary>
        /// Indicates whether the code can be interpreted.
        /// </summary>
        private bool IsValidCode
        {
            get { return isValidCode; }
        }


        /// <summary>
        /// Gives access to the event connection configuration of this context.
        /// </summary>
        public IEventConnectionConfiguration Configuration
        {
            get { return this; }
        }

        
        /// <summary>
        /// The descriptive name of the context.
        /// </summary>
        public string DisplayName
        {
            get { return displayName; }
        }


        /// <summary>
        /// The internal name of the context.
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Gets the context id that identifies the context.
        /// </summary>
        public ContextId Id
        {
            get { return id; }
        }

        /// <summary>
        /// Indicates whether the event handler for this context is activated.
        /// </summary>
        public bool Enabled
        {
            get { return isEnabled; }
        }
        #endregion
        #region Methods IEventConnectionConfiguration
        
        /// <summary>
        /// The topmost object in the sink tree that can be configured, depends on context.
        /// </summary>
        public IEventSourceInformation RootObject
        {
            get { return rootEventSink.EventSource; }
        }


        /// <summary>
        /// Adds an event connection for an event source, creating missing nodes of the sink tree.
        /// </summary>
        /// <param name="eventSource">Event source object instance.</param>
        /// <param name="eventName">The name of the event.</param>
        public IEventConnection Add(IEventSourceInformation eventSource, string eventName)
        {
            // A null key adds the event to the root sink.
            int[] uniqueKey = eventSource.UniqueKey;
            ConnectedEventSink eventSink = rootEventSink;
            if (uniqueKey != null)
            {
                foreach (int subKey in uniqueKey)
                {
                    // Missing nodes on the path are created, so adding may grow the sink tree.
                    eventSink = eventSink.CreateChildEventSink(subKey);
                }
            }
            
            return eventSink.CreateEventConnection(eventName);
        }


        /// <summary>
        /// Search event connection for a specific event source object and event name.
        /// </summary>
        /// <param name="sourceInformation">The event source to search for</param>
        /// <param name="eventName">The name of the event to search for</param>
        public IEventConnection Find(IEventSourceInformation sourceInformation, string eventName)
        {
            ConnectedEvent eventConnection = null;
            // Find never creates nodes; an unknown path gives null.
            ConnectedEventSink eventSink = GetEventSinkByKey(sourceInformation.UniqueKey);
            if (eventSink != null)
            {
                eventConnection = eventSink.GetEventConnection(eventName);
            }

            return eventConnection;
        }


        /// <summary>
        /// Gets the event sink for the given event source or null.
        /// </summary>
        /// <param name="uniqueKey">Key chain to the event source</param>
        /// <returns>The event sink or null.</returns>
        private ConnectedEventSink GetEventSinkByKey(int[] uniqueKey)
        {
            ConnectedEventSink eventSink = rootEventSink;
            // A null or empty key refers to the root sink.
            if (uniqueKey != null && uniqueKey.Length > 0)
            {
                foreach (int subKey in uniqueKey)
                {
                    eventSink = eventSink.GetChildEventSink(subKey);
                    if (eventSink == null)
                    {
                        // A missing child ends the walk with null, never with a partial match.
                        break;
                    }
                }
            }

            return eventSink;
        }

        #endregion
        #region Data members

        //File format definition

        internal static readonly string EventsTag = "events";
        internal static readonly string HandlersTag = "handlers";
        internal static readonly string SourceTag = "source";
        internal static readonly string EventTag = "event";

        internal static readonly string VersionAttr = "version";
        internal static readonly string ContextAttr = "context";
        internal static readonly string KeyAttr = "key";
        internal static readonly string NameAttr = "name";
        internal static readonly string FunctionAttr = "function";
        internal static readonly string EnabledAttr = "enabled";
        internal static readonly string NoFunctionAttr = "nofunction";

        //Version string of the file format
        private static readonly string EventsFileSchemaVersion = "1.0";

        //Only for code test
        private static readonly string CodeTestContext = "__CodeTest__";

        /// <summary>
        /// Must match the major part of EventsFileSchemaVersion, or files this class writes could
        /// not be loaded again.
        /// </summary>
        private const int EventsFileSchemaMajorVersion = 1;

        //COM error code signalling a missing license
        private const int NotLicensedErrorCode = -2147221230;


        // provided at construction

        /// <summary>
        /// Internal name.
        /// </summary>
        private readonly string name;

        /// <summary>
        /// Context id.
        /// </summary>
        private readonly ContextId id;

        /// <summary>
        /// Display name.
        /// </summary>
        private readonly string displayName;

        /// <summary>
        /// Python interpreter interface.
        /// </summary>
        private readonly IEventInvoker eventInvoker;

        /// <summary>
        /// Python code services.
        /// </summary>
        private readonly IEventCodeServices codeServices;

        /// <summary>
        /// Sink manager.
        /// </summary>
        private readonly AdvisedSinkManager advisedSinkManager;

        
        // set by constructor

        /// <summary>
        /// Root of all event sources.
        /// </summary>
        private ConnectedEventSinkRoot rootEventSink;

        /// <summary>
        /// Code currently displayed in the editor.
        /// </summary>
        private string completeCode = String.Empty;

        
        /// <summary>
        /// "Globally" enable events after loading a context or after modification, otherwise nothing happens.
        /// </summary>
        private bool isEnabled;

        
        /// <summary>
        /// Flag that the event handling hasn't been saved yet.
        /// </summary>
        private bool isModified;

        
        /// <summary>
        /// The saved code is valid.
        /// </summary>
        private bool isValidCode = true;

        
        /// <summary>
        /// Message handler.
        /// </summary>
        private MessageHandlerBase messageHandler;

        /// <summary>
        /// Facade for event source automation.
        /// </summary>
        private EventContextAutomation automationFacade;

        /// <summary>
        /// DS license manager instance
        /// </summary>
        private IDSLicenseManager licenseManager;
        
        /// <summary>
        /// Automation license name
        /// </summary>
        private string automationLicense;

        /// <summary>
        /// DS feature manager instance
        /// </summary>
        private IDSFeatureManager featureManager;
        #endregion
    }
}
