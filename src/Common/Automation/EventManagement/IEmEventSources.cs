using System.Collections;
using System.Runtime.InteropServices;

namespace torneTec.Common.Automation.EventManagement
{
    /// <summary>
    /// Automation interface of the child event sources of an event source.
    /// </summary>
    [ComVisible(true)]
    public interface IEmEventSources
    {
        int Count { get; }
        bool Contains(string name);
        IEnumerator GetEnumerator();
        IEmEventSource Item(object index);
    }
}
