/*
 * Declares the COM-visible surface of the event manager: methods that create, load, save and close
 * named event contexts and supply its collaborators, plus a dispatch event interface that reports
 * when a context is modified.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using torneTec.Common.FeatureManager;
using torneTec.Common.LicenseManager;

namespace torneTec.Common.Automation.Events
{
    // The automation interface of the event manager:
    [ComVisible(true)]
    public interface IAutomationEventManager
    {
        /// <summary>
        /// Contexts are addressed by the contextName string passed to each method.
        /// </summary>
        void CloseContext(string contextName);
        void CreateConnections(string contextName);
        void CreateContext(string contextName, string displayName, IEventSourceInformation rootObject);
        object GetContextAutomation(string contextName);
        void LoadContext(string contextName, IStream stream);
        void SaveContext(string contextName, IStream stream);
        bool IsContextModified(string contextName);
        void SetEventInvoker(IEventInvoker eventInvoker);
        void SetCodeServices(IEventCodeServices codeServices);
        void ReloadEvents();
        void SetAutomationLicense(IDSLicenseManager licenseManager, string licenseName);
        void SetFeatureManager(IDSFeatureManager featureManager);
        void SetContextInitializationCode(string contextName, string initializationCode);
    }

    // event source interface. Contains events for the .NET automation interface:
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IAutomationEventManagerEvents
    {
        /// <summary>
        /// Late-bound clients bind to this event by dispatch ID, so it must stay 1 for them to keep
        /// receiving EventContextModified.
        /// </summary>
        [DispId(1)]
        void EventContextModified(string contextName);
    }

    // Type of delegates to methods that process the AutomationEventManager events:
    public delegate void EventContextModifiedHandler(string contextName);
} // namespace torneTec.Common.Automation.Events
