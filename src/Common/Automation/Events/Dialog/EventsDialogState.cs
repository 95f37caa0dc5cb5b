namespace torneTec.Common.Automation.Events.Dialog
{
    /// <summary>
    /// Keeps the selection of the events dialog between successive openings.
    /// </summary>
    internal class EventsDialogState : IEventsDialogState
    {
        #region Construction

        /// <summary>
        /// Constructor.
        /// </summary>
        public EventsDialogState()
        {
        }

        #endregion
        #region Properties

        /// <summary>
        /// Name of the context selected last.
        /// </summary>
        public string LastSelectedContextName
        {
            get { return lastSelectedContextName; }
            set { lastSelectedContextName = value; }
        }


        /// <summary>
        /// Unique key of the event source selected last.
        /// </summary>
        public int[] LastSelectedUniqueKey
        {
            get { return lastSelectedUniqueKey; }
            set { lastSelectedUniqueKey = value; }
        }


        /// <summary>
        /// Name of the event selected last.
        /// </summary>
        public string LastSelectedEventName
        {
            get { return lastSelectedEventName; }
            set { lastSelectedEventName = value; }
        }

        #endregion
        #region Copying

        /// <summary>
        /// Creates a copy of this state.
        /// </summary>
        /// <returns>Copy of the state</returns>
        public EventsDialogState Clone()
        {
            EventsDialogState clone = new EventsDialogState();
            clone.Copy(this);
            return clone;
        }


        /// <summary>
        /// Takes over the values of another state.
        /// </summary>
        /// <param name="dialogState">Source state</param>
        public void Copy(EventsDialogState dialogState)
        {
            LastSelectedContextName = dialogState.LastSelectedContextName;
            // The key array is shared, not copied, so changing its elements in one state also
            // changes them in the other.
            LastSelectedUniqueKey = dialogState.LastSelectedUniqueKey;
            // Writes the field directly; the result is the same as using the property.
            lastSelectedEventName = dialogState.LastSelectedEventName;
        }

        #endregion
        #region Data members

        /// <summary>
        /// Null until a source has been selected; the names start as empty strings.
        /// </summary>
        private int[] lastSelectedUniqueKey;

        private string lastSelectedContextName = string.Empty;

        private string lastSelectedEventName = string.Empty;

        #endregion
    }
}
