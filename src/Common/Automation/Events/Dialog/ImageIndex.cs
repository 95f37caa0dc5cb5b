/*
 * Names indices for folder and event icons, including events with handlers and disabled or
 * unresolved handler states.
 */
namespace torneTec.Common.Automation.Events.Dialog
{
    internal enum ImageIndex
    {
        ClosedFolder = 0,
        OpenFolder = 1,
        Event = 2,
        Event_with_handler = 3,
        Event_disabled_by_user = 4,
        Event_disabled_by_application = 5,
        Event_handler_not_found = 6
    }
} // namespace torneTec.Common.Automation.Events.Dialog
