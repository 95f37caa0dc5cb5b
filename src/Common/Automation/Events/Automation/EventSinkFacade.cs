using System;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

using torneTec.Common.Automation;
using torneTec.Common.Automation.Events.Com;
using torneTec.Common.Automation.Events.Context;

namespace torneTec.Common.Automation.Events.Automation
{
  #region Class EventSinkFacade

  /// <summary>
  /// Base class for the <see cref="EventsAutomation"/> and <see cref="EventSourceAutomation"/> class.
  /// </summary>
  public class EventSinkFacade
  {
    /// <summary>
    /// Cleared by Close, so every public member calls EnsureAlive before touching it.
    /// </summary>
    private ConnectedEventSink eventSink;
    /// <summary>
    /// One invoker per facade; public members re-enter themselves through it when called off the
    /// STA thread.
    /// </summary>
    private STAInvoker staInvoker = new STAInvoker();


    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="eventSink">
    /// The underlying <see cref="ConnectedEventSink"/> object.
    /// </param>
    internal EventSinkFacade(ConnectedEventSink eventSink)
    {
      this.eventSink = eventSink;
    }


    /// <summary>
    /// The <see cref="STAInvoker"/> object.
    /// </summary>
    protected STAInvoker StaInvoker
    {
      get { return staInvoker; }
    }

    /// <summary>
    /// The <see cref="ConnectedEventSink"/> object.
    /// </summary>
    internal ConnectedEventSink EventSink
    {
      get { return eventSink; }
    }

    /// <summary>
    /// Disconnects the automation object from the underlaying <see cref="EventSink"/> object.
    /// </summary>
    internal virtual void Close()
    {
      // Only the reference is dropped; the sink itself is owned and closed by its
      // ConnectedEventSink.
      eventSink = null;
    }

    /// <summary>
    /// Checks if the associated EventSource object is gone.
    /// If so, an exception will be thrown to the client application.
    /// </summary>
    /// <exception cref="System.Runtime.InteropServices.COMException">
    /// The event source object the underlying <see cref="EventSink"/> object should be connected to does no
    /// longer exist.
    /// </exception>
    protected void EnsureAlive()
    {
      // A null sink means Close has run; a sink whose event source is gone is treated the same
      // way, so the client gets RPC_E_DISCONNECTED instead of a null reference.
      if (eventSink == null || eventSink.IsEventSourceClosed)
        throw new COMException(Resources.NonLocalizable.InternalErrors.EventSourceGone, Hresult.RPC_E_DISCONNECTED);
    }

    /// <summary>
    /// Retrieves the child nodes information from the underlying <see cref="EventSink"/> object.
    /// </summary>
    /// <see cref="EventSink.EventSource"/>
    protected IEventSourceInformations EventSourceChildren
    {
      get
      {
        // Sources that implement IEventSourceInformationEx filter their children by context name;
        // others expose one fixed child list.
        IEventSourceInformations children = null;
        IEventSourceInformationEx eventSourceInformationEx = eventSink.EventSource as IEventSourceInformationEx;
        if (eventSourceInformationEx != null)
          children = eventSourceInformationEx.RetrieveChildren(eventSink.EventContext.Name);
        else
          children = eventSink.EventSource.Children;
        return children;
      }
    }
  }

  #endregion


  #region Class EventsAutomation

  /// <summary>
  /// COM compatible automation facade for multiple events.
  /// </summary>
  [
     ComDefaultInterface(typeof(EventManagement.IEmEvents)),
     ClassInterface(ClassInterfaceType.None),
     ComVisible(true)
  ]
  public class EventsAutomation : EventSinkFacade, EventManagement.IEmEvents
  {
    /// <summary>
    /// Keyed by event name and filled once in the constructor, so the set of events is fixed for
    /// the life of the facade.
    /// </summary>
    private Dictionary<string, EventAutomation> events = new Dictionary<string, EventAutomation>();


    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="eventSink">
    /// The <see cref="ConnectedEventSink"/> object this automation object is installed for.
    /// </param>
    internal EventsAutomation(ConnectedEventSink eventSink)
      : base(eventSink)
    {
      // A null result from the provider leaves the collection empty rather than failing.
      IEventInfo[] eventInfos = eventSink.EventInfoProvider.GetEvents(eventSink.EventSource, eventSink.EventContext);
      if (eventInfos != null)
      {
        // Dictionary.Add throws on a repeated name, so the provider must not return two events
        // with the same name.
        foreach (IEventInfo info in eventInfos)
          events.Add(info.Name, new EventAutomation(eventSink, info.Name, info.ParameterNames));
      }
    }

    /// <summary>
    /// Disconnects the automation object from the underlaying <see cref="EventSink"/> object.
    /// </summary>
    internal override void Close()
    {
      // The base reference is cleared first so that EnsureAlive fails for this collection while
      // the children are being closed.
      base.Close();

      foreach (EventAutomation eventAutomation in events.Values)
        eventAutomation.Close();
    }


    #region IEmEvents

