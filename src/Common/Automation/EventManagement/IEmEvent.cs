using System.Runtime.InteropServices;

namespace torneTec.Common.Automation.EventManagement
{
    /// <summary>
    /// Automation interface of one event of an event source and its handler.
    /// </summary>
    [ComVisible(true)]
    public interface IEmEvent
    {
        string Code { get; set; }
        void Connect();
        void Disconnect();
        bool Enabled { get; set; }
        string FunctionName { get; }
        bool IsConnected { get; }
        string LastError { get; }
        string Name { get; }
        string[] ParameterNames { get; }
    }
}
