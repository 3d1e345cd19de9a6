namespace Evralix.App.UI;

/// <summary>What the tray icon shows, computed by <see cref="AgentController.ComputeState"/>.</summary>
public enum TrayState { Active, Paused, Unpaired, Blind, Offline, Stopped, AwaitingAck, Graduated }

public enum ThemeMode { Light, Dark, HighContrast }

/// <summary>Putting Evralix away: for a while, until it is started again, or for good.</summary>
public enum ExitKind { Pause, Quit, Uninstall }
