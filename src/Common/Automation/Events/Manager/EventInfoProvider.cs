using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using TYPEATTR = System.Runtime.InteropServices.ComTypes.TYPEATTR;
using FUNCDESC = System.Runtime.InteropServices.ComTypes.FUNCDESC;
using torneTec.Common.Automation.Events.Com;
using torneTec.Common.Automation.Events.Sink;
using torneTec.Common.Types.Automation.Events;

namespace torneTec.Common.Automation.Events.Manager
{
  /// <summary>
  /// EventInfoProvider.
  /// </summary>
  internal class EventInfoProvider : IEventInfoProvider
  {
    #region Fields
    /// <summary>
    /// GetNames is asked for at most this many names, and the first is the event name itself, so at
    /// most fifteen parameter names per COM event can be returned.
    /// </summary>
    private const int MaxEventNames = 16;
    private static Dictionary<Guid, Type> comEventSinkClasses = new Dictionary<Guid, Type>();

    private static ModuleBuilder moduleBuilder = null;
    #endregion

    // === Dynamically generated CLR classes for sinking COM events ===
    #region ModuleBuilder

    /// <summary>
    /// dynamically generated CLR classes for sinking COM events
    /// </summary>
    private static ModuleBuilder ModuleBuilder
    {
      get
      {
        // Built on first use and kept for the process; the check is not locked, so two threads
        // arriving together could each define a dynamic assembly.
        if (null == moduleBuilder)
        {
          // AssemblyName
          AppDomain domain = Thread.GetDomain();
          AssemblyName assemblyName = new AssemblyName();
          assemblyName.Name = "AutomationEventSinksGenerated";
          // Run-only access: the generated sink types live in memory only and are never saved to
          // disk.
          AssemblyBuilder assemblyBuilder = domain.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);

          // ModuleBuilder
          moduleBuilder = assemblyBuilder.DefineDynamicModule("AutomationEventSinksGenerated.dll", true);
        }
        return moduleBuilder;
      }
    }
    #endregion

    #region Check if a given event source provides events
    /// <summary>
    /// Checks if a given event source provides events.
    /// </summary>
    /// <param name="eventSource">The event source.</param>
    /// <returns>True if the event source provides events, false otherwise.</returns>
    public static bool IsComEventSource(IEventSourceInformation eventSource)
    {
      return Marshal.IsComObject(eventSource);
    }
    #endregion

    #region Com-Event-Support

    /// <summary>
    /// get event source interface
    /// </summary>
    /// <param name="eventSource">use this event source to check event sinks</param>
    /// <param name="eventIID">if the event source provides events the iid of this interface is returned</param>
    /// <returns>true if event source provides event sinks</returns>
    private static bool GetComEventIID(IEventSourceInformation eventSource, out Guid eventIID)
    {
      eventIID = new Guid();
      bool res = false;

      IProvideClassInfo2 providesClassInfo2 = eventSource as IProvideClassInfo2;
      if (null != providesClassInfo2)
      {
        try
        {
          // Asks for the IID of the default source dispinterface; a COMException here means the
          // object exposes no event interface, which is reported as false rather than thrown.
          providesClassInfo2.GetGUID((int)GUIDKIND.GUIDKIND_DEFAULT_SOURCE_DISP_IID, out eventIID);
          res = true;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
          // no source interface available
        }
      }

      return res;
    }
    #endregion

    /// <summary>
    /// Advises the COM events.
    /// </summary>
    /// <param name="eventSource">The event source.</param>
    /// <param name="eventSink">The event sink.</param>
    /// <param name="cookie">OUT: Token for lifetime control of event sink.</param>
    public static void AdviseComEvents(IEventSourceInformation eventSource, ComEventSink eventSink, out int cookie)
    {
      cookie = 0;
      Guid eventIID;
      if (GetComEventIID(eventSource, out eventIID))
      {
        // The cast throws if the object offers class info but is not a connection point container.
        IConnectionPointContainer cpContainer = (IConnectionPointContainer)eventSource;
        IConnectionPoint cp;
        cpContainer.FindConnectionPoint(ref eventIID, out cp);

        // we have to use a proxy (available event sources do not provide event info in COM-form)
        ComEventSinkProxy sinkProxy = new ComEventSinkProxy(eventSink, eventIID);
        // The cookie must be kept and passed to UnadviseComEvents with the same source, or the
        // connection stays alive.
        cp.Advise(sinkProxy.GetTransparentProxy(), out cookie);
      }
    }

