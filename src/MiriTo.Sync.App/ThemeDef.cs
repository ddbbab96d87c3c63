using System.Windows.Media;
using MiriTo.Sync.App.Services;

namespace MiriTo.Sync.App;

/// <summary>One colour world of the settings' theme picker: its three brand colours; the name and the
/// line under it are read in the language on screen.</summary>
public sealed record ThemeDef(string Key, Color Primary, Color PrimaryDark, Color Accent)
{
    public string Name => Loc.I["Theme." + Key];
    public string Description => Loc.I["Theme." + Key + ".Description"];
}
