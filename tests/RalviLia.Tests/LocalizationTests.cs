/*
 * Checks the localization and theme dictionaries against each other and against the keys the code
 * looks up, using regex scans over every .cs and .xaml file under src. The first test requires
 * both string dictionaries to hold the same keys with matching {n} sets and no stray braces, and
 * the pt-BR dictionary to hold every key passed to LocalizationManager.Get. The second test
 * requires each FindResource or Dynamic/StaticResource key to be defined either in the looking-up
 * file's own XAML or in Theme.xaml, with a compatible element type.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace RalviLia.Tests;

/// <summary>
/// Reads the localization and theme dictionaries of the source tree as plain XML (WPF cannot run
/// here) and checks them against the keys the code looks up.
/// </summary>
public class LocalizationTests
{
    /// <summary>
    /// Needed to read x:Key, which lives in the XAML namespace and is not found under a bare "Key"
    /// name.
    /// </summary>
    static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
    static readonly string Src = Path.Combine(RepoRoot(), "src");
    static readonly string LocDir = Path.Combine(Src, "UI", "Localization");

    /// <summary>
    /// Src and LocDir depend on this in the static initializer, so if no RalviLia.sln is found
    /// above the output folder, every test in the class fails.
    /// </summary>
    static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "RalviLia.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("RalviLia.sln not found above " + AppContext.BaseDirectory);
    }

    /// <summary>
    /// The separators on both sides of obj and bin exclude only whole build-output folders, not
    /// folders whose names merely start with those letters.
    /// </summary>
    static IEnumerable<(string File, string Text)> Sources(string pattern) =>
        Directory.EnumerateFiles(Src, pattern, SearchOption.AllDirectories)
            .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                     && !f.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"))
            .Select(f => (f, File.ReadAllText(f)));

    /// <summary>Key of each top-level sys:String, with its {n} placeholders.</summary>
    static Dictionary<string, string> Strings(string file) =>
        XDocument.Load(Path.Combine(LocDir, file)).Root!.Elements()
            .Where(e => e.Name.LocalName == "String")
            .ToDictionary(e => (string)e.Attribute(X + "Key")!, e => e.Value);

    /// <summary>
    /// Gives the distinct placeholders sorted and joined, so "{1} de {0} {1}" becomes "{0},{1}".
    /// </summary>
    static string Placeholders(string s) =>
        string.Join(",", Regex.Matches(s, @"\{\d+\}").Select(m => m.Value).Distinct().OrderBy(v => v));

    /// <summary>
    /// Every literal passed to LocalizationManager.Get (both arms of a ternary count) outside
    /// comment lines, plus the header and group keys of the column catalog.
    /// </summary>
    static HashSet<string> CodeKeys()
    {
        var keys = new HashSet<string>();
        foreach (var (_, raw) in Sources("*.cs"))
        {
            // Drops whole comment lines so keys in commented-out calls are not counted; a trailing
            // comment after code is kept.
            var text = string.Join("\n", raw.Split('\n').Where(l => !l.TrimStart().StartsWith("//")));
            foreach (Match m in Regex.Matches(text, @"LocalizationManager\.Get\("))
            {
                int start = m.Index + m.Length, end = start;
                // Counts nested parentheses until the call's own ')' closes; end stops one past
                // it. For Get(a ? "X" : "Y"), the slice yields both X and Y.
                for (int depth = 1; depth > 0; end++) depth += text[end] == '(' ? 1 : text[end] == ')' ? -1 : 0;
                foreach (Match lit in Regex.Matches(text[start..end], "\"(\\w+)\""))
                    keys.Add(lit.Groups[1].Value);
            }
            // Matches new ColumnMeta("id", "Header", x, "Group" and takes the second and fourth
            // literals as keys.
            foreach (Match m in Regex.Matches(text, @"new ColumnMeta\(\s*""\w+"",\s*""(\w+)"",\s*\w+,\s*""(\w+)"""))
                keys.UnionWith(new[] { m.Groups[1].Value, m.Groups[2].Value });
        }
        return keys;
    }

    [Fact]
    public void Both_dictionaries_hold_the_same_keys_with_the_same_placeholders_and_every_key_the_code_uses()
    {
        var pt = Strings("Strings.pt-BR.xaml");
        var en = Strings("Strings.en.xaml");

        // Comparing the sorted key lists fails on any key present in only one language. A
        // duplicate key already throws inside ToDictionary.
        Assert.Equal(pt.Keys.OrderBy(k => k), en.Keys.OrderBy(k => k));
        foreach (var (key, text) in pt)
        {
            // The placeholder sets are compared, not their order, so "{1} de {0}" and "{0} of {1}"
            // pass.
            Assert.True(Placeholders(text) == Placeholders(en[key]), $"{key}: '{text}' vs '{en[key]}'");
            // string.Format throws on any other brace.
            foreach (var s in new[] { text, en[key] })
                Assert.DoesNotMatch("[{}]", Regex.Replace(s, @"\{\d+\}", ""));
        }

        var codeKeys = CodeKeys();
        // Without this floor, an empty set from a regex that no longer matches would pass the
        // missing-key check vacuously.
        Assert.True(codeKeys.Count > 200, $"only {codeKeys.Count} keys found in the code");
        // Checking only pt is enough because the key sets were just asserted equal.
        var missing = codeKeys.Where(k => !pt.ContainsKey(k)).ToList();
        Assert.Empty(missing);
    }

    [Fact]
    public void Theme_holds_every_resource_looked_up_outside_its_window_with_the_type_it_is_cast_to()
    {
        // Maps each top-level theme key to its element name, such as SolidColorBrush, for the cast
        // check below.
        var theme = XDocument.Load(Path.Combine(LocDir, "Theme.xaml")).Root!.Elements()
            .ToDictionary(e => (string)e.Attribute(X + "Key")!, e => e.Name.LocalName);
        // Both string dictionaries must merge Theme.xaml, since the theme keys are checked against
        // that single file.
        foreach (var f in new[] { "Strings.pt-BR.xaml", "Strings.en.xaml" })
            Assert.Contains(XDocument.Load(Path.Combine(LocDir, f)).Descendants(),
                e => ((string?)e.Attribute("Source"))?.EndsWith(";component/UI/Localization/Theme.xaml") == true);

        static HashSet<string> OwnKeys(string xaml) => File.Exists(xaml)
            ? XDocument.Load(xaml).Descendants().Select(e => (string?)e.Attribute(X + "Key")).OfType<string>().ToHashSet()
            : new HashSet<string>();
        // No cast accepts any type; (Brush) accepts a SolidColorBrush; double accepts the XAML
        // Double element.
        static bool Fits(string cast, string type) =>
            cast == "" || cast == type || (cast == "Brush" && type == "SolidColorBrush") || (cast == "double" && type == "Double");

        var missing = new List<string>();
        foreach (var (file, text) in Sources("*.cs"))
        {
            // For X.xaml.cs, dropping ".cs" gives X.xaml, whose own keys count. Other files pass
            // "", which matches no file and so gives an empty set.
            var own = OwnKeys(file.EndsWith(".xaml.cs") ? file[..^3] : "");
            foreach (Match m in Regex.Matches(text, @"(?:\((\w+)\)\s*)?(?:Try)?FindResource\(""(\w+)""\)(?:\s+as\s+(\w+))?"))
            {
                var key = m.Groups[2].Value;
                // One cast group is filled at most in the usual forms, so the concatenation yields
                // whichever cast was written, or "".
                var cast = m.Groups[1].Value + m.Groups[3].Value;
                if (!own.Contains(key) && !(theme.TryGetValue(key, out var type) && Fits(cast, type)))
                    missing.Add($"{Path.GetFileName(file)}: {key} as {cast}");
            }
        }
        foreach (var (file, text) in Sources("*.xaml"))
        {
            var own = OwnKeys(file);
            // Resources used in XAML must be defined in the same file or in the theme. No type
            // check is possible here.
            foreach (Match m in Regex.Matches(text, @"\{(?:Dynamic|Static)Resource (\w+)\}"))
                if (!own.Contains(m.Groups[1].Value) && !theme.ContainsKey(m.Groups[1].Value))
                    missing.Add($"{Path.GetFileName(file)}: {m.Groups[1].Value}");
        }
        Assert.Empty(missing);
    }
}