    /// <summary>
    /// Unadvises the COM events.
    /// </summary>
    /// <param name="eventSource">The event source.</param>
    /// <param name="cookie">Token for lifetime control of event sink.</param>
    public static void UnadviseComEvents(IEventSourceInformation eventSource, int cookie)
    {
      // The event IID is looked up again rather than stored, so the source must still report the
      // same default source interface as when it was advised.
      Guid eventIID;
      if (GetComEventIID(eventSource, out eventIID))
      {
        IConnectionPointContainer cpContainer = (IConnectionPointContainer)eventSource;
        IConnectionPoint cp;
        cpContainer.FindConnectionPoint(ref eventIID, out cp);
        cp.Unadvise(cookie);
      }
    }

    /// <summary>
    /// Get names of events from source interface.
    /// </summary>
    /// <param name="eventSource">Event source.</param>
    /// <returns>Dictionary of event names. Key is DISPID.</returns>
    public static Dictionary<string, string> GetComEventMemberNames(IEventSourceInformation eventSource)
    {
      Dictionary<string, string> eventNames = new Dictionary<string, string>();
      ITypeInfo eventInterface = GetComEventInterfaceInfo(eventSource);
      if (eventInterface != null)
      {
        // get TYPEATTR
        IntPtr pTypeAttr = IntPtr.Zero;
        try
        {
          eventInterface.GetTypeAttr(out pTypeAttr);
          TYPEATTR typeAttr = (TYPEATTR)Marshal.PtrToStructure(pTypeAttr, typeof(TYPEATTR));

          for (int nEvent = 0; nEvent < typeAttr.cFuncs; nEvent++)
          {
            IntPtr pFuncDesc = IntPtr.Zero;
            try
            {
              eventInterface.GetFuncDesc(nEvent, out pFuncDesc);
              FUNCDESC funcDesc = (FUNCDESC)Marshal.PtrToStructure(pFuncDesc, typeof(FUNCDESC));
              // event properties
              string eventName = "";
              string helpString = "";
              int helpContext;
              string helpfile = "";
              eventInterface.GetDocumentation(funcDesc.memid, out eventName, out helpString, out helpContext, out helpfile);

              // Keys take the form "[DISPID=5]" for memid 5; a second function with the same memid
              // would make Add throw.
              string eventMemberKey = string.Format(CultureInfo.InvariantCulture, "[DISPID={0}]", funcDesc.memid);
              eventNames.Add(eventMemberKey, eventName);
            }
            finally
            {
              // Runs even when GetFuncDesc fails, so ReleaseFuncDesc can be called with
              // IntPtr.Zero.
              eventInterface.ReleaseFuncDesc(pFuncDesc);
            }
          }
        }
        finally
        {
          eventInterface.ReleaseTypeAttr(pTypeAttr);
        }
      }
      return eventNames;
    }

    #region CLR/COM-Event-Support

    /// <summary>
    /// Gets the event infos.
    /// </summary>
    /// <param name="eventSource">The event source.</param>
    /// <param name="context">The context.</param>
    /// <returns></returns>
    public static IEventInfo[] GetEventInfos(IEventSourceInformation eventSource, IEventContext context)
    {
      // filtering events
      IEventContextFilter filter = null;
      string contextName = null;
      // The context name is set only when a context is given and the source filters events itself;
      // otherwise every event is listed.
      if (context != null)
      {
        filter = eventSource as IEventContextFilter;
        if (filter != null)
        {
          contextName = context.Name;
        }
      }

      IEventInfo[] eventInfos = null;
      if (eventSource != null)
      {
        // COM objects are described from their type library; managed objects by reflection over
        // their event interface.
        if (Marshal.IsComObject(eventSource))
        {
          ITypeInfo eventInterface = GetComEventInterfaceInfo(eventSource);
          if (eventInterface != null)
          {
            eventInfos = GetComEvents(eventInterface, filter, contextName);
          }
        }
        else
        {
          Type eventInterface = GetClrEventInterface(eventSource);
          EventInfo[] clrEvents = eventInterface.GetEvents();
          if (clrEvents != null && clrEvents.Length > 0)
          {
            Dictionary<string, string> descriptions = GetEventDescriptions(eventSource, eventInterface);

            List<IEventInfo> eventInfoList = new List<IEventInfo>();
            foreach (EventInfo clrEvent in clrEvents)
            {
              if ((filter == null) || (filter.IsEventVisible(contextName, clrEvent.Name)))
              {
                string description = "";
                // Events without a description end up with a null description, because TryGetValue
                // clears the out value on a miss.
                descriptions.TryGetValue(clrEvent.Name, out description);
                IEventInfo eventInfo = GetClrEventInfo(clrEvent, description);
                eventInfoList.Add(eventInfo);
              }
            }
            eventInfos = eventInfoList.ToArray();
          }
        }
      }
      if (eventInfos == null)
      {
        // Callers always get an array, empty when the source is null or has no events.
        eventInfos = new IEventInfo[0];
      }
      return eventInfos;
    }

