using System.Collections.Generic;

using torneTec.Common.Automation.Events.Context;
using torneTec.Common.Automation.Events.Manager;

namespace torneTec.Common.Automation.Events.Sink
{
  /// <summary>
  /// Manages, creates and disposes EventSink objects for multiple <see cref="EventContext"/> objects.
  /// </summary>
  /// <remarks>
  /// Inside a <see cref="EventContext"/> object, several <see cref="EventSink"/> objects may exist for 
  /// different parts of the <see cref="IEventSourceInformation"/> tree. For some parts there may
  /// even exist no <see cref="EventSink"/> object even if there is an <see cref="IEventSourceInformation"/>
  /// object for that part of the tree.
  /// 
  /// The purpose of the 'AdvisedSinkManager' is the "management" of the EventSinks. "Management" means
  /// the following:
  /// <list type="table">
  ///   <listheader>
  ///     <term>
  ///       Purpose
  ///     </term>
  ///     <description>
  ///       Desciption
  ///     </description>
  ///   </listheader>
  ///   <item>
  ///     <term>Hide <see cref="EventSink"/> objects for observer objects</term>
  ///     <description>
  ///       The <see cref="EventSink"/> objects are hidden for object which want to observe (event sink) <see cref="IEventSourceInformation"/> objects.
  ///     </description>
  ///   </item>
  ///   <item>
  ///     <term>Minimal required number of <see cref="EventSink"/> objects</term>
  ///     <description>
  ///       To avoid address space bloat, the minimal number of required <see cref="EventSink"/> objects is managed.
  ///     </description>
  ///   </item>
  ///   <item>
  ///     <term>Non shareable <see cref="EventSink"/></term>
  ///     <description>
  ///       Unlike <see cref="IEventSourceInformation"/> oebjects, the <see cref="EventSink"/> objects are not shareable. Every time when 
  ///       a new <see cref="EventContext"/> needs access of an <see cref="IEventSourceInformation"/> object, an <see cref="EventSink"/>
  ///       object must be retrieved. But every <see cref="EventSink"/> object can serve more than one requesting observer (EventContext)
  ///     </description>
  ///   </item>
  ///   <item>
  ///     <term><see cref="IEventSourceInformation"/> object managing</term>
  ///     <description>
  ///       Designations and disposing of the <see cref="IEventSourceInformation"/> objects, 
  ///       are 'oversighted and managed' by the <see cref="EventSink"/> objects  
  ///     </description>
  ///   </item>
  /// </list>    
  /// </remarks>
  internal class AdvisedSinkManager
  {
    private IEventSinkServices eventSinkServices;
    /// <summary>
    /// Keyed by source object identity (or its own Equals), so all contexts observing the same
    /// source share one sink.
    /// </summary>
    private Dictionary<IEventSourceInformation, EventSink> eventSinks = new Dictionary<IEventSourceInformation, EventSink>();

    internal AdvisedSinkManager(IEventSinkServices eventSinkServices)
    {
      this.eventSinkServices = eventSinkServices;
    }

    internal EventSink GetEventSink(IEventSourceInformation eventSource, ContextId contextId)
    {
      EventSink eventSink = null;
      if (eventSource != null)
      {
        if (!eventSinks.TryGetValue(eventSource, out eventSink))
        {
          // COM sources and CLR sources need different sink types; the choice is made once when
          // the sink is first created.
          if (EventInfoProvider.IsComEventSource(eventSource))
            eventSink = new ComEventSink(eventSource, this.eventSinkServices);
          else
            eventSink = new ClrEventSink(eventSource, this.eventSinkServices);
          eventSinks.Add(eventSource, eventSink);
        }
        // Each call registers the context again, including for a sink that already exists;
        // CloseEventSource releases it.
        eventSink.AddContext(contextId);
      }
      return eventSink;
    }

    internal void CloseEventSource(EventSink eventSink, ContextId contextId)
    {
      // Read before the sink possibly drops its last context, so the dictionary key is still
      // available.
      IEventSourceInformation eventSource = eventSink.EventSource;
      // The shared sink is forgotten only once no context has events connected through it.
      if (eventSink.RemoveConnectedEventsForContext(contextId))
        eventSinks.Remove(eventSource);
    }
  }
}
