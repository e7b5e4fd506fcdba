using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using RalviLia.Licensing;

namespace RalviLia.Services;

/// <summary>
/// Verifica novas versões do RalviLia no servidor de releases.
/// Falha silenciosamente — nenhum erro é propagado ao usuário.
/// </summary>
public static partial class UpdateChecker
{
    // Ed25519 public key used to verify release signatures — set the real key here.
    private static readonly byte[] Ed25519PublicKey = new byte[32];

    // Allowed download hosts — GitHub releases and the release storage host only.
    // Prevents a compromised version.json from pointing to a malware binary.
    private static readonly string[] AllowedHosts =
    {
        "github.com",
        "objects.githubusercontent.com",
        "releases.example"
    };

    /// <summary>
    /// Accepts only absolute https URLs whose host equals an allowed host or is a subdomain of one;
    /// a bare "evil-github.com" fails because the suffix check requires the leading dot.
    /// </summary>
    internal static bool IsAllowedDownloadUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (!string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase)) return false;
        var host = uri.Host;
        foreach (var allowed in AllowedHosts)
        {
            // The "." prefix blocks look-alike hosts that merely end with an allowed name;
            // comparison ignores case since hosts are case-insensitive.
            if (string.Equals(host, allowed, StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith("." + allowed, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private const string VersionUrl =
        "https://releases.example/" +
        "storage/v1/object/public/ralvilia-releases/version.json";

    /// <summary>
    /// One shared client for the process; the 10-second timeout makes a slow server surface as a
    /// caught failure instead of a hang.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private static readonly string CheckFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RalviLia", "last_update_check.txt");

    private static readonly string PrefFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RalviLia", "update_prefs.txt");

    // ── Auto-check preference ──────────────────────────────────────────────────

    private static bool? _autoCheckDisabled;

    /// <summary>True when the user disabled automatic update checks.</summary>
    public static bool IsAutoCheckDisabled
    {
        get
        {
            // The preference is read from disk once per process and then cached;
            // SetAutoCheckEnabled updates the cache directly.
            if (_autoCheckDisabled.HasValue) return _autoCheckDisabled.Value;
            _autoCheckDisabled = ReadAutoCheckPref();
            return _autoCheckDisabled.Value;
        }
    }

    /// <summary>Persist the user's preference (true = automatic checks enabled).</summary>
    public static void SetAutoCheckEnabled(bool enabled)
    {
        // The in-memory value changes even if the file write fails, so the choice holds for this
        // session regardless.
        _autoCheckDisabled = !enabled;
        try
        {
            var dir = Path.GetDirectoryName(PrefFile);
            if (dir != null && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(PrefFile, enabled ? "on" : "off");
        }
        catch { /* silencioso */ }
    }

    private static bool ReadAutoCheckPref()
    {
        try
        {
            // A missing file means automatic checks are on; only the exact text "off", ignoring
            // case and whitespace, disables them.
            if (!File.Exists(PrefFile)) return false; // default = enabled
            return File.ReadAllText(PrefFile).Trim().ToLowerInvariant() == "off";
        }
        catch { return false; }
    }

    // ── Update check ──────────────────────────────────────

    /// <summary>
    /// Consulta o servidor por atualizações.
    /// Retorna <see cref="UpdateInfo"/> se houver versão mais recente, ou null se estiver
    /// em dia / se a verificação falhar (silenciosamente).
    /// </summary>
    /// <param name="force">Ignora o throttle de 24h (usado pelo botão manual).</param>
    public static async Task<UpdateInfo?> CheckAsync(bool force = false)
    {
        try
        {
            // A forced check skips the throttle file entirely but still rewrites it on success.
            if (!force && !ShouldCheck()) return null;

            var json = await Http.GetStringAsync(VersionUrl).ConfigureAwait(false);
            // The check date is stored as soon as the server answers, before parsing, so a
            // malformed or unsigned response still counts toward the 24-hour throttle.
            WriteCheckDate();

            var info = ParseJson(json);
            if (info is null) return null;

            var current = System.Reflection.Assembly.GetExecutingAssembly()
                                                    .GetName().Version;
            // Without an assembly version nothing can be compared, so the check reports no update.
            if (current is null) return null;

            if (!System.Version.TryParse(info.Version, out var remote)) return null;

            // A newer remote version wins before the minimum-version test, so IsMinVersionForced
            // is set only when the remote is not newer but the current build is still below
            // minVersion.
            if (remote > current) return info;

            // Check if the user is below the minimum supported version → forced update
            if (!string.IsNullOrEmpty(info.MinVersion) &&
                System.Version.TryParse(info.MinVersion, out var minVersion) &&
                current < minVersion)
            {
                info.IsMinVersionForced = true;
                return info;
            }

            return null;
        }
        catch
        {
            return null; // silencioso
        }
    }

    // ── Cache de 24h ──────────────────────────────────────

    private static bool ShouldCheck()
    {
        try
        {
            if (!File.Exists(CheckFile)) return true;
            var raw = File.ReadAllText(CheckFile).Trim();
            // An unreadable or corrupted date is treated as never checked, so a damaged file
            // cannot block checks forever.
            if (!DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                                   DateTimeStyles.RoundtripKind, out var last)) return true;
            // The stored value is UTC in round-trip format; for example, a check at 08:00 UTC
            // allows the next automatic one from 08:00 UTC the following day.
            return (DateTime.UtcNow - last).TotalHours >= 24;
        }
        catch { return true; }
    }

    private static void WriteCheckDate()
    {
        try
        {
            var dir = Path.GetDirectoryName(CheckFile)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(CheckFile, DateTime.UtcNow.ToString("o"));
        }
        catch { /* silencioso */ }
    }

    // ── Parse manual do JSON ──────────────────────────────
    // Usa o SimpleJsonParser interno

    private static UpdateInfo? ParseJson(string json)
    {
        var version = SimpleJsonParser.GetString(json, "version");
        var downloadUrl = SimpleJsonParser.GetString(json, "downloadUrl");
        var notes = SimpleJsonParser.GetString(json, "releaseNotes");
        var sha256 = SimpleJsonParser.GetString(json, "sha256");
        var signature = SimpleJsonParser.GetString(json, "signature");
        var minVersion = SimpleJsonParser.GetString(json, "minVersion");

        // Version and download URL are the minimum needed to offer an update; without either the
        // whole response is treated as no update.
        if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(downloadUrl))
            return null;

        // Validate download URL is from an allowed host
        if (!IsAllowedDownloadUrl(downloadUrl))
            return null; // reject updates from untrusted hosts

        // Verify signature — reject updates with a missing or invalid signature
        if (string.IsNullOrEmpty(signature))
            return null;
        // The signature covers version, URL and hash together, so changing any one of them
        // invalidates it; a missing hash is verified as the empty string.
        if (!VerifyEd25519Signature(version, downloadUrl, sha256 ?? "", signature))
            return null;

        return new UpdateInfo
        {
            Version = version,
            DownloadUrl = downloadUrl,
            ReleaseNotes = notes ?? "",
            Sha256 = sha256 ?? "",
            MinVersion = minVersion ?? "",
        };
    }
}
