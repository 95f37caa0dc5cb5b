using System.Runtime.InteropServices;

namespace torneTec.Common.Automation.Events.Dialog
{
    /// <summary>
    /// The state of the Events dialog (last context, source and event) as the host keeps it between
    /// two openings. Only the dialog reads it.
    /// </summary>
    [ComVisible(true)]
    public interface IEventsDialogState
    {
    }
}