    /// <summary>
    /// Gets the event info of the named event.
    /// </summary>
    /// <param name="eventSource">The event source.</param>
    /// <param name="name">The name.</param>
    /// <returns></returns>
    public static IEventInfo GetEventInfo(IEventSourceInformation eventSource, string name)
    {
      IEventInfo eventInfo = null;
      if (eventSource != null)
      {
        if (Marshal.IsComObject(eventSource))
        {
          ITypeInfo eventInterface = GetComEventInterfaceInfo(eventSource);
          if (eventInterface != null)
          {
            eventInfo = GetComEvent(eventInterface, name);
          }
        }
        else
        {
          Type eventInterface = GetClrEventInterface(eventSource);
          EventInfo clrEvent = eventInterface.GetEvent(name);
          if (clrEvent != null)
          {
            string description = GetEventDescription(eventSource, eventInterface, name);
            eventInfo = GetClrEventInfo(clrEvent, description);
          }
        }
      }
      return eventInfo;
    }

    /// <summary>
    /// Gets the COM event interface.
    /// </summary>
    /// <param name="eventSource">The event source.</param>
    /// <param name="clrEventInterface">The CLR event interface.</param>
    /// <returns></returns>
    private static Type GetComEventInterface(IEventSourceInformation eventSource, Type clrEventInterface)
    {
      Type comEventInterface = null;
      Type type = eventSource.GetType();
      object[] attributes = type.GetCustomAttributes(typeof(ComSourceInterfacesAttribute), false);
      if (attributes != null && attributes.Length > 0)
      {
        foreach (object o in attributes)
        {
          string fullName = ((ComSourceInterfacesAttribute)o).Value;
          string termName = fullName;
          // The attribute gives a full type name; only the part after the last dot is compared
          // with the CLR interface name, e.g. "A.B.Events" matches "Events".
          int index = termName.LastIndexOf('.');
          if (index >= 0)
          {
            termName = termName.Substring(index + 1);
          }

          if (termName == clrEventInterface.Name)
          {
            // The type is resolved in the assembly of the CLR event interface, so the COM source
            // interface must be defined in that same assembly.
            string qualName = fullName + ", " + clrEventInterface.Assembly.FullName;
            comEventInterface = Type.GetType(qualName, false);
            if (comEventInterface != null)
            {
              break;
            }
          }
        }
      }
      return comEventInterface;
    }

    /// <summary>
    /// Gets the event descriptions.
    /// </summary>
    /// <param name="eventSource">The event source.</param>
    /// <param name="clrEventInterface">The CLR event interface.</param>
    /// <returns></returns>
    private static Dictionary<string, string> GetEventDescriptions(IEventSourceInformation eventSource, Type clrEventInterface)
    {
      Dictionary<string, string> descriptions = new Dictionary<string, string>();
      Type comEventInterface = GetComEventInterface(eventSource, clrEventInterface);

      if (comEventInterface != null)
      {
        MemberInfo[] members = comEventInterface.GetMethods();
        foreach (MemberInfo member in members)
        {
          object[] attributes = member.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
          if (attributes != null && attributes.Length > 0)
          {
            // Add throws if two methods share a name, which happens with overloads.
            descriptions.Add(member.Name, ((System.ComponentModel.DescriptionAttribute)attributes[0]).Description);
          }
        }
      }
      return descriptions;
    }

    /// <summary>
    /// Gets the event description.
    /// </summary>
    /// <param name="eventSource">The event source.</param>
    /// <param name="clrEventInterface">The CLR event interface.</param>
    /// <param name="eventName">Name of the event.</param>
    /// <returns></returns>
    private static string GetEventDescription(IEventSourceInformation eventSource, Type clrEventInterface, string eventName)
    {
      string description = "";

      Type comEventInterface = GetComEventInterface(eventSource, clrEventInterface);

      if (comEventInterface != null)
      {
        MemberInfo[] members = comEventInterface.GetMembers();
        foreach (MemberInfo member in members)
        {
          if (member.Name == eventName)
          {
            object[] attributes = member.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
            if (attributes == null || attributes.Length <= 0)
            {
              // The first member with a matching name decides; if it has no description, the
              // result stays empty.
              break;
            }
            description = ((System.ComponentModel.DescriptionAttribute)attributes[0]).Description;
            break;
          }
        }
      }
      return description;
    }

