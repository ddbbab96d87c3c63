/*
 * Checks that the desktop app's Arabic string table has exactly the English keys, and that each
 * Arabic string has the same format placeholders as its English one.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MiriTo.Sync.Tests;

/// <summary>The desktop app's texts, read from the source tree: Arabic says everything English says.</summary>
public class AppStringsTests
{
    static Dictionary<string, string> Strings(string lang) => JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(
        Path.Combine(Programs.Repo, "src", "MiriTo.Sync.App", "Resources", $"Strings.{lang}.json")))!;

    /// <summary>
    /// Collects every composite-format placeholder, such as {0} or {1:N2}, then sorts and joins
    /// them, so word order may differ between languages: "{1} of {0:N0}" gives "{0:N0} {1}".
    /// </summary>
    static string Placeholders(string text) => string.Join(" ", Regex.Matches(text, @"\{\d+(:[^}]*)?\}").Select(m => m.Value).Order());

    [Fact]
    public void Arabic_has_every_English_key_and_the_same_placeholders_in_each()
    {
        var en = Strings("en");
        var ar = Strings("ar");

        // Comparing the sorted key lists fails on extra Arabic keys as well as missing ones, and
        // it guards the ar[e.Key] lookup below.
        Assert.Equal(en.Keys.Order(), ar.Keys.Order());
        Assert.Empty(en.Where(e => Placeholders(e.Value) != Placeholders(ar[e.Key])).Select(e => e.Key));
    }
}
