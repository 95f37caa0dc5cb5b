using System.Runtime.InteropServices;

namespace torneTec.Common.Automation.EventManagement
{
    /// <summary>
    /// Automation interface of an event context.
    /// </summary>
    [ComVisible(true)]
    public interface IEmEventContext
    {
        string Code { get; set; }
        IEmEventSource EventSource { get; }
        string Name { get; }
        void Resynchronize();
    }
}
