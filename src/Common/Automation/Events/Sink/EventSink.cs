/*
 * Keeps count of which events are advised by which contexts and tells the subclass when an event
 * gains its first context or loses its last one. AdviseEvent and UnadviseEvent change per-event
 * context sets, and AddContext and RemoveConnectedEventsForContext track every context using the
 * sink. When the last context is removed, the sink disposes itself. Dispose detaches from the
 * event source, so the source callbacks stop forwarding anything.
 */
using System;
using System.Collections.Generic;
using torneTec.Common.Automation.Events.Context;

namespace torneTec.Common.Automation.Events.Sink
{
  /// <summary>
  /// Base class for implementation of COM/CLR event sinks.
  /// Specific event sink classes have to overload AddingEvent and RemovedEvent for connecting/disconnecting concrete event sink implementations.
  /// <para/> Derived classes instances will be created with the communication proxy.
  /// </summary>
  internal abstract class EventSink : MarshalByRefObject, IEventSourceCallbacks, IDisposable
  {
    /// <summary>
    /// Maps each advised event name to the contexts that advised it. An entry exists only while its
    /// set is non-empty.
    /// </summary>
    private SortedList<string, ContextIdSet> connectedEvents = new SortedList<string, ContextIdSet>();
    private ContextIdSet contexts = new ContextIdSet();

    protected abstract void AddingEvent(string eventName);
    protected abstract void RemovedEvent(string eventName);

    protected EventSink(IEventSourceInformation eventSource, IEventSinkServices eventSinkServices)
    {
      EventSinkServices = eventSinkServices;
      EventSource = eventSource;

      IEventSourceInformationDynamic dynamic = eventSource as IEventSourceInformationDynamic;
      if (null != dynamic)
      {
        dynamic.SetCallbacks(this);
      }
    }

    protected IEventSinkServices EventSinkServices { get; private set; }

    internal IEventSourceInformation EventSource { get; private set; }

    #region IDisposable
    public void Dispose()
    {
      foreach (string eventName in connectedEvents.Keys)
      {
        RemovedEvent(eventName);
      }
      connectedEvents.Clear();
      // The context set is replaced, not cleared, so every context is forgotten before UnadviseMe
      // drops the source and services references.
      contexts = new ContextIdSet();

      UnadviseMe();
    }
    #endregion IDisposable

    internal void AddContext(ContextId contextId)
    {
      contexts.Insert(contextId);
    }

    internal void AdviseEvent(string eventName, ContextId contextId)
    {
      // AddingEvent runs only on the first advise of a name, and it runs before the entry is
      // stored. If AddingEvent throws, nothing is recorded. Later advises from other contexts only
      // grow the set.
      if (!connectedEvents.ContainsKey(eventName))
      {
        // adding new event to the collection
        AddingEvent(eventName);
        connectedEvents.Add(eventName, new ContextIdSet(contextId));
      }
      else
      {
        // modify handlers
        connectedEvents[eventName].Insert(contextId);
      }
    }

    internal void UnadviseEvent(string eventName, ContextId contextId)
    {
      ContextIdSet currentContexts;

      if (connectedEvents.TryGetValue(eventName, out currentContexts))
      {
        currentContexts.Remove(contextId);

        // The entry is removed before RemovedEvent runs, so HasConnectedEvent already reports
        // false inside the subclass handler.
        if (currentContexts.IsEmpty)
        {
          connectedEvents.Remove(eventName);
          RemovedEvent(eventName);
        }
      }
    }

    internal bool RemoveConnectedEventsForContext(ContextId contextId)
    {
      bool lastShallClose = false;
      contexts.Remove(contextId);

      // Returns true only when this call removed the last context. In that case every event is
      // removed through Dispose.
      if (contexts.IsEmpty)
      {
        // no out-proc connections left for this event sink.
        Dispose();
        lastShallClose = true;
      }
      else
      {
        // find out which events are not needed.
        List<string> eventsForRemoval = new List<string>();

        // Names are collected first and removed afterwards, because removing from the SortedList
        // while its Keys are being enumerated would throw InvalidOperationException.
        foreach (string key in connectedEvents.Keys)
        {
          ContextIdSet contextsForEvent = connectedEvents[key];
          contextsForEvent.Remove(contextId);
          if (contextsForEvent.IsEmpty)
          {
            eventsForRemoval.Add(key);
          }
        }

        foreach (string eventName in eventsForRemoval)
        {
          connectedEvents.Remove(eventName);
          RemovedEvent(eventName);
        }
      }

      return lastShallClose;
    }

    protected bool HasConnectedEvent(string eventName)
    {
      return connectedEvents.ContainsKey(eventName);
    }

    protected virtual void UnadviseMe()
    {
      if (null != EventSource)
      {
        IEventSourceInformationDynamic dynamic = EventSource as IEventSourceInformationDynamic;
        if (null != dynamic)
        {
          dynamic.SetCallbacks(null);
        }
        EventSource = null;
      }
      // After these references are set to null, the three callbacks below return without doing
      // anything.
      EventSinkServices = null;
    }

    #region IEventSourceCallbacks

    public void EventSourceClosing()
    {
      // Both references are checked because a dynamic source may still call back after Dispose has
      // cleared them.
      if (null != EventSinkServices && null != EventSource)
      {
        EventSinkServices.OnEventSourceClosing(EventSource.UniqueKey);
      }
    }

    public void EventSourceDeleting()
    {
      if (null != EventSinkServices && null != EventSource)
      {
        EventSinkServices.OnEventSourceDeleting(EventSource.UniqueKey);
      }
    }

    public void NameChanged()
    {
      if (null != EventSinkServices && null != EventSource)
      {
        EventSinkServices.OnEventSourceNameChanged(EventSource.UniqueKey);
      }
    }

    #endregion IEventSourceCallbacks
  }
}
