using System;

namespace torneTec.Common.Automation.Events.Context
{
    /// <summary>
    /// This structure represents the CreatorPack context ids both available in
    /// PyIDE and RTI. (Internally, it is just an UInt32 where a single bit
    /// encodes the context id.)
    /// </summary>
    struct ContextId
    {
        #region internals
        /// <summary>
        /// Gets the maximal index of a ContextId in the range from 0 to 31.
        /// </summary>
        internal static int MaximalOrdinal = 31;
        #endregion

        #region static methods
        /// <summary>
        /// Creates a context id from a specific ordinal number.
        /// </summary>
        internal static ContextId Create(int ord)
        {
            // One bit per id: an ordinal of 3 gives 1 << 3 = 8. Valid ordinals are 0 to
            // MaximalOrdinal; 31 sets the sign bit, which the uint cast keeps as 0x80000000.
            return new ContextId((uint)(1 << ord));
        }

        /// <summary>
        /// Gets the unsigned value of the context id.
        /// </summary>
        public static explicit operator uint(ContextId e)
        {
            return e.element;
        }
        #endregion

        /// <summary>
        /// Holds exactly the single bit set by Create; a default-constructed ContextId holds 0,
        /// which Create never produces.
        /// </summary>
        private uint element;

        private ContextId(uint element)
        {
            this.element = element;
        }
    }
}
