using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using RalviLia.Models;

namespace RalviLia.Licensing;

/// <summary>
/// Sessão de licença: cache local, validação online e login por e-mail no backend (Edge Functions
/// em /functions/v1/, com a chave anon nos cabeçalhos). Nenhum método lança exceção; uma sessão só
/// fica ativa a partir de uma resposta do servidor.
/// </summary>
public static class LicenseService
{
    /// <summary>Same backend as TelemetryService; backend_url.txt points a run at another address.</summary>
    private const string DefaultBackendUrl = "https://backend.example";

    // Public anon key of the backend (sent as apikey and Bearer) — set the real key here.
    private const string AnonKey = "anon-key-placeholder";

    private static readonly string SettingsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalviLia");

    private static readonly string CacheFile = Path.Combine(SettingsDir, "session.json");

    private static readonly string BackendFile = Path.Combine(SettingsDir, "backend_url.txt");

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static volatile LicenseSession _current = LicenseSession.NotLoggedIn;
    private static string? _machineId;

    /// <summary>The session in force; never null (set from a pool thread at start-up).</summary>
    public static LicenseSession Current
    {
        get => _current;
        set => _current = value ?? LicenseSession.NotLoggedIn;
    }

    /// <summary>Backend address: the text of %APPDATA%\RalviLia\backend_url.txt, else the default.</summary>
    private static string BackendUrl
    {
        get
        {
            try
            {
                if (File.Exists(BackendFile))
                {
                    var v = File.ReadAllText(BackendFile).Trim().TrimEnd('/');
                    if (v.Length > 0) return v;
                }
            }
            catch { /* default */ }
            return DefaultBackendUrl;
        }
    }

    // ── Cache ─────────────────────────────────────────────────────────

    /// <summary>
    /// Reads the session saved by the last server answer. A missing or damaged file gives
    /// NotLoggedIn. The session read back is not server-confirmed, so it grants nothing until
    /// ValidateSessionAsync hears from the server.
    /// </summary>
    public static LicenseSession LoadCachedSession()
    {
        try
        {
            if (!File.Exists(CacheFile)) return LicenseSession.NotLoggedIn;
            var json = File.ReadAllText(CacheFile);
            var status = ParseEnum(SimpleJsonParser.GetString(json, "status"), LicenseSessionStatus.NotLoggedIn);
            if (status == LicenseSessionStatus.NotLoggedIn) return LicenseSession.NotLoggedIn;
            return new LicenseSession
            {
                Status = status,
                Tier = ParseEnum(SimpleJsonParser.GetString(json, "tier"), LicenseTier.Unknown),
                Email = SimpleJsonParser.GetString(json, "email"),
                TrialEndsAt = ParseUtc(SimpleJsonParser.GetString(json, "trial_ends_at")),
                SessionToken = SimpleJsonParser.GetString(json, "session_token"),
            };
        }
        catch
        {
            return LicenseSession.NotLoggedIn;
        }
    }

    internal static void SaveCache(LicenseSession s)
    {
        try
        {
            Directory.CreateDirectory(SettingsDir);
            File.WriteAllText(CacheFile, JsonSerializer.Serialize(new Dictionary<string, string?>
            {
                ["status"] = s.Status.ToString(),
                ["tier"] = s.Tier.ToString(),
                ["email"] = s.Email,
                ["trial_ends_at"] = s.TrialEndsAt?.ToString("o"),
                ["session_token"] = s.SessionToken,
            }));
        }
        catch { /* silencioso */ }
    }

    private static void ClearCache()
    {
        try { if (File.Exists(CacheFile)) File.Delete(CacheFile); }
        catch { /* silencioso */ }
    }

    // ── Servidor ──────────────────────────────────────────────────────

    /// <summary>
    /// Asks the server about the current session. An answer replaces it (a refusal leaves it
    /// Inactive); no answer leaves it in Error, which grants nothing. Not signed in: no call.
    /// </summary>
    public static async Task<LicenseSession> ValidateSessionAsync()
    {
        var cached = Current;
        if (cached.Status == LicenseSessionStatus.NotLoggedIn) return cached;
        try
        {
            var json = await PostAsync("license-validate", new
            {
                email = cached.Email,
                machine_id = GetMachineId(),
                session_token = cached.SessionToken,
            }).ConfigureAwait(false);
            var (ok, _, session) = ReadAnswer(json, cached.Email, cached.SessionToken);
            if (!ok || session is null)
            {
                session = new LicenseSession
                {
                    Status = LicenseSessionStatus.Inactive,
                    Tier = cached.Tier,
                    Email = cached.Email,
                    TrialEndsAt = cached.TrialEndsAt,
                };
            }
            SaveCache(session);
            return session;
        }
        catch
        {
            return new LicenseSession
            {
                Status = LicenseSessionStatus.Error,
                Tier = cached.Tier,
                Email = cached.Email,
                TrialEndsAt = cached.TrialEndsAt,
                SessionToken = cached.SessionToken,
            };
        }
    }

