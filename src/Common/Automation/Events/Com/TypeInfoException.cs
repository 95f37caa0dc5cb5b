using System;

namespace torneTec.Common.Automation.Events.Com
{
    /// <summary>
    /// This exception class signals errors during (automated) communication
    /// with a COM source for event.
    /// </summary>
    class TypeInfoException : Exception
    {
        #region construction & destruction
        /// <summary>
        /// Creates an instance of TypeInfoException.
        /// </summary>
        /// <param name="eventIID">The event interface in question.</param>
        /// <param name="innerException">Optionally inner exception.</param>
        internal TypeInfoException(Guid eventIID, Exception innerException)
            : base("", innerException) // no message, please look at inner exception
        {
            // The base message is empty, so the IID and the inner exception carry all of the error
            // information.
            EventIID = eventIID;
        }
        #endregion

        #region properties
        /// <summary>
        /// IID of the event interface in question.
        /// </summary>
        internal Guid EventIID { get; private set; }
        #endregion
    }
}
