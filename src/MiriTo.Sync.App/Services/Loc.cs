using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace MiriTo.Sync.App.Services;

/// <summary>
/// UI strings with English + Arabic translations, loaded from Resources/Strings.{lang}.json.
/// Bound as {Binding [key], Source={x:Static services:Loc.I}}; the binding indexer falls
/// back to the key itself when missing. Switching the language raises PropertyChanged
/// with the "Item[]" indexer-wide signal, so every binding refreshes at once.
/// Arabic is right-to-left: <see cref="Flow"/> carries the FlowDirection for the root
/// element.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    /// <summary>
    /// The one instance that XAML bindings and code share.
    /// </summary>
    public static Loc I { get; } = new();
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Language { get; private set; } = "en";
    public bool IsRtl => Language == "ar";
    public FlowDirection Flow => IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    private Dictionary<string, string> _en = [];
    private Dictionary<string, string> _cur = [];

    /// <summary>
    /// English is both the fallback and the starting language.
    /// </summary>
    private Loc() { _en = LoadFile("en"); _cur = _en; }

    private static Dictionary<string, string> LoadFile(string lang)
    {
        var uri = new Uri($"pack://application:,,,/Resources/Strings.{lang}.json");
        try
        {
            var info = Application.GetResourceStream(uri);
            // A missing or unreadable file yields an empty table, so lookups fall through to
            // English and then to the key.
            if (info is null) return [];
            using var s = info.Stream;
            return JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? [];
        }
        catch { return []; }
    }

    /// <summary>
    /// Current language first, then English, then the key itself.
    /// </summary>
    public string this[string key] =>
        _cur.TryGetValue(key, out var v) ? v :
        _en.TryGetValue(key, out var e) ? e : key;

    /// <summary>
    /// Formats the translated string for <paramref name="key"/> with the current culture.
    /// </summary>
    public static string F(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, I[key], args);

    /// <summary>The language a saved setting names: "ar", or "en" for anything else.</summary>
    public static string Normalise(string? lang) => lang == "ar" ? "ar" : "en";

    public void SetLanguage(string lang)
    {
        Language = Normalise(lang);
        // English reuses the table already loaded; other languages are read again on every switch.
        _cur = Language == "en" ? _en : LoadFile(Language);
        // New threads take this UI culture as their default.
        CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(Language == "ar" ? "ar-BH" : "en-GB");
        // "Item[]" tells WPF every indexer binding changed, so all strings refresh at once.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Flow)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRtl)));
    }
}
