using System;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using torneTec.Common.Automation;
using torneTec.Common.Automation.Events.Context;

namespace torneTec.Common.Automation.Events.Automation
{
  #region Class EventSourcesAutomationEnumerator

  /// <summary>
  /// COM compatible enumerator for multiple <see cref="EventSourceAutomation"/> objects.
  /// </summary>
  /// <remarks>
  /// This class is used to automate the <see cref="EventSource"/> class.
  /// </remarks>
  [
    ClassInterface(ClassInterfaceType.None),
    ComVisible(true)
  ]
  public class EventSourcesAutomationEnumerator : System.Collections.IEnumerator
  {
    /// <summary>
    /// Creates the automation facade for each source as it is read, so Current may return a
    /// different wrapper instance for each source.
    /// </summary>
    private readonly EventContext eventContext;
    private IEnumerator eventSources;
    private STAInvoker staInvoker = new STAInvoker();


    #region New Members

    /// <summary>
    /// Constructor
    /// </summary>
    internal EventSourcesAutomationEnumerator(EventContext eventContext, IEnumerator eventSources)
    {
      this.eventContext = eventContext;
      this.eventSources = eventSources;
    }

    #endregion

    #region IEnumerator Members


    /// <summary>
    /// The item referenced by the current position in the collection.
    /// </summary>
    public object Current
    {
      get
      {
        // Each member marshals itself onto the STA thread and then runs the body there.
        if (staInvoker.InvokeRequired)
        {
          STAInvoker.STACallWrapper<object> wrapper = delegate { return this.Current; };
          return staInvoker.Call<object>(wrapper);
        }
        using (new AutomationFlag(true))
        {
          // A null source enumerator gives an empty sequence: MoveNext returns false and Reset
          // does nothing, but Current throws as it would past the end.
          if (eventSources == null)
            throw new System.InvalidOperationException();
          // The wrapped enumerator must yield IEventSourceInformation items, or this cast throws.
          IEventSourceInformation eventSource = (IEventSourceInformation)eventSources.Current;
          return eventContext.GetEventSourceAutomationFacade(eventSource);
        }
      }
    }

    /// <summary>
    /// Increments the item referenced by the current position in the collection.
    /// </summary>
    /// <returns>
    /// False if already at the end of the collection.
    /// </returns>
    public bool MoveNext()
    {
      if (staInvoker.InvokeRequired)
      {
        STAInvoker.STACallWrapper<bool> wrapper = delegate { return this.MoveNext(); };
        return staInvoker.Call<bool>(wrapper);
      }
      using (new AutomationFlag(true))
      {
        bool result = false;
        if (eventSources != null)
          result = eventSources.MoveNext();
        return result;
      }

    }

    /// <summary>
    /// Resets the internal current position to the position before the first item.
    /// </summary>
    public void Reset()
    {
      if (staInvoker.InvokeRequired)
      {
        STAInvoker.STACallWrapperVoid wrapper = delegate { this.Reset(); };
        staInvoker.Call(wrapper);
      }
      else
      {
        using (new AutomationFlag(true))
        {
          if (eventSources != null)
            eventSources.Reset();
        }
      }
    }

    #endregion
  }

  #endregion
}