    /// <summary>
    /// Gets the CLR event interface.
    /// </summary>
    /// <param name="eventSource">The event source.</param>
    /// <returns></returns>
    private static Type GetClrEventInterface(IEventSourceInformation eventSource)
    {
      Type eventInterface = eventSource.GetType();
      object[] attributes = eventInterface.GetCustomAttributes(typeof(CLRAutomationEventInterfaceAttribute), false);
      if (attributes != null && attributes.Length > 0)
      {
        // The attribute can redirect reflection to a separate event interface; without it the
        // source's own type is used.
        eventInterface = ((CLRAutomationEventInterfaceAttribute)attributes[0]).Value;
      }
      return eventInterface;
    }

    /// <summary>
    /// Gets the CLR event information
    /// </summary>
    /// <param name="clrEvent">The CLR event.</param>
    /// <param name="description">The description.</param>
    /// <returns></returns>
    private static IEventInfo GetClrEventInfo(EventInfo clrEvent, string description)
    {
      string[] eventArgNames = null;

      MethodInfo invokeMethod = clrEvent.EventHandlerType.GetMethod("Invoke");
      ParameterInfo[] parameters = invokeMethod.GetParameters();
      if (parameters != null && parameters.Length > 0)
      {
        eventArgNames = new string[parameters.Length];
        int index = 0;
        foreach (ParameterInfo pi in parameters)
        {
          // Handler parameter names come from the delegate's Invoke method, so they match the
          // delegate declaration.
          eventArgNames[index++] = pi.Name; // real name (procdef variable name)
        }
      }
      return new AutomationEventInfo(clrEvent.Name, eventArgNames, description);
    }

    /// <summary>
    /// Gets the COM event interface information.
    /// </summary>
    /// <param name="eventSource">The event source.</param>
    /// <returns></returns>
    private static ITypeInfo GetComEventInterfaceInfo(IEventSourceInformation eventSource)
    {
      ITypeInfo eventInterface = null;
      Guid eventIID;

      if (GetComEventIID(eventSource, out eventIID))
      {
        // get TYPEINFO
        try
        {
          // The containing type library of the object's IDispatch type info is searched for the
          // event IID; any failure is wrapped with that IID.
          ITypeInfo dispatchInfo = ComUtils.GetITypeInfoFromIDispatch((IDispatch)eventSource);
          if (null != dispatchInfo)
          {
            ITypeLib typeLib;
            int nIndex;
            dispatchInfo.GetContainingTypeLib(out typeLib, out nIndex);
            if (typeLib != null)
            {
              typeLib.GetTypeInfoOfGuid(ref eventIID, out eventInterface);
            }
          }
        }
        catch (Exception ex)
        {
          throw new TypeInfoException(eventIID, ex);
        }
      }
      return eventInterface;
    }

