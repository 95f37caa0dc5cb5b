using torneTec.Common.Automation.Events.Sink;
using torneTec.Common.Configuration;

namespace torneTec.Common.Automation.Events.Context
{
  /// <summary>
  /// EventSink with toplevel capabilities
  /// </summary>
  internal class ConnectedEventSinkRoot: ConnectedEventSink
  {
    /// <summary>
    /// Event context.
    /// </summary>
    internal override EventContext EventContext
    {
      get { return this.eventContext; }
    }

    /// <summary>
    /// Initializes a new instance of the ConnectedEventSinkRoot class.
    /// </summary>
    /// <param name="eventContext">The event context.</param>
    /// <param name="eventInfoProvider">The event info provider.</param>
    /// <param name="codeServices">The code services.</param>
    /// <param name="eventSink">The event sink.</param>
    public ConnectedEventSinkRoot(EventContext eventContext, IEventInfoProvider eventInfoProvider, IEventCodeServices codeServices, EventSink eventSink)
      : base(null, 0, eventSink)
    {
      this.eventContext = eventContext;
      this.eventInfoProvider = eventInfoProvider;
      this.codeServices = codeServices;
    }

    /// <summary>
    /// create a copy of sink root and children suitable for editing
    /// </summary>
    internal ConnectedEventSinkRoot CopyForEditing(EventContext eventContext)
    {
      // The copy shares the info provider, code services and event sink with this root, but uses
      // the context passed in.
      ConnectedEventSinkRoot copy = new ConnectedEventSinkRoot(eventContext, EventInfoProvider, CodeServices, EventSink);
      copy.CopyChildrenForEditing(this);
      return copy;
    }

    /// <summary>
    /// update event sink from edited event sink
    /// </summary>
    /// <param name="sourceSink">The source sink.</param>
    internal bool CopyFromEditor(ConnectedEventSinkRoot sourceSink)
    {
      // The edited tree is pruned before the base copy runs, so pruned nodes are never copied
      // back.
      sourceSink.PruneEditorTree();
      return base.CopyFromEditor(sourceSink);
    }

    /// <summary>
    /// Event info provider.
    /// </summary>
    internal override IEventInfoProvider EventInfoProvider
    {
      get { return this.eventInfoProvider; }
    }

    /// <summary>
    /// Event code services.
    /// </summary>
    internal override IEventCodeServices CodeServices
    {
      get { return this.codeServices; }
    }

    #region protected virtual methods template handling
    /// <summary>
    /// get event sink from event context
    /// </summary>
    /// <param name="eventSource">eventSource to get an event sink for</param>
    /// <returns>event sink</returns>
    protected override EventSink GetEventSink(IEventSourceInformation eventSource)
    {
      // Sink lookup and closing go through the context so sinks stay owned by it.
      return this.eventContext.GetEventSink(eventSource);
    }

    /// <summary>
    /// close an event source
    /// </summary>
    /// <param name="eventSink">eventSink to close</param>
    protected override void CloseEventSource(EventSink eventSink)
    {
      this.eventContext.CloseEventSource(eventSink);
    }
    #endregion
    #region Fields

    /// <summary>
    /// code of context
    /// </summary>
    private readonly EventContext eventContext;

    /// <summary>
    /// queries detail of events
    /// </summary>
    private readonly IEventInfoProvider eventInfoProvider;

    /// <summary>
    /// maintains code in editor and on sink list
    /// </summary>
    private readonly IEventCodeServices codeServices;

    #endregion
  }
}
