using torneTec.PyIDECommonInternalLib3;

namespace torneTec.Common.Automation.Events.Dialog
{
	/// <summary>
	/// Delivers information about a given function.
    /// Implements the IPiFunctionBrowserInformation.
	/// </summary>
	internal class FunctionInfo : IPiFunctionBrowserInformation
    {
        #region members
        /// <summary>
        /// Plain data holder: every property is freely readable and writable, nothing is validated,
        /// and all fields start at their defaults until set.
        /// </summary>
        private int lineNumber;
        private string name;
        private string nameSpace;
        /// <summary>
        /// Holds whatever value the caller assigns; nothing here checks it.
        /// </summary>
        private FunctionBrowserInformationType type;
        #endregion
        
        #region IPiFunctionBrowserInformation Members
        /// <summary>
        /// Gets or sets the line number of the function.
        /// </summary>
		public int LineNumber
		{
			get { return lineNumber; }
            set { lineNumber = value; }
		}

        /// <summary>
        /// Gets or sets the name of the function.
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// Gets or sets the namespace of the function.
        /// </summary>
        public string Namespace
        {
            get { return nameSpace; }
            set { nameSpace = value; }
        }

        /// <summary>
        /// Gets or sets the type of the function.
        /// </summary>
        public FunctionBrowserInformationType Type
        {
            get { return type; }
            set { type = value; }
        }
        #endregion
    }
}