    /// <summary>
    /// get com event information from event interface type info
    /// </summary>
    /// <param name="eventInterface">a dispinterface</param>
    /// <param name="filter">The filter.</param>
    /// <param name="contextName">Name of the context.</param>
    /// <returns>collection of event infos</returns>
    private static IEventInfo[] GetComEvents(ITypeInfo eventInterface, IEventContextFilter filter, string contextName)
    {
      List<IEventInfo> eventInfos = new List<IEventInfo>();

      // get TYPEATTR
      IntPtr pTypeAttr = IntPtr.Zero;
      try
      {
        eventInterface.GetTypeAttr(out pTypeAttr);
        TYPEATTR typeAttr = (TYPEATTR)Marshal.PtrToStructure(pTypeAttr, typeof(TYPEATTR));

        for (int nEvent = 0; nEvent < typeAttr.cFuncs; nEvent++)
        {
          IntPtr pFuncDesc = IntPtr.Zero;
          try
          {
            eventInterface.GetFuncDesc(nEvent, out pFuncDesc);
            FUNCDESC funcDesc = (FUNCDESC)Marshal.PtrToStructure(pFuncDesc, typeof(FUNCDESC));
            // event properties
            string eventName = "";
            string helpString = "";
            int helpContext;
            string helpfile = "";
            eventInterface.GetDocumentation(funcDesc.memid, out eventName, out helpString, out helpContext, out helpfile);

            if ((filter == null) || (filter.IsEventVisible(contextName, eventName)))
            {
              // parameter tpyes
              // size+1: there is a leading parameter at index 0 containing
              // the dispid pseudo parameter
              string[] pNames = new string[MaxEventNames];
              int actualParamCount = 0;
              eventInterface.GetNames(funcDesc.memid, pNames, pNames.Length, out actualParamCount);

              if (actualParamCount > 0)
              {
                // Index 0 holds the event name, so three names give two parameters; a count of one
                // gives an empty parameter array.
                string[] paramNames = new string[actualParamCount - 1];

                // actualParamCount pn infos and actualParamCount-1 parameters
                for (int i = 1; i < actualParamCount; ++i)
                {
                  paramNames[i-1] = pNames[i];                  
                }
                eventInfos.Add(new AutomationEventInfo(eventName, paramNames, helpString));
              }
            }
          }
          finally
          {
            eventInterface.ReleaseFuncDesc(pFuncDesc);
          }
        }
      }
      finally
      {
        eventInterface.ReleaseTypeAttr(pTypeAttr);
      }
      return eventInfos.ToArray();
    }

    /// <summary>
    /// Get a single event.
    /// </summary>
    /// <param name="eventInterface">The event interface.</param>
    /// <param name="name">The event name.</param>
    /// <returns>Event info.</returns>
    private static IEventInfo GetComEvent(ITypeInfo eventInterface, string name)
    {
      IEventInfo eventInfo = null;

      // get TYPEATTR
      IntPtr pTypeAttr = IntPtr.Zero;
      try
      {
        eventInterface.GetTypeAttr(out pTypeAttr);
        TYPEATTR typeAttr = (TYPEATTR)Marshal.PtrToStructure(pTypeAttr, typeof(TYPEATTR));

        // The loop stops at the first function whose name matches exactly, case included.
        for (int nEvent = 0; nEvent < typeAttr.cFuncs && eventInfo == null; nEvent++)
        {
          IntPtr pFuncDesc = IntPtr.Zero;
          try
          {
            eventInterface.GetFuncDesc(nEvent, out pFuncDesc);
            FUNCDESC funcDesc = (FUNCDESC)Marshal.PtrToStructure(pFuncDesc, typeof(FUNCDESC));

            // event properties
            string eventName = "";
            string helpString = "";
            int helpContext;
            string helpfile = "";
            eventInterface.GetDocumentation(funcDesc.memid, out eventName, out helpString, out helpContext, out helpfile);

            if (name == eventName)
            {
              // parameter tpyes
              // size+1: there is a leading parameter at index 0 containing
              // the dispid pseudo parameter
              string[] pNames = new string[MaxEventNames];
              int actualParamCount = 0;
              eventInterface.GetNames(funcDesc.memid, pNames, pNames.Length, out actualParamCount);

              if (actualParamCount > 0)
              {
                string[] paramNames = new string[actualParamCount - 1];

                // actualParamCount pn infos and actualParamCount-1 parameters
                for (int i = 1; i < actualParamCount; ++i)
                {
                  paramNames[i - 1] = pNames[i];
                }
                eventInfo = new AutomationEventInfo(eventName, paramNames, helpString);
              }
            }
          }
          finally
          {
            eventInterface.ReleaseFuncDesc(pFuncDesc);
          }
        }
      }
      finally
      {
        eventInterface.ReleaseTypeAttr(pTypeAttr);
      }
      return eventInfo;
    }

    #endregion
    #region IEventInfoProvider Members

    /// <summary>
    /// Gets the events.
    /// </summary>
    /// <param name="eventSource">The event source.</param>
    /// <param name="context">The context.</param>
    /// <returns></returns>
    public IEventInfo[] GetEvents(IEventSourceInformation eventSource, IEventContext context)
    {
      // The instance members only forward to the static methods, which hold no instance state.
      return GetEventInfos(eventSource, context);
    }

    /// <summary>
    /// Gets the event.
    /// </summary>
    /// <param name="eventSource">The event source.</param>
    /// <param name="name">Event Name.</param>
    /// <returns></returns>
    public IEventInfo GetEvent(IEventSourceInformation eventSource, string name)
    {
      return GetEventInfo(eventSource, name);
    }

    #endregion
  }
}
