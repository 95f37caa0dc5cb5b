using System;

namespace torneTec.Common.Automation.Events.Context
{
  /// <summary>
  /// Set of ContextIds represented by bitmask.
  /// </summary>
  internal class ContextIdSet
  {
    /// <summary>
    /// Construct empty set.
    /// </summary>
    internal ContextIdSet()
    {
      this.elements = 0;
    }
    /// <summary>
    /// Construct set with given elements.
    /// </summary>
    /// <param name="elements">New set members.</param>
    private ContextIdSet(UInt32 elements)
    {
      this.elements = elements;
    }

    /// <summary>
    /// Construct new set.
    /// </summary>
    internal ContextIdSet(ContextId id)
    {
      // Each ContextId value is used directly as a bit mask, so the values must be distinct powers
      // of two for Contains and Remove to work one by one.
      this.elements = (UInt32)id;
    }

    /// <summary>
    /// true if ContextId is contained in set
    /// </summary>
    /// <param name="id">id to ask for</param>
    /// <returns>true: ContextId is contained in set</returns>
    internal bool Contains(ContextId id)
    {
      // With a mask holding several bits, Contains is true if any of them is set.
      return 0 != (this.elements & (UInt32)id);
    }

    /// <summary>
    /// true if set is empty
    /// </summary>
    internal bool IsEmpty
    {
      get{return 0 == this.elements;}
    }

    /// <summary>
    /// add element to set
    /// </summary>
    /// <param name="id">element to add</param>
    internal void Insert(ContextId id)
    {
      this.elements |= (UInt32)id;
    }

    /// <summary>
    /// remove element from set
    /// </summary>
    /// <param name="id">element to remove</param>
    internal void Remove(ContextId id)
    {
      this.elements &= ~(UInt32)id;
    }

    /// <summary>
    /// Internal coding of set members.
    /// </summary>
    private UInt32 elements;
  }
}
