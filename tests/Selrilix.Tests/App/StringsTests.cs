/*
 * Checks the app's XAML string files: every translation must have the same keys as English, with
 * the same placeholders in each, and English must have every key the source asks for. Placeholders
 * reads one language into key-to-placeholder pairs, and the test compares those whole, then scans
 * the sources for requested keys.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Selrilix.Tests.App;

/// <summary>
/// The app's strings (Resources/Strings/Strings.*.xaml, one per language of the settings' list):
/// a key missing from the chosen language shows the user the raw key, and a placeholder missing
/// from a translation drops the value it stands for.
/// </summary>
public partial class StringsTests
{
    /// <summary>
    /// Set as assembly metadata; Single throws if it is missing or given twice.
    /// </summary>
    private static readonly string AppFolder = typeof(StringsTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == "AppFolder").Value!;

    [GeneratedRegex(@"\{\d+\}")]
    private static partial Regex Placeholder();

    private static Dictionary<string, string> Placeholders(string language)
    {
        var file = XDocument.Load(Path.Combine(AppFolder, "Resources", "Strings", $"Strings.{language}.xaml"));
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        // ToDictionary throws on a repeated x:Key; "{1} of {0}, {0}" yields "{0},{1}", so
        // placeholder order and repeats are ignored.
        return file.Root!.Elements().ToDictionary(
            e => (string)e.Attribute(x + "Key")!,
            e => string.Join(",", Placeholder().Matches(e.Value).Select(m => m.Value).Distinct().Order()));
    }

    [Fact]
    public void EveryLanguageHasTheKeysAndPlaceholdersOfEnglish_AndEnglishHasEveryKeyTheAppAsksFor()
    {
        var english = Placeholders("en");

        foreach (var language in new[] { "es", "fr", "de", "pl", "cs", "sk" })
            Assert.Equal(english, Placeholders(language));

        var root = Path.GetFullPath(Path.Combine(AppFolder, ".."));
        // Matches Get("S.…") and DynamicResource S.… and skips obj output.
        var asked = new[] { "Selrilix.Core", "Selrilix.Services", "Selrilix.App" }
            .SelectMany(part => Directory.EnumerateFiles(Path.Combine(root, part), "*.*", SearchOption.AllDirectories))
            .Where(f => (f.EndsWith(".cs") || f.EndsWith(".xaml")) && !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"(?:Get\(|DynamicResource )""?(S\.[A-Za-z0-9.]+)").Select(m => m.Groups[1].Value))
            .ToHashSet();
        // Proves the scan found files; otherwise the next assert would pass on an empty set.
        Assert.Contains("S.Tray.Exit", asked);
        Assert.Empty(asked.Where(key => !english.ContainsKey(key)));
    }
}
