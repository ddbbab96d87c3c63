namespace MiriTo.Sync.App;

/// <summary>Light or dark, or whatever Windows is set to. Saved as its name in the "theme_mode" setting.</summary>
public enum ThemeMode { Light, Dark, System }
