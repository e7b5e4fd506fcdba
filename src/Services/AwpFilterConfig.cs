/*
 * Keeps three filter strings in a Name=value text file in the user's roaming application data
 * folder; Save writes it and Load rebuilds an instance, with empty strings for anything missing.
 */
using System.IO;

namespace RalviLia.Services;

public sealed class AwpFilterConfig
{
    public string Cwa { get; set; } = "";
    public string Cwp { get; set; } = "";
    public string Iwp { get; set; } = "";

    /// <summary>
    /// The file goes in the per-user roaming application data folder under RalviLia.
    /// </summary>
    public static string ConfigPath =>
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                     "RalviLia", "awp-filter.txt");

    /// <summary>
    /// Creates the folder if needed and overwrites the file; any I/O error is swallowed, so a
    /// failed save goes unreported.
    /// </summary>
    public void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(ConfigPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Cwa={Cwa}");
            sb.AppendLine($"Cwp={Cwp}");
            sb.AppendLine($"Iwp={Iwp}");
            File.WriteAllText(ConfigPath, sb.ToString());
        }
        catch { }
    }

    public static AwpFilterConfig Load()
    {
        var cfg = new AwpFilterConfig();
        try
        {
            if (!File.Exists(ConfigPath)) return cfg;
            // Keys match case-insensitively and both sides of the first '=' are trimmed, so " cwa
            // = A1 " sets Cwa to "A1"; lines without '=' or starting with it are skipped, and a
            // repeated key keeps its last value.
            var dict = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadAllLines(ConfigPath))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) dict[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
            if (dict.TryGetValue("Cwa", out var a)) cfg.Cwa = a;
            if (dict.TryGetValue("Cwp", out var p)) cfg.Cwp = p;
            if (dict.TryGetValue("Iwp", out var i)) cfg.Iwp = i;
        }
        catch { return new AwpFilterConfig(); }
        return cfg;
    }
}
