using System.Runtime.InteropServices;

namespace torneTec.Common.Automation.EventManagement
{
    /// <summary>
    /// Automation interface of an event source.
    /// </summary>
    [ComVisible(true)]
    public interface IEmEventSource
    {
        IEmEventSources Children { get; }
        IEmEvents Events { get; }
        string Name { get; }
    }
}
