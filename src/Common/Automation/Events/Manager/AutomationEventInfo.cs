/*
 * Holds one event's name, parameter names and help text, read through IEventInfo and never changed
 * after construction.
 */
namespace torneTec.Common.Automation.Events.Manager
{
    class AutomationEventInfo : IEventInfo
    {
        string name;
        string[] parameterNames;
        string helpText;

        public AutomationEventInfo(string name, string[] parameterNames, string helpText)
        {
            this.name = name;
            // Null inputs become an empty array and an empty string, so ParameterNames and
            // HelpText never return null; the name is stored as given, even if null.
            if (parameterNames == null)
            {
                parameterNames = new string[0];
            }
            this.parameterNames = parameterNames;
            if (helpText == null)
            {
                helpText = "";
            }
            this.helpText = helpText;

        }
        #region IEventInfo Members

        public string Name
        {
            get { return this.name; }
        }

        public string[] ParameterNames
        {
            get { return this.parameterNames; }
        }

        public string HelpText
        {
            get { return this.helpText; }
        }

        #endregion
    }
}
