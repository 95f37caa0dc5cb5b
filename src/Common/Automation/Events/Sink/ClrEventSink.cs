using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace torneTec.Common.Automation.Events.Sink
{
  /// <summary>
  /// Event sink implementation for CLR events. Creates the event handling code dynamically.
  /// </summary>
  internal class ClrEventSink : EventSink
  {
    /// <summary>
    /// One delegate per event name is cached so RemovedEvent passes the same instance that
    /// AddingEvent attached; a new delegate would not match.
    /// </summary>
    private Dictionary<string, Delegate> eventHandlers = new Dictionary<string, Delegate>();

    internal ClrEventSink(IEventSourceInformation eventSource, IEventSinkServices eventSinkServices)
      : base(eventSource, eventSinkServices)
    {
    }

    #region Overrides of EventSink
    protected override void AddingEvent(string eventName)
    {
      if (null != EventSource)
      {
        // Events the source type does not declare are ignored silently.
        EventInfo eventInfo = EventSource.GetType().GetEvent(eventName);
        if (null != eventInfo)
        {
          eventInfo.AddEventHandler(EventSource, GetEventHandler(eventInfo, eventName));
        }
      }
    }

    protected override void RemovedEvent(string eventName)
    {
      if (null != EventSource)
      {
        EventInfo eventInfo = EventSource.GetType().GetEvent(eventName);
        if (null != eventInfo)
        {
          eventInfo.RemoveEventHandler(EventSource, GetEventHandler(eventInfo, eventName));
        }
      }
    }

    #endregion

    private Delegate GetEventHandler(EventInfo eventInfo, string eventName)
    {
      Delegate handler = null;

      if (!eventHandlers.TryGetValue(eventName, out handler))
      {
        handler = CreateEventHandler(eventInfo, eventName);
        eventHandlers.Add(eventName, handler);
      }

      return handler;
    }

    /// <summary>
    /// Create a specific event handler.
    /// </summary>
    /// <remarks>
    /// <code>
    /// private void EventHandler(object sender, MyEventArgs e)
    /// {
    ///   this.Invoke("EventName", new object[] { sender, e });
    /// }
    /// </code>
    /// </remarks>
    private Delegate CreateEventHandler(EventInfo eventInfo, string eventName)
    {
      Type delegateType = eventInfo.EventHandlerType;

      MethodInfo delegateMethod = delegateType.GetMethod("Invoke");
      ParameterInfo[] delegateParams = delegateMethod.GetParameters();

      // Slot 0 is the sink itself, the instance the delegate is bound to, so event argument i is
      // IL argument i + 1; a two-parameter handler gets three arguments.
      Type[] delegateMethodParams = new Type[delegateParams.Length + 1];
      delegateMethodParams[0] = typeof(ClrEventSink);
      for (int parameterIndex = 0; parameterIndex < delegateParams.Length;
              parameterIndex++)
      {
        delegateMethodParams[parameterIndex + 1] =
                    delegateParams[parameterIndex].ParameterType;
      }

      // Owner type ClrEventSink lets the dynamic method call the sink's members.
      DynamicMethod invokeMethod = new DynamicMethod("",
              delegateMethod.ReturnType, delegateMethodParams, typeof(ClrEventSink));

      ILGenerator ilGenerator = invokeMethod.GetILGenerator();

      // declare a local variable for the arguments for the signature of the event
      // we need to create an array at runtime
      if (delegateParams.Length != 0)
      {
        ilGenerator.DeclareLocal(typeof(object[]));
      }

      // the first argument is the "this" argument
      ilGenerator.Emit(OpCodes.Ldarg_0);
      // push the name of the event onto the stack
      ilGenerator.Emit(OpCodes.Ldstr, eventName);
      if (delegateParams.Length == 0)
      {
        // create an empty array and push it onto the stack
        ilGenerator.Emit(OpCodes.Ldc_I4_0);
        ilGenerator.Emit(OpCodes.Newarr, typeof(object));
      }
      else
      {
        // create an array with the stack of args
        ilGenerator.Emit(OpCodes.Ldc_I4, delegateParams.Length);
        ilGenerator.Emit(OpCodes.Newarr, typeof(object));
        ilGenerator.Emit(OpCodes.Stloc_0);
        for (int parameterIndex = 0; parameterIndex < delegateParams.Length; parameterIndex++)
        {
          // put the args into the array
          ilGenerator.Emit(OpCodes.Ldloc_0);
          ilGenerator.Emit(OpCodes.Ldc_I4, parameterIndex);
          // Value types are boxed because the array holds object; reference types are stored as
          // they are.
          ilGenerator.Emit(OpCodes.Ldarg, parameterIndex + 1);
          // value type parameters will be boxed.
          if (delegateParams[parameterIndex].ParameterType.IsValueType)
          {
            ilGenerator.Emit(OpCodes.Box, delegateParams[parameterIndex].ParameterType);
          }
          ilGenerator.Emit(OpCodes.Stelem_Ref);
        }
        // we created the array and the Ldstr is the second argument to the method
        ilGenerator.Emit(OpCodes.Ldloc_0);
      }

      // The generated handler returns the delegate's return type but pushes no value, so it fits
      // only void events.
      ilGenerator.Emit(OpCodes.Call, typeof(ClrEventSink).GetMethod("Invoke"));
      ilGenerator.Emit(OpCodes.Ret);
      return invokeMethod.CreateDelegate(delegateType, this);
    }

    protected override void UnadviseMe()
    {
      // Removes exactly the cached delegates before the base class clears EventSource, which this
      // loop still needs.
      foreach (string eventName in eventHandlers.Keys)
      {
        EventInfo eventInfo = EventSource.GetType().GetEvent(eventName);
        if (null != eventInfo)
        {
          eventInfo.RemoveEventHandler(EventSource, eventHandlers[eventName]);
        }
      }
      eventHandlers.Clear();

      base.UnadviseMe();
    }

    public void Invoke(string eventName, object[] arguments)
    {
      // Forwards the event, with the source's unique key, to the services that run script
      // handlers.
      EventSinkServices.Invoke(EventSource.UniqueKey, eventName, arguments);
    }
  }
}
