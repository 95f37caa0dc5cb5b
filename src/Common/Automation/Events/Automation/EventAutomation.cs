/*
 * Exposes one named event, with its fixed parameter names, to COM automation clients as an
 * IEmEvent object. Each member first checks StaInvoker.InvokeRequired; if it is set, the member
 * hands a delegate to itself to StaInvoker.Call, and otherwise it does its work inside an
 * AutomationFlag scope. The connection state is never cached: Code, Enabled, FunctionName,
 * LastError and IsConnected look up the event by name on the ConnectedEventSink on every call.
 * Connect, Disconnect and the two setters call EventContext.EnsureMayConfigureEvents before
 * changing anything.
 */
using System;
using torneTec.Common.Automation.EventManagement;
using torneTec.Common.Automation.Events.Com;
using torneTec.Common.Automation.Events.Context;
using System.Runtime.InteropServices;
using static torneTec.Common.Automation.STAInvoker;
using torneTec.Common.Automation.Events.Resources;

namespace torneTec.Common.Automation.Events.Automation
{
  /// <summary>
  /// ClassInterfaceType.None stops COM from generating a class interface, so COM clients reach
  /// members only through IEmEvent, which is also the default interface.
  /// </summary>
  [ComVisible(true)]
  [ComDefaultInterface(typeof(IEmEvent))]
  [ClassInterface(ClassInterfaceType.None)]
  public class EventAutomation : EventSinkFacade, IEmEvent
  {
    /// <summary>
    /// Both fields are set only by the constructor, so Name and ParameterNames answer even when no
    /// connection exists.
    /// </summary>
    private string name;
    private string[] parameterNames;

    internal EventAutomation(ConnectedEventSink eventSink, string name, string[] parameterNames)
      : base(eventSink)
    {
      this.name = name;
      this.parameterNames = parameterNames;
    }

    /// <summary>
    /// Throws a COMException with E_FAIL when the event is not connected, so Code,
    /// Enabled, FunctionName and LastError fail on a disconnected event while IsConnected and Name
    /// still answer.
    /// </summary>
    private ConnectedEvent ConnectedEvent
    {
      get
      {
        EnsureAlive();
        // A null result means the sink holds no connection under this name, for example after
        // Disconnect.
        ConnectedEvent connectedEvent = EventSink.GetEventConnection(this.name);
        if (connectedEvent == null)
        {
          throw new System.Runtime.InteropServices.COMException(Resources.NonLocalizable.InternalErrors.EventNotConnected, Hresult.E_FAIL);
        }
        return connectedEvent;
      }
    }

    #region IEmEvent Members

    public string Code
    {
      get
      {
        if (StaInvoker.InvokeRequired)
        {
          // The accessor is bound by its compiled name "get_Code", so StaInvoker.Call runs this
          // same getter, and its result is returned unchanged.
          STACallWrapper<string> work = (STACallWrapper<string>)Delegate.CreateDelegate(typeof(STACallWrapper<string>), this, "get_Code");
          return StaInvoker.Call(work);
        }
        using (new AutomationFlag(true))
        {
          return ConnectedEvent.Code;
        }
      }
      set
      {
        if (StaInvoker.InvokeRequired)
        {
          STACallWrapperVoid<string> work = (STACallWrapperVoid<string>)Delegate.CreateDelegate(typeof(STACallWrapperVoid<string>), this, "set_Code");
          StaInvoker.Call(work, value);
          return;
        }
        using (new AutomationFlag(true))
        {
          // The connection is fetched before the configure check, so on a disconnected event the
          // caller gets the E_FAIL COMException and not the configure-permission failure.
          ConnectedEvent connectedEvent = ConnectedEvent;
          EventSink.EventContext.EnsureMayConfigureEvents();
          connectedEvent.Code = value;
        }
      }
    }

    public void Connect()
    {
      EnsureAlive();
      if (StaInvoker.InvokeRequired)
      {
        // A method group is enough here because Connect takes no arguments. EnsureAlive has
        // already run on the calling thread before the handoff.
        STACallWrapperVoid work = this.Connect;
        StaInvoker.Call(work);
        return;
      }
      using (new AutomationFlag(true))
      {
        ConnectedEventSink eventSink = EventSink;
        eventSink.EventContext.EnsureMayConfigureEvents();
        eventSink.ConnectEvent(name);
      }
    }

