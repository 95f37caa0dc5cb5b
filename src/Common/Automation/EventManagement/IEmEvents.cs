using System.Collections;
using System.Runtime.InteropServices;

namespace torneTec.Common.Automation.EventManagement
{
    /// <summary>
    /// Automation interface of the events of an event source.
    /// </summary>
    [ComVisible(true)]
    public interface IEmEvents
    {
        int Count { get; }
        bool Contains(string name);
        IEnumerator GetEnumerator();
        IEmEvent Item(object index);
    }
}