    /// <summary>
    /// The number of events in the collection.
    /// </summary>
    /// <exception cref="COMException">
    /// The associated event source object does no longer exist.
    /// this may occur if another automation object
    /// has deleted the event source object recently.
    /// </exception>
    public int Count
    {
      get
      {
        // Checked on the calling thread before marshalling, and again inside the recursive call on
        // the STA thread.
        this.EnsureAlive();
        if (StaInvoker.InvokeRequired)
        {
          // The delegate calls this same property; on the STA thread InvokeRequired is false, so
          // the recursion ends after one hop.
          STAInvoker.STACallWrapper<int> wrapper = delegate { return this.Count; };
          return StaInvoker.Call<int>(wrapper);
        }
        using (new AutomationFlag(true))
        {
          return events.Count;
        }
      }
    }

    /// <summary>
    /// Test if an object is part of the collection.
    /// </summary>
    /// <param name="name">
    /// The name of the event to be searched for.
    /// </param>
    /// <returns>
    /// True if an event with the specified name exists, otherwise false.
    /// </returns>
    /// <exception cref="COMException">
    /// The associated event source object does no longer exist.
    /// this may occur if another automation object
    /// has deleted the event source object recently.
    /// </exception>
    public bool Contains(String name)
    {
      this.EnsureAlive();
      bool result = false;
      if (StaInvoker.InvokeRequired)
      {
        STAInvoker.STACallWrapper<bool, String> wrapper = delegate(String eventName) { return this.Contains(eventName); };
        result = StaInvoker.Call<bool, String>(wrapper, name);
      }
      else
      {
        using (new AutomationFlag(true))
        {
          // A null name returns false instead of letting ContainsKey throw.
          if (name != null)
            result = events.ContainsKey(name);
        }
      }
      return result;
    }

    /// <summary>
    /// Support function to enable for each statements in a script language.
    /// </summary>
    /// <returns>
    /// The enumerator enumerating the contained events.
    /// </returns>
    /// <exception cref="COMException">
    /// The associated event source object does no longer exist.
    /// this may occur if another automation object
    /// has deleted the event source object recently.
    /// </exception>
    public IEnumerator GetEnumerator()
    {
      this.EnsureAlive();
      if (StaInvoker.InvokeRequired)
      {
        STAInvoker.STACallWrapper<IEnumerator> wrapper = delegate { return this.GetEnumerator(); };
        return StaInvoker.Call<IEnumerator>(wrapper);
      }
      using (new AutomationFlag(true))
      {
        // The enumerator wraps the live value collection, so it becomes invalid if the dictionary
        // changes while a script loops over it.
        return new EventsAutomationEnumerator(events.Values.GetEnumerator());
      }
    }

    /// <summary>
    /// Accesses the n-th object or a named object in the collection.
    /// </summary>
    /// <param name="index">
    /// The index (if applicable an integer) or the name.
    /// </param>
    /// <returns>
    /// The requested object.
    /// </returns>
    /// <exception cref="ArgumentException">
    /// The index type is invalid.
    /// </exception>
    /// <exception cref="IndexOutOfRangeException">
    /// The numeric index is out of range.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// The name is invalid.
    /// </exception>
    /// <exception cref="System.Runtime.InteropServices.COMException">
    /// The event source object the underlying <see cref="EventSink"/> object should be connected to does no
    /// longer exist.
    /// </exception>
    /// <remarks>
    /// This method is part of the implementation of the <see cref="EventManagement.IEmEvents"/> COM interface.
    /// </remarks>
    public EventManagement.IEmEvent Item(Object index)
    {
      this.EnsureAlive();
      // Checked before the thread switch so a null index fails with the same exception on every
      // thread.
      if (index == null)
        throw new ArgumentException(Resources.NonLocalizable.InternalErrors.InvalidIndexType);

      EventManagement.IEmEvent emEvent = null;
      if (StaInvoker.InvokeRequired)
      {
        STAInvoker.STACallWrapper<EventManagement.IEmEvent, Object> wrapper = delegate(Object eventIndex) { return this.Item(eventIndex); };
        emEvent = StaInvoker.Call<EventManagement.IEmEvent, Object>(wrapper, index);
      }
      else
      {
        using (new AutomationFlag(true))
        {
          // integral index position
          try
          {
            // Only a boxed Int32 unboxes here; other numeric types such as short or double throw
            // InvalidCastException and then fail the string cast too.
            int indexNr = (int)index;
            // Zero-based position in dictionary enumeration order; for 3 events, 0 to 2 are valid
            // and 3 throws.
            if (indexNr < 0 || indexNr >= events.Count)
              throw new IndexOutOfRangeException();

            IEnumerator enumerator = events.Values.GetEnumerator();
            enumerator.Reset();
            // Runs indexNr + 1 times, so index 0 moves once onto the first item.
            while (indexNr >= 0)
            {
              enumerator.MoveNext();
              indexNr--;
            }
            emEvent = (EventManagement.IEmEvent)enumerator.Current;
          }
          catch (InvalidCastException)
          {
            // Reached only when the index is not an int; the name lookup is case-sensitive,
            // following the dictionary's default comparer.
            try
            {
              //  index is the name to be searched for
              string indexName = (string)index;
              EventAutomation namedEvent;
              if (!events.TryGetValue(indexName, out namedEvent))
                throw new ArgumentOutOfRangeException();
              emEvent = namedEvent;
            }
            catch (InvalidCastException)
            {
              throw new ArgumentException(Resources.NonLocalizable.InternalErrors.InvalidIndexType);
            }
          }
        }
      }
      return emEvent;
    }

    #endregion
  }

  #endregion
}