    public void Disconnect()
    {
      EnsureAlive();
      if (StaInvoker.InvokeRequired)
      {
        STACallWrapperVoid work = this.Disconnect;
        StaInvoker.Call(work);
        return;
      }
      using (new AutomationFlag(true))
      {
        ConnectedEventSink eventSink = EventSink;
        eventSink.EventContext.EnsureMayConfigureEvents();
        eventSink.DisconnectEvent(name);
      }
    }

    public bool Enabled
    {
      get
      {
        if (StaInvoker.InvokeRequired)
        {
          STACallWrapper<bool> work = (STACallWrapper<bool>)Delegate.CreateDelegate(typeof(STACallWrapper<bool>), this, "get_Enabled");
          return StaInvoker.Call(work);
        }
        using (new AutomationFlag(true))
        {
          return ConnectedEvent.Enabled;
        }
      }
      set
      {
        if (StaInvoker.InvokeRequired)
        {
          STACallWrapperVoid<bool> work = (STACallWrapperVoid<bool>)Delegate.CreateDelegate(typeof(STACallWrapperVoid<bool>), this, "set_Enabled");
          StaInvoker.Call(work, value);
          return;
        }
        using (new AutomationFlag(true))
        {
          ConnectedEvent connectedEvent = ConnectedEvent;
          ConnectedEventSink eventSink = EventSink;
          eventSink.EventContext.EnsureMayConfigureEvents();
          // Unlike Code, the enabled state is not written to the connected event directly. The
          // sink applies it through SetEventEnabledViaAutomation.
          eventSink.SetEventEnabledViaAutomation(connectedEvent, value);
        }
      }
    }

    public string FunctionName
    {
      get
      {
        if (StaInvoker.InvokeRequired)
        {
          STACallWrapper<string> work = (STACallWrapper<string>)Delegate.CreateDelegate(typeof(STACallWrapper<string>), this, "get_FunctionName");
          return StaInvoker.Call(work);
        }
        using (new AutomationFlag(true))
        {
          return ConnectedEvent.FunctionName;
        }
      }
    }

    public bool IsConnected
    {
      get
      {
        // IsConnected never goes through the throwing ConnectedEvent property. A missing
        // connection yields false instead of a COMException.
        EnsureAlive();
        if (StaInvoker.InvokeRequired)
        {
          STACallWrapper<bool> work = (STACallWrapper<bool>)Delegate.CreateDelegate(typeof(STACallWrapper<bool>), this, "get_IsConnected");
          return StaInvoker.Call(work);
        }
        using (new AutomationFlag(true))
        {
          return !(null == EventSink.GetEventConnection(this.name));
        }
      }
    }

    public string LastError
    {
      get
      {
        if (StaInvoker.InvokeRequired)
        {
          STACallWrapper<string> work = (STACallWrapper<string>)Delegate.CreateDelegate(typeof(STACallWrapper<string>), this, "get_LastError");
          return StaInvoker.Call(work);
        }
        using (new AutomationFlag(true))
        {
          return ConnectedEvent.LastError;
        }
      }
    }

    public string Name
    {
      get
      {
        if (StaInvoker.InvokeRequired)
        {
          STACallWrapper<string> work = (STACallWrapper<string>)Delegate.CreateDelegate(typeof(STACallWrapper<string>), this, "get_Name");
          return StaInvoker.Call(work);
        }
        using (new AutomationFlag(true))
        {
          return name;
        }
      }
    }

    public string[] ParameterNames
    {
      get
      {
        if (StaInvoker.InvokeRequired)
        {
          STACallWrapper<string[]> work = (STACallWrapper<string[]>)Delegate.CreateDelegate(typeof(STACallWrapper<string[]>), this, "get_ParameterNames");
          return StaInvoker.Call(work);
        }
        using (new AutomationFlag(true))
        {
          return parameterNames;
        }
      }
    }

    #endregion
  }
}