    /// <summary>
    /// Signs in by e-mail; <paramref name="force"/> takes the seat from another machine. On success
    /// Current is the server's session and it is cached. Reasons: the server's (no_license,
    /// invalid_credentials, inactive, session_conflict), "timeout", or null for any other failure.
    /// </summary>
    public static async Task<(bool ok, string? reason, bool conflict)> LoginAsync(string email, bool force)
    {
        try
        {
            var json = await PostAsync("license-login", new
            {
                email,
                machine_id = GetMachineId(),
                force,
            }).ConfigureAwait(false);
            var (ok, reason, session) = ReadAnswer(json, email, null);
            if (!ok || session is null || !session.IsActive)
            {
                reason ??= ok ? "inactive" : null;
                return (false, reason, reason == "session_conflict");
            }
            Current = session;
            SaveCache(session);
            return (true, null, false);
        }
        catch (TaskCanceledException)
        {
            return (false, "timeout", false);
        }
        catch
        {
            return (false, null, false);
        }
    }

    /// <summary>
    /// Asks the server for a trial on this machine. On success Current is the server's session and
    /// it is cached; otherwise as LoginAsync's reasons.
    /// </summary>
    public static async Task<(bool ok, string? reason)> StartTrialAsync()
    {
        try
        {
            var json = await PostAsync("license-start-trial", new { machine_id = GetMachineId() })
                .ConfigureAwait(false);
            var (ok, reason, session) = ReadAnswer(json, null, null);
            if (!ok || session is null || !session.IsActive)
                return (false, reason ?? (ok ? "inactive" : null));
            Current = session;
            SaveCache(session);
            return (true, null);
        }
        catch (TaskCanceledException)
        {
            return (false, "timeout");
        }
        catch
        {
            return (false, null);
        }
    }

    /// <summary>
    /// Signs out here at once (Current NotLoggedIn, cache removed), then tells the server to
    /// release the seat; a failure there is ignored.
    /// </summary>
    public static async Task LogoutAsync()
    {
        var s = Current;
        Current = LicenseSession.NotLoggedIn;
        ClearCache();
        if (s.Status == LicenseSessionStatus.NotLoggedIn) return;
        try
        {
            await PostAsync("license-logout", new
            {
                email = s.Email,
                machine_id = GetMachineId(),
                session_token = s.SessionToken,
            }).ConfigureAwait(false);
        }
        catch { /* a sessão local já foi encerrada */ }
    }

    public static Task<string> GetAnonKeyAsync() => Task.FromResult(AnonKey);

    /// <summary>
    /// Stable per machine: a hash of the Windows MachineGuid (the machine name where it cannot be
    /// read), so no hardware id leaves the machine.
    /// </summary>
    public static string GetMachineId()
    {
        if (_machineId != null) return _machineId;
        string raw = "";
        try
        {
            if (OperatingSystem.IsWindows())
                raw = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string ?? "";
        }
        catch { /* fallback abaixo */ }
        try
        {
            if (string.IsNullOrEmpty(raw)) raw = Environment.MachineName;
        }
        catch { raw = "unknown"; }
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("ralvilia-machine-" + raw));
        return _machineId = Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
    }

    private static async Task<string> PostAsync(string function, object body)
    {
        string anonKey = await GetAnonKeyAsync().ConfigureAwait(false);
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{BackendUrl}/functions/v1/{function}");
        req.Headers.Add("apikey", anonKey);
        req.Headers.Add("Authorization", "Bearer " + anonKey);
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        // The body is read whatever the status code: a refusal comes as {"ok":false,"reason":...}.
        using var resp = await Http.SendAsync(req).ConfigureAwait(false);
        return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// {"ok":true,"status","tier","email","trial_ends_at","session_token"} gives a server-confirmed
    /// session; anything else is a refusal with the answer's "reason". Malformed JSON throws.
    /// </summary>
    private static (bool ok, string? reason, LicenseSession? session) ReadAnswer(
        string json, string? email, string? token)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return (false, null, null);
        bool ok = root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
        var reason = SimpleJsonParser.GetString(json, "reason");
        if (!ok) return (false, reason, null);
        return (true, reason, new LicenseSession
        {
            Status = ParseEnum(SimpleJsonParser.GetString(json, "status"), LicenseSessionStatus.Error),
            Tier = ParseEnum(SimpleJsonParser.GetString(json, "tier"), LicenseTier.Unknown),
            Email = SimpleJsonParser.GetString(json, "email") ?? email,
            TrialEndsAt = ParseUtc(SimpleJsonParser.GetString(json, "trial_ends_at")),
            SessionToken = SimpleJsonParser.GetString(json, "session_token") ?? token,
            ServerConfirmed = true,
        });
    }

    /// <summary>Names as the enum's, ignoring case and underscores ("grace_period"); numbers are refused.</summary>
    private static T ParseEnum<T>(string? s, T fallback) where T : struct, Enum
    {
        var v = s?.Replace("_", "");
        if (string.IsNullOrEmpty(v) || char.IsDigit(v[0]) || v[0] == '-') return fallback;
        return Enum.TryParse<T>(v, true, out var r) && Enum.IsDefined(r) ? r : fallback;
    }

    private static DateTime? ParseUtc(string? s) =>
        DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var d)
            ? d
            : null;
}
