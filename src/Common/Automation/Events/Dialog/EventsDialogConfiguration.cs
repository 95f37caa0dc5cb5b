using System.Linq;
using torneTec.Common.Configuration;
using torneTec.Common.HelpAccess;
using torneTec.Common.Keyboard;
using torneTec.Common.ServiceProviderInterfaces;
using torneTec.CmnDSEditorControlInternalLib3;

namespace torneTec.Common.Automation.Events.Dialog
{
  /// <summary>
  /// Configuration of the Events Dialog.
  /// </summary>
  internal class EventsDialogConfiguration
  {

    /// <summary>
    /// event context
    /// </summary>
    public IEventContext[] EventContexts
    {
      // The dialog holds these references as given; no copy is made and null is not checked.
      get
      {
        return this.eventContexts;
      }

      set
      {
        this.eventContexts = value;
      }
    }

    /// <summary>
    /// Site in editor.
    /// </summary>
    /// <value>Site in editor.</value>
    public IPiEditorControlSite EditorSite
    {
      get
      {
        return this.editorSite;
      }

      set
      {
        this.editorSite = value;
      }
    }

    /// <summary>
    /// The service provider.
    /// </summary>
    /// <value>The service provider.</value>
    public ISpServiceProvider ServiceProvider
    {
      get
      {
        return this.serviceProvider;
      }

      set
      {
        this.serviceProvider = value;
      }
    }

    /// <summary>
    /// The help manager.
    /// </summary>
    /// <value>The help manager.</value>
    public IHelpManager HelpManager
    {
      get
      {
        return this.helpManager;
      }

      set
      {
        this.helpManager = value;
      }
    }

    /// <summary>
    /// The keyboard manager.
    /// </summary>
    /// <value>The keyboard manager.</value>
    public IKeyboardManager KeyboardManager
    {
      get
      {
        return this.keyboardManager;
      }

      set
      {
        this.keyboardManager = value;
      }
    }

    /// <summary>
    /// ReadSettings.
    /// </summary>
    /// <value>ReadSettings.</value>
    public IReadSettings ReadSettings
    {
      get
      {
        return this.readSettings;
      }

      set
      {
        this.readSettings = value;
      }
    }

    /// <summary>
    /// WriteSettings.
    /// </summary>
    /// <value>WriteSettings.</value>
    public IWriteSettings WriteSettings
    {
      get
      {
        return this.writeSettings;
      }

      set
      {
        this.writeSettings = value;
      }
    }

    /// <summary>
    /// Help ID.
    /// </summary>
    /// <value>Help ID.</value>
    public int HelpID
    {
      get
      {
        return this.helpID;
      }

      set
      {
        this.helpID = value;
      }
    }

    /// <summary>
    /// Selected event source.
    /// </summary>
    /// <value>Selected event source.</value>
    public IEventSourceInformation SelectedEventSource
    {
      get
      {
        return this.selectedEventSource;
      }

      set
      {
        this.selectedEventSource = value;
      }
    }

    /// <summary>
    /// Defaults to false in the constructor.
    /// </summary>
    public bool ReadOnly { get; set; }

    /// <summary>
    /// state of the components of the dialog
    /// </summary>
    public EventsDialogState DialogState
    {
      get
      {
        return this.dialogState;
      }
    }

    /// <summary>
    /// Initializes a new instance of the EventsDialogConfiguration class.
    /// </summary>
    public EventsDialogConfiguration()
    {
      // Every other field starts at its default value: references are null and HelpID is zero.
      ReadOnly = false;
    }

    /// <summary>
    /// Created once per configuration and exposed read-only through DialogState, so callers share
    /// one state object.
    /// </summary>
    private EventsDialogState dialogState = new EventsDialogState();

    /// <summary>
    /// available event contexts
    /// </summary>
    private IEventContext[] eventContexts;

    /// <summary>
    /// site containing editor
    /// </summary>
    private IPiEditorControlSite editorSite;

    /// <summary>
    /// services from app database
    /// </summary>
    private ISpServiceProvider serviceProvider;

    /// <summary>
    /// help manager to show context help
    /// </summary>
    private IHelpManager helpManager;

    /// <summary>
    /// access to application keyboard
    /// </summary>
    private IKeyboardManager keyboardManager;

    /// <summary>
    /// read settings
    /// </summary>
    private IReadSettings readSettings;

    /// <summary>
    /// write settings
    /// </summary>
    private IWriteSettings writeSettings;

    /// <summary>
    /// Help ID.
    /// </summary>
    private int helpID;
    /// <summary>
    /// The event source chosen in the dialog; null until one is set.
    /// </summary>
    private IEventSourceInformation selectedEventSource;
  }
}
