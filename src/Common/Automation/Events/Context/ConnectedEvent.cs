using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace torneTec.Common.Automation.Events.Context
{
  /// <summary>
  /// one event of an event source with a handler connected
  /// </summary>
  internal class ConnectedEvent : IEventConnection
  {
    #region Properties
    /// <summary>
    /// if the event can/should be invoked
    /// </summary>
    internal bool MayInvoke
    {
      // A handler runs only while it is enabled, has no recorded error and its function exists in
      // the code.
      get { return Enabled && !HasError && !FunctionNotFound; }
    }

    /// <summary>
    /// the code of the event handler of this event
    /// </summary>
    internal string Code
    {
      get
      {
        return this.owner.CodeServices.GetFunctionDefinition(this.owner.EventContext.Code, FunctionName);
      }

      set
      {
        EventContext context = this.owner.EventContext;
        string newContextCode;
        // The function is defined in the current context code, and the result is written back
        // through SetCodeViaAutomation.
        this.owner.CodeServices.DefineFunction(context.Code, FunctionName, value, out newContextCode);
        context.SetCodeViaAutomation(newContextCode);
      }
    }
    #endregion

    #region Operations

    /// <summary>
    /// create a copy of this ConnectedEvent suitable for editing
    /// </summary>
    internal ConnectedEvent CopyForEditing(ConnectedEventSink owner)
    {
      ConnectedEvent copy = new ConnectedEvent(owner, this.EventName, this.FunctionName, this.FunctionNotFound, this.Enabled);
      // Error state is copied across for display, but CopyFromEditor always clears the error
      // rather than copying it back.
      copy.hasError = this.hasError;
      copy.lastError = this.lastError;
      return copy;
    }

    /// <summary>
    /// updates an original ConnectedEvent from a copy after editing
    /// </summary>
    /// <param name="sourceEvent">edited copy</param>
    /// <returns>true -> settings updated</returns>
    internal bool CopyFromEditor(ConnectedEvent sourceEvent)
    {
      bool updated = false;
      if (this.FunctionNotFound != sourceEvent.FunctionNotFound)
      {
        this.FunctionNotFound = sourceEvent.FunctionNotFound;
        updated = true;
      }

      if (this.Enabled != sourceEvent.Enabled)
      {
        this.Enabled = sourceEvent.Enabled;
        updated = true;
      }

      // Clearing the error does not count as an update in the return value.
      this.ClearError();

      return updated;
    }
    #endregion

    #region Internal methods
    /// <summary>
    /// Construct new ConnectedEvent.
    /// </summary>
    /// <param name="owner">owning ConnectedEventSink</param>
    /// <param name="eventName">name of event</param>
    internal ConnectedEvent(ConnectedEventSink owner, string eventName)
    {
      this.owner = owner;
      this.eventName = eventName;
      // The handler name is the owner's base name plus the event name, encoded to be a valid
      // identifier.
      this.functionName = EncodeFunctionName(owner.EventHandlerBaseName + eventName);
      this.functionNotFound = false;
      this.enabled = true;
    }

    /// <summary>
    /// Construct new ConnectedEvent for restore functions
    /// </summary>
    /// <param name="owner">owning ConnectedEventSink</param>
    /// <param name="eventName">name of event</param>
    /// <param name="functionName">name of function</param>
    /// <param name="functionNotFound">indicates function found</param>
    /// <param name="enabled">indicates enabled</param>
    internal ConnectedEvent(ConnectedEventSink owner, string eventName, string functionName, bool functionNotFound, bool enabled)
    {
      this.owner = owner;
      this.eventName = eventName;
      // Restored names are encoded again; names already made of letters, digits and underscores
      // stay unchanged.
      this.functionName = EncodeFunctionName(functionName);
      this.functionNotFound = functionNotFound;
      this.enabled = enabled;
    }

    /// <summary>
    /// Name of associated event.
    /// </summary>
    internal string EventName { get { return this.eventName; }}

    /// <summary>
    /// save component to xml file
    /// </summary>
    /// <param name="writer">The xml writer.</param>
    internal void Save(XmlWriter writer)
    {
      writer.WriteStartElement(EventContext.EventTag);
      writer.WriteAttributeString(EventContext.NameAttr, EventName);
      writer.WriteAttributeString(EventContext.FunctionAttr, FunctionName);
      // Flags are written as "1" or "0".
      writer.WriteAttributeString(EventContext.NoFunctionAttr, FunctionNotFound ? "1" : "0");
      writer.WriteAttributeString(EventContext.EnabledAttr, this.enabled ? "1" : "0");
      writer.WriteEndElement();
    }

    /// <summary>
    /// Mark error.
    /// </summary>
    /// <param name="errorText">last error with invoking event handler</param>
    internal void SetError(string errorText)
    {
      this.hasError = true;
      this.lastError = errorText;
    }

    /// <summary>
    /// generates new function name for new name or id of event source
    /// </summary>
    internal string OnEventSourceNameChanged(string code)
    {
      string newFunctionName = EncodeFunctionName(owner.EventHandlerBaseName + EventName);
      // Only whole words are replaced, so longer identifiers that contain the old name stay.
      code = Regex.Replace(code, @"\b" + Regex.Escape(FunctionName) + @"\b", newFunctionName);
      this.functionName = newFunctionName;
      return code;
    }

    /// <summary>
    /// encode functionName with invalid characters
    /// </summary>
    /// <param name="functionName"></param>
    /// <returns>modified string if necessary</returns>
    private string EncodeFunctionName(string functionName)
    {
      StringBuilder builder = new StringBuilder(functionName.Length);
      char[] buf = new char[1];
      for (int i = 0; i < functionName.Length; i++)
      {
        char c = functionName[i];
        if (('A' <= c && 'Z' >= c)
          || ('a' <= c && 'z' >= c)
          || ('0' <= c && '9' >= c)
          || '_' == c)
        {
          builder.Append(c);
        }
        else
        {
          buf[0] = c;
          // Any other character becomes its UTF-16 big-endian bytes in hex, e.g. '.' becomes
          // "002e" and a space "0020".
          byte[] bytes = Encoding.BigEndianUnicode.GetBytes(buf);
          for (int j = 0; j < bytes.Length; j++)
          {
            builder.AppendFormat("{0:x2}", bytes[j]);
          }
        }
      }
      return builder.ToString();
    }
    #endregion

    #region Public methods
    /// <summary>
    /// Gets the default handler code.
    /// </summary>
    /// <value>The default handler code.</value>
    public string DefaultHandlerCode
    {
      get
      {
        string code = "";
        if (this.owner.EventSource != null)
        {
          string helpText = string.Empty;
          // With no parameters, the signature stays empty and the docstring shows "None".
          string parameterNames = "None";
          string signature = string.Empty;
          IEventInfo eventInfo = this.owner.EventInfoProvider.GetEvent(this.owner.EventSource, this.eventName);
          if (eventInfo != null)
          {
            helpText = eventInfo.HelpText;
             string[] names = eventInfo.ParameterNames;
            if (names != null && names.Length > 0)
            {
              signature = string.Join(", ", names);
              parameterNames = signature;
            }
          }

          // Produces a Python 2 stub: {0} is the function name, {1} the signature, {2} the
          // parameters shown in the docstring and {3} the help text.
          string codeFormat = "def {0}({1}):\r\n    \"\"\"\r\n    Syntax : {0}\r\n    Purpose: {3}\r\n    Parameters: {2}\r\n    \"\"\"\r\n    print \"{0} \"\r\n";
          code = string.Format(codeFormat, FunctionName, signature, parameterNames, helpText);
        }
        return code;
      } // get
    } // DefaultHandlerCode

    /// <summary>
    /// delete context
    /// </summary>
    public void Delete()
    {
      this.owner.DeleteConnectedEvent(this);
    }
    /// <summary>
    /// Enabled.
    /// </summary>
    public bool Enabled
    {
      get
      { return enabled; }

      set
      { enabled = value; }
    }

    /// <summary>
    /// Function name.
    /// </summary>
    public string FunctionName
    {
      get
      { return functionName; }
    }

    /// <summary>
    /// Error flag.
    /// </summary>
    public bool HasError
    {
      get
      { return hasError; }
    }

    /// <summary>
    /// Last error.
    /// </summary>
    public string LastError
    {
      get
      { return lastError; }
    }

    /// <summary>
    /// clear the error state of the event
    /// </summary>
    public void ClearError()
    {
      this.hasError = false;
      this.lastError = "";
    }

    /// <summary>
    /// Handler function missing.
    /// </summary>
    public bool FunctionNotFound
    {
      get
      { return functionNotFound; }

      set
      { functionNotFound = value; }
    }
    #endregion

    #region Data
    /// <summary>
    /// owning ConnectedEventSink
    /// </summary>
    readonly ConnectedEventSink owner;

    /// <summary>
    /// Name of event. (Event that is sinked.)
    /// </summary>
    readonly private string eventName;

    /// <summary>
    /// Was event handler invoked with error?
    /// </summary>
    private bool hasError;

    /// <summary>
    /// handler function not found in code
    /// </summary>
    private bool functionNotFound;

    /// <summary>
    /// the name of the pyhton function to invoke
    /// </summary>
    string functionName = "";

    /// <summary>
    /// ConnectedEvent invoked.
    /// </summary>
    private bool enabled = true;

    /// <summary>
    /// Last error.
    /// </summary>
    private string lastError = "";
    #endregion
  }
}
