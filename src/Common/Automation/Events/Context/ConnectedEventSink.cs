/*
 * Keeps, for one event context, a tree of event sources and the events connected on each. Each
 * node is found by its integer id within its parent and holds named ConnectedEvent entries plus
 * child nodes. Nodes get the context, code services, event info and sinks through virtual members
 * that hand the call to the parent. Load builds nodes with no sink from XML, and CreateConnections
 * then resolves each id against the parent's live source, gets a sink and advises enabled events,
 * dropping unknown events and sources with a message. Editing works on a copy (CopyForEditing)
 * that CopyFromEditor later merges back and PruneEditorTree trims; closing and deleting cascade
 * down through the children.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel;
using System.Xml;

using torneTec.Common.Automation;
using torneTec.Common.Automation.Events;
using torneTec.Common.Automation.Events.Automation;
using torneTec.Common.Automation.Events.Sink;
using torneTec.Common.Automation.Events.Utils;
using torneTec.Common.Automation.Events.Manager;
using Messages = torneTec.AutomationEventServices.Messages;

namespace torneTec.Common.Automation.Events.Context
{
  #region ConnectedEventSink

  internal class ConnectedEventSink
  {
    /// <summary>
    /// A null parent marks the root node; the virtual members that delegate upward end at the
    /// nearest ancestor that overrides them.
    /// </summary>
    private readonly ConnectedEventSink parent;
    /// <summary>
    /// Null means the node is closed: EventSource and IsEventSourceClosed are derived from this
    /// field.
    /// </summary>
    private EventSink eventSink;
    /// <summary>
    /// The id of this source within its parent; it forms the last element of EventSourceKey.
    /// </summary>
    private int eventSourceId;
    /// <summary>
    /// Set when the source is removed or a non-root node is closed; Save then skips this node and
    /// its whole subtree.
    /// </summary>
    private bool isEventSourceDeleted;
    /// <summary>
    /// Created lazily by AutomationFacade and nulled by Close, OnEventSourceDeleting and
    /// OnEventSourceClosing, so the next access builds a new facade.
    /// </summary>
    private EventSourceAutomation automationFacade;

    // The id list (a path in the eventsource tree) uniquely identifing the event source inside its parents
    internal int[] EventSourceKey
    {
      // Built recursively: the root adds nothing and each descendant appends its own id, so root,
      // then child 3, then child 7 gives [3, 7].
      get
      {
        int[] path;
        if (parent == null)
          path = new int[0];
        else
        {
          // The keys of the ancestors of this event source (get it from the parent)
          int[] ancestorKeys = parent.EventSourceKey;
          path = new int[ancestorKeys.Length + 1];
          // Copy keys (path) of the parent
          ancestorKeys.CopyTo(path, 0);
          path[ancestorKeys.Length] = eventSourceId;
        }
        return path;
      }
    }

    // This total path packed into a single string (for error messages)
    private static string GetKeyString(int[] uniqueKey)
    {
      // Joins the ids with commas, so [3, 7] becomes "3,7"; a null or empty key gives an empty
      // string.
      string result = "";
      if (uniqueKey != null && uniqueKey.Length > 0)
      {
        StringBuilder builder = new StringBuilder(128);
        builder.Append(uniqueKey[0]);
        for (int i = 1; i < uniqueKey.Length; i++)
        {
          builder.Append(',');
          builder.Append(uniqueKey[i]);
        }
        result = builder.ToString();
      }
      return result;
    }


    // Test if the event source has been completely initialized.
    // Tests the event source reference and the event source key
    private static void TestValidEventSourceId(IEventSourceInformation eventSource, int eventSourceId)
    {
      // The source's UniqueKey must end with the requested id: keys [3, 7] pass for id 7 but throw
      // for id 3.
      if (eventSource == null)
        throw new ApplicationException(Properties.Resources.NoEventSourceInformation);
      // Get teh unique key of the event source. 
      int[] keys = eventSource.UniqueKey;
      // Test if key is valid
      if (keys == null || keys.Length == 0)
        throw new ApplicationException(Properties.Resources.NoEventSourceKey);
      // Test if this key identifies this event source
      if (eventSourceId != keys[keys.Length - 1])
        throw new ApplicationException(Properties.Resources.InvalidEventSourceKey);
    }

    internal bool IsEventSourceClosed
    {
      // A node loaded from XML but not yet connected is closed without being deleted, so closed
      // and deleted are tracked separately.
      get { return (EventSource == null); }
    }

    internal virtual EventContext EventContext
    {
      get
      {
        return parent.EventContext;
      }
    }
    protected EventSink EventSink
    {
      get { return eventSink; }
    }

    private bool IsEventSourceDeleted
    {
      get { return isEventSourceDeleted; }
    }

    internal EventSourceAutomation AutomationFacade
    {
      get
      {
        // Handing out the facade makes IsAutomated true, which keeps this node through
        // CopyFromEditor removals and PruneEditorTree.
        if (automationFacade == null)
        {
          automationFacade = new EventSourceAutomation(this);
        }
        return automationFacade;
      }
    }

    internal bool IsAutomated
    {
      // True when an automation facade has been handed out for this sink.
      get { return automationFacade != null; }
    }

    /// <summary>
    /// Null or empty gives the default; after trimming, "0" or "false" in any case gives false, and
    /// any other text, such as "no", gives true.
    /// </summary>
    private static bool ParseBooleanAttribute(string value, bool defaultValue)
    {
      bool result = defaultValue;
      if (!string.IsNullOrEmpty(value))
      {
        result = true;
        value = value.Trim();
        if (value == "0" || string.Compare(value, "false", true) == 0)
          result = false;
      }
      return result;
    }


    #region Connected Events Handling

    /// <summary>
    /// Connected events are keyed by event name and child nodes by their source id, so each name
    /// and each id appears only once per node.
    /// </summary>
    private Dictionary<string, ConnectedEvent> connectedEvents = new Dictionary<string, ConnectedEvent>();
    private Dictionary<int, ConnectedEventSink> connectedChildSinks = new Dictionary<int, ConnectedEventSink>();

    /// <summary>
    /// Builds a live node around an existing sink; used for copies and newly reached children.
    /// </summary>
    protected ConnectedEventSink(ConnectedEventSink parent, int eventSourceId, EventSink eventSink)
    {
      this.parent = parent;
      this.eventSink = eventSink;
      this.eventSourceId = eventSourceId;
    }

    /// <summary>
    /// Builds a node with no sink, used while loading XML and when copying a closed node.
    /// </summary>
    private ConnectedEventSink(ConnectedEventSink parent, int eventSourceId, bool isEventSourceDeleted)
    {
      this.parent = parent;
      this.eventSink = null;
      this.eventSourceId = eventSourceId;
      this.isEventSourceDeleted = isEventSourceDeleted;
    }

    /// <summary>
    /// The facade is closed first, so its EnsureAlive throws a COMException on later script calls;
    /// the children are then closed depth first and discarded.
    /// </summary>
    internal void Close()
    {
      if (automationFacade != null)
      {
        automationFacade.Close();
        automationFacade = null;
      }
      foreach (ConnectedEventSink childSink in connectedChildSinks.Values)
        childSink.Close();
      connectedChildSinks.Clear();
      // A non-root node releases its sink through the parent chain and marks itself deleted; the
      // root only unadvises and keeps its sink.
      if (parent != null)
      {
        CloseEventSource();
        isEventSourceDeleted = true;
      }
      else
        UnadviseAllEvents();
      // Clean up and discard the connected events
      connectedEvents.Clear();

    }

    private void CloseEventSource()
    {
      // Unadvising must happen before the sink is released, because UnadviseEvent needs EventSink
      // and UnadviseAllEvents skips closed nodes.
      UnadviseAllEvents();
      if (this.EventSink != null)
      {
        CloseEventSource(this.EventSink);
        this.eventSink = null;
      }
    }

    protected virtual void CloseEventSource(EventSink eventSink)
    {
      // Passes the sink up the tree until a node that overrides this member releases it.
      this.parent.CloseEventSource(eventSink);
    }

    internal void ConnectEvent(string eventName)
    {
      // Does nothing if the event is already connected. Otherwise it inserts a default handler
      // into the script, advises the event, records it and writes the new code; if DefineFunction
      // or AdviseEvent throws, the event is not recorded and the code stays unchanged.
      ConnectedEvent connectedEvent = null;
      if (!connectedEvents.TryGetValue(eventName, out connectedEvent))
      {
        try
        {
          connectedEvent = new ConnectedEvent(this, eventName);

          string code = this.EventContext.Code;
          string eol = StringUtils.GetEndOfLineMarker(code);
          string functionCode = connectedEvent.DefaultHandlerCode;
          // The default handler is converted to the script's own line end marker so the inserted
          // function matches the surrounding text.
          if (eol != StringUtils.WindowsEolMarker)
            functionCode = functionCode.Replace(StringUtils.WindowsEolMarker, eol);
          string newCode;
          CodeServices.DefineFunction(code, connectedEvent.FunctionName, functionCode, out newCode);

          AdviseEvent(eventName);

          connectedEvents.Add(eventName, connectedEvent);

          this.EventContext.SetCodeViaAutomation(newCode);
        }
        finally
        {
          // Runs even when a step throws, so listeners are told of the change in every case.
          this.EventContext.OnEventContextModified();
        }
      }
    }

    internal void DisconnectEvent(string eventName)
    {
      ConnectedEvent connectedEvent = null;
      if (connectedEvents.TryGetValue(eventName, out connectedEvent))
      {
        try
        {
          string newCode;
          // The handler is redefined with null code and the resulting text replaces the script
          // after the event is removed and unadvised.
          CodeServices.DefineFunction(this.EventContext.Code, connectedEvent.FunctionName, null, out newCode);

          connectedEvents.Remove(eventName);

          UnadviseEvent(eventName);

          this.EventContext.SetCodeViaAutomation(newCode);
        }
        finally
        {
          this.EventContext.OnEventContextModified();
        }
      }
    }

    #endregion

    #region Editing Handling

    /// <summary>
    /// Copies the structure of this sink for editing purposes 
    /// </summary>
    /// <param name="parent">
    /// The parent sink of the copy
    /// </param>
    internal ConnectedEventSink CopyForEditing(ConnectedEventSink parent)
    {
      ConnectedEventSink result;
      // A closed node is copied without events or children; an open node shares the same sink and
      // copies its events and children recursively.
      if (IsEventSourceClosed)
        result = new ConnectedEventSink(parent, eventSourceId, IsEventSourceDeleted);
      else
      {
        result = new ConnectedEventSink(parent, eventSourceId, EventSink);
        result.CopyChildrenForEditing(this);
      }
      return result;
    }


    /// <summary>
    /// Copy only the connected events and children of this sink for editing purposes.
    /// </summary>
    /// <param name="sourceSink">
    /// The connected events and children will be copied from this sink.
    /// </param>
    protected void CopyChildrenForEditing(ConnectedEventSink sourceSink)
    {
      // Each event copy is bound to the new node as its owner.
      foreach (KeyValuePair<string, ConnectedEvent> pair in sourceSink.connectedEvents)
        this.connectedEvents.Add(pair.Key, pair.Value.CopyForEditing(this));
      foreach (KeyValuePair<int, ConnectedEventSink> pair in sourceSink.connectedChildSinks)
        this.connectedChildSinks.Add(pair.Key, pair.Value.CopyForEditing(this));
    }

    internal void ClearErrors()
    {
      foreach (ConnectedEvent connectedEvent in connectedEvents.Values)
        connectedEvent.ClearError();
      foreach (ConnectedEventSink childSink in connectedChildSinks.Values)
        childSink.ClearErrors();
    }

    /// <summary>
    /// Copies the data (connected events with handler code, enabling and disabling) from the
    /// event source tree used for editing.
    /// </summary>
    /// <param name="sourceSink">
    /// The sink of the source tree.
    /// </param>
    /// <returns>
    /// True if the data has been changed.
    /// </returns>
    protected bool CopyFromEditor(ConnectedEventSink sourceSink)
    {
      bool changed = false;

      // Nothing is merged into a closed node. Removals are gathered in lists first, because
      // changing a Dictionary while enumerating it throws.
      if (!this.IsEventSourceClosed)
      {
        // Check events
        //   remove events
        List<string> eventNames = new List<string>();
        foreach (string eventName in connectedEvents.Keys)
        {
          if (!sourceSink.connectedEvents.ContainsKey(eventName))
          {
            eventNames.Add(eventName);
            changed = true;
          }
        }
        foreach (string eventName in eventNames)
        {
          connectedEvents.Remove(eventName);
          this.UnadviseEvent(eventName);
        }
        // update events
        foreach (KeyValuePair<string, ConnectedEvent> pair in sourceSink.connectedEvents)
        {
          ConnectedEvent connectedEvent = null;
          if (!connectedEvents.TryGetValue(pair.Key, out connectedEvent))
          {
            // Events new to this tree take their function name, not-found flag and enabled state
            // from the editor's copy.
            connectedEvent = new ConnectedEvent(this, pair.Key, pair.Value.FunctionName, pair.Value.FunctionNotFound, pair.Value.Enabled);
            connectedEvents.Add(pair.Key, connectedEvent);
            changed = true;
          }
          // The call comes before `|| changed` so it always runs; the other order would skip the
          // copy once a change had been found.
          changed = connectedEvent.CopyFromEditor(pair.Value) || changed;
          // Advising follows the merged state: enabled events without errors are advised and all
          // others unadvised.
          if (connectedEvent.Enabled && !connectedEvent.HasError)
            AdviseEvent(connectedEvent.EventName);
          else
            this.UnadviseEvent(connectedEvent.EventName);
        }
        // Check children (remove nonexisting sinks)
        {
          List<int> sinksToBeDisconnected = new List<int>();
          foreach (int eventSourceId in connectedChildSinks.Keys)
          {
            // Nodes with an automation facade are kept even if the editor dropped them, because
            // scripts may still hold that facade.
            if (!connectedChildSinks[eventSourceId].IsAutomated &&
              !sourceSink.connectedChildSinks.ContainsKey(eventSourceId))
            {
              sinksToBeDisconnected.Add(eventSourceId);
              changed = true;
            }
          }
          foreach (int eventSourceId in sinksToBeDisconnected)
          {
            connectedChildSinks[eventSourceId].Close();
            connectedChildSinks.Remove(eventSourceId);
          }
          // Check new sinks
          foreach (KeyValuePair<int, ConnectedEventSink> pair in sourceSink.connectedChildSinks)
          {
            ConnectedEventSink childSink = null;
            if (!connectedChildSinks.TryGetValue(pair.Key, out childSink))
            {
              // A child new to this tree shares the editor's sink for that source.
              childSink = new ConnectedEventSink(this, pair.Key, pair.Value.EventSink);
              connectedChildSinks.Add(pair.Key, childSink);
              changed = true;
            }
            changed = childSink.CopyFromEditor(pair.Value) || changed;
          }
        }
      }
      return changed;
    }

    /// <summary>
    /// Removes all connected sinks that do not have any connected events or sources.
    /// </summary>
    /// <returns>
    /// True if this sink should be removed from its parents list of connected sinks.
    /// </returns>
    protected bool PruneEditorTree()
    {
      // Works bottom up, so a parent sees its children already pruned. A node asks to be removed
      // only if it has no events or children, is still open and has no facade.
      List<int> sinksToBeRemoved = new List<int>();
      foreach (KeyValuePair<int, ConnectedEventSink> pair in connectedChildSinks)
      {
        if (pair.Value.PruneEditorTree())
          sinksToBeRemoved.Add(pair.Key);
      }
      foreach (int eventSourceId in sinksToBeRemoved)
        connectedChildSinks.Remove(eventSourceId);

      // Check if this sink has anything connected.
      return (connectedEvents.Count == 0 && connectedChildSinks.Count == 0 && !this.IsEventSourceClosed && !this.IsAutomated);
    }

    /// <summary>
    /// Sets the enabled state of an event connection.
    /// </summary>
    /// <remarks>
    /// The duty of this function is to make (un)advising as consistent and (multi-thread) safe as possible.
    /// </remarks>
    /// <param name="connectedEvent">
    /// The <see cref="ConnectedEvent">event connection</see> whose enabling should be set.
    /// </param>
    /// <param name="enabled">
    /// True if the event is to be enabled, otherwise false. 
    /// </param>
    internal void SetEventEnabledViaAutomation(ConnectedEvent connectedEvent, bool enabled)
    {
      // The error is cleared on every call, but advising and the modified notice happen only when
      // the enabled state actually changes.
      connectedEvent.ClearError();
      if (connectedEvent.Enabled != enabled)
      {
        connectedEvent.Enabled = enabled;
        if (enabled)
          this.AdviseEvent(connectedEvent.EventName);
        else
          this.UnadviseEvent(connectedEvent.EventName);

        this.EventContext.OnEventContextModified();
      }
    }
    #endregion


    internal void Load(XmlReader reader, int[] uniqueKey, int index)
    {
      // A null key means the events are read and discarded, so the reader still moves past them.
      bool ignoreEvents = (uniqueKey == null);
      isEventSourceDeleted = false;

      // The key is walked one id per level: for [3, 7] the root passes to child 3 at index 1,
      // which passes to child 7 at index 2, equal to the length, where the events are read.
      if (ignoreEvents || index >= uniqueKey.Length)
      {
        while (reader.IsStartElement(EventContext.EventTag))
        {
          if (!ignoreEvents)
          {
            // A bad event element is reported and skipped, so the events after it still load.
            // Missing names, duplicate names and missing function names are rejected here.
            try
            {
              string theName = reader.GetAttribute(EventContext.NameAttr);
              if (theName == null)
                throw new XmlException(Properties.Resources.EventsFileErrNoEventName);
              if (connectedEvents.ContainsKey(theName))
                throw new XmlException(Properties.Resources.EventsFileErrDuplicateEventName);
              string theFunctionName = reader.GetAttribute(EventContext.FunctionAttr);
              if (theFunctionName == null)
                throw new XmlException(Properties.Resources.EventsFileErrNoFunctionName);
              string theFunctionNotFoundString = reader.GetAttribute(EventContext.NoFunctionAttr);
              string theEnabledString = reader.GetAttribute(EventContext.EnabledAttr);
              bool functionNotFound = ParseBooleanAttribute(theFunctionNotFoundString, false);
              bool theEnabled = ParseBooleanAttribute(theEnabledString, true);

              ConnectedEvent connectedEvent = new ConnectedEvent(this, theName, theFunctionName, functionNotFound, theEnabled); 
              connectedEvents.Add(theName, connectedEvent);
            }
            catch (Exception error)
            {
              EventContext eventContext = this.EventContext;
              eventContext.MessageHandler.SubmitAndForgetMessage(
                new Messages.EventsFileFormatError(eventContext.DisplayName, error.Message));
            }
          }
          // An empty element is consumed by ReadStartElement alone; a non-empty one also needs its
          // end tag read.
          bool isEmpty = reader.IsEmptyElement;
          reader.ReadStartElement();
          if (!isEmpty)
            reader.ReadEndElement();
        }
        return;
      }

      int targetId = uniqueKey[index];
      ConnectedEventSink connectedEventSink = null;
      if (!connectedChildSinks.TryGetValue(targetId, out connectedEventSink))
      {
        // Missing nodes on the path are created without a sink; CreateConnections attaches them
        // later.
        connectedEventSink = new ConnectedEventSink(this, targetId, false);
        connectedChildSinks.Add(targetId, connectedEventSink);
      }
      connectedEventSink.Load(reader, uniqueKey, index + 1);
    }

    internal void Save(XmlWriter writer)
    {
      if (!this.IsEventSourceDeleted)
      {
        if (connectedEvents.Count > 0)
        {
          // Only nodes with events write a Source element with their full key, such as "3,7";
          // children are written afterwards as siblings, not nested inside it.
          writer.WriteStartElement(EventContext.SourceTag);
          string keyString = GetKeyString(EventSourceKey);
          writer.WriteAttributeString(EventContext.KeyAttr, keyString);
          foreach (ConnectedEvent connectedEvent in connectedEvents.Values)
            connectedEvent.Save(writer);
          writer.WriteEndElement();
        }
        foreach (ConnectedEventSink childSink in connectedChildSinks.Values)
        {
          childSink.Save(writer);
        }
      }
    }

    internal bool CreateConnections()
    {
      bool result = true;
      IEventSourceInformation eventSource = null;

      // The root keeps its current sink. Other nodes look up their id in the parent's live source,
      // and only an exception from that lookup makes the result false.
      if (this.parent != null && this.parent.EventSource != null)
      {
        try
        {
          eventSource = this.parent.EventSource.GetSourceInfoByID(eventSourceId);
        }
        catch (Exception)
        {
          eventSource = null;
          result = false;
        }
        // Called even when the lookup failed, with a null source.
        eventSink = this.GetEventSink(eventSource);
      }
      if (result)
      {
        isEventSourceDeleted = false;

        eventSource = this.EventSource;
        if (eventSource != null)
        {
          IEventInfoProvider eventInfoProvider = this.EventInfoProvider;
          List<string> eventNamesToBeRemoved = new List<string>();
          foreach (KeyValuePair<string, ConnectedEvent> pair in connectedEvents)
          {
            string eventName = pair.Key;
            // Events the provider no longer knows are removed and reported; known events are
            // advised only if enabled.
            IEventInfo eventInfo = eventInfoProvider.GetEvent(eventSource, eventName);
            if (eventInfo != null)
            {
              if (pair.Value.Enabled)
                AdviseEvent(eventName);
            }
            else
              eventNamesToBeRemoved.Add(eventName);
          }
          if (0 < eventNamesToBeRemoved.Count)
          {
            EventContext eventContext = this.EventContext;
            eventContext.OnEventContextModified();
            foreach (string eventName in eventNamesToBeRemoved)
            {
              connectedEvents.Remove(eventName);
              eventContext.MessageHandler.SubmitAndForgetMessage(
                new Messages.UnknownEvent(eventName, eventContext.Name));
            }
          }
        }
        // Now check the downstream EventSink objects.
        {
          List<int> idsToBeRemoved = new List<int>();
          foreach (KeyValuePair<int, ConnectedEventSink> pair in connectedChildSinks)
          {
            // A child returning false is removed and reported with its path.
            if (!pair.Value.CreateConnections())
              idsToBeRemoved.Add(pair.Key);
          }
          if (0 < idsToBeRemoved.Count)
          {
            EventContext eventContext = this.EventContext;
            eventContext.OnEventContextModified();
            foreach (int id in idsToBeRemoved)
            {
              // The path is read before removal and reported as text, for example "3,7".
              int[] path = connectedChildSinks[id].EventSourceKey;
              connectedChildSinks.Remove(id);
              string idPath = GetKeyString(path);

              eventContext.MessageHandler.SubmitAndForgetMessage(
                new Messages.UnknownEventSourceKey(idPath, eventContext.Name));
            }
          }
        }
      }
      return result;
    }

    protected virtual EventSink GetEventSink(IEventSourceInformation eventSource)
    {
      return this.parent.GetEventSink(eventSource);
    }

    internal virtual IEventInfoProvider EventInfoProvider
    {
      get
      {
        return parent.EventInfoProvider;
      }
    }
    internal virtual IEventCodeServices CodeServices
    {
      get
      {
        return parent.CodeServices;
      }
    }

    internal void OnEventSourceDeleting()
    {
      // The facade is closed in every case. Children are notified before this node releases its
      // sink, and a node already deleted is left alone.
      if (automationFacade != null)
      {
        automationFacade.Close();
        automationFacade = null;
      }
      if (!IsEventSourceDeleted)
      {
        foreach (ConnectedEventSink childSink in connectedChildSinks.Values)
          childSink.OnEventSourceDeleting();
        this.CloseEventSource();
        this.isEventSourceDeleted = true;
      }
    }

    internal void OnEventSourceClosing()
    {
      // Like OnEventSourceDeleting, but keyed on the closed state, and it does not mark the node
      // deleted, so Save still writes its events.
      if (automationFacade != null)
      {
        automationFacade.Close();
        automationFacade = null;
      }
      if (!IsEventSourceClosed)
      {
        foreach (ConnectedEventSink childSink in connectedChildSinks.Values)
          childSink.OnEventSourceClosing();
        this.CloseEventSource();
      }
    }

    internal void OnEventSourceAdded(IEventSourceInformation newEventSource)
    {
      // Only a closed node is reconnected; open nodes and the children are not touched here.
      if (IsEventSourceClosed)
      {
        // Only enabled events are advised again, as in CreateConnections.
        this.eventSink = GetEventSink(newEventSource);
        this.isEventSourceDeleted = false;
        foreach (KeyValuePair<string, ConnectedEvent> pair in connectedEvents)
          if (pair.Value.Enabled)
            AdviseEvent(pair.Key);
      }
    }

    internal string OnEventSourceNameChanged(string code)
    {
      // The code text is passed through each event in turn, and each returns the text the next one
      // receives.
      foreach (ConnectedEvent connectedEvent in connectedEvents.Values)
        code = connectedEvent.OnEventSourceNameChanged(code);
      return code;
    }

    private void AdviseEvent(string eventName)
    {
      // The context id is passed along because one sink can serve several contexts.
      this.EventSink.AdviseEvent(eventName, this.EventContext.Id);
    }

    private void UnadviseEvent(string eventName)
    {
      this.EventSink.UnadviseEvent(eventName, this.EventContext.Id);
    }

    internal void UnadviseAllEvents()
    {
      // Children are unadvised first; closed nodes are skipped, since unadvising needs a sink.
      if (!IsEventSourceClosed)
      {
        foreach (ConnectedEventSink childSink in connectedChildSinks.Values)
          childSink.UnadviseAllEvents();

        foreach (string eventName in connectedEvents.Keys)
          this.UnadviseEvent(eventName);
      }
    }

    internal string EventHandlerBaseName
    {
      get
      {
        StringBuilder result = new StringBuilder(128);
        IEventSourceInformation eventSource = EventSource;
        // Walks from this source up through its parents, putting each name in front, so a source
        // "Button" under "Form" gives "On_Form_Button_".
        while (eventSource != null)
        {
          result.Insert(0, "_");
          result.Insert(0, eventSource.Name);
          eventSource = eventSource.Parent;
        }
        result.Insert(0, "On_");
        return result.ToString();
      }
    }


    internal IEventSourceInformation EventSource
    {
      get
      {
        if (EventSink != null)
          return EventSink.EventSource;
        return null;
      }
    }

    #region Manage Connections

    internal void DeleteConnectedEvent(ConnectedEvent eventToBeDeleted)
    {
      // Only removes the entry; it neither unadvises the event nor changes the code.
      connectedEvents.Remove(eventToBeDeleted.EventName);
    }

    internal ConnectedEvent GetEventConnection(string eventName)
    {
      ConnectedEvent result = null;
      connectedEvents.TryGetValue(eventName, out result);
      return result;
    }

    internal ConnectedEvent CreateEventConnection(string eventName)
    {
      ConnectedEvent result = null;
      // Returns the existing entry or records a new one without advising it or adding code.
      if (!connectedEvents.TryGetValue(eventName, out result))
      {
        result = new ConnectedEvent(this, eventName);
        connectedEvents.Add(eventName, result);
      }
      return result;
    }

    internal ConnectedEventSink GetChildEventSink(int id)
    {
      ConnectedEventSink result = null;
      connectedChildSinks.TryGetValue(id, out result);
      return result;
    }

    internal ConnectedEventSink CreateChildEventSink(int id)
    {
      ConnectedEventSink result = null;
      // This node must be open, since its EventSource is used to look up the id. An existing
      // closed child is reconnected; otherwise a new child is added. TestValidEventSourceId throws
      // before either case changes any state.
      if (connectedChildSinks.TryGetValue(id, out result))
      {
        if (result.IsEventSourceClosed)
        {
          IEventSourceInformation eventSource = this.EventSource.GetSourceInfoByID(id);
          TestValidEventSourceId(eventSource, id);
          result.eventSink = GetEventSink(eventSource);
          result.isEventSourceDeleted = false;
        }
      }
      else
      {
        IEventSourceInformation eventSource = this.EventSource.GetSourceInfoByID(id);
        TestValidEventSourceId(eventSource, id);
        result = new ConnectedEventSink(this, id, GetEventSink(eventSource));
        connectedChildSinks.Add(id, result);
      }

      return result;
    }

    #endregion

  }

  #endregion
}
