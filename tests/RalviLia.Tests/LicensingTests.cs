/*
 * Runs LicenseService against a local StubLicenseServer for sign-in, trial, validation, logout and
 * the session cache, and checks LicenseSession's rules against LicenseGuard.Refusal. xUnit builds
 * a new instance for each test, so each test gets its own server, its own request log in _calls,
 * and the backend_url.txt and session.json files set aside. LicenseService.Current is static and
 * shared, so the constructor and Dispose both reset it to NotLoggedIn, and no test inherits
 * another's session.
 */
using RalviLia.Licensing;
using RalviLia.Models;
using RalviLia.Stubs.LicenseServer;
using Xunit;
using Req = RalviLia.Licensing.LicenseGuard.Requirement;

namespace RalviLia.Tests;

/// <summary>
/// LicenseService against the licence stand-in (pointed at through backend_url.txt), the session
/// rules and the gate's decision. LicenseGuard.Check(null) opens the welcome window (WPF) when
/// nobody is signed in, so the gate is asked through LicenseGuard.Refusal, the decision it runs.
/// </summary>
public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// session.json is the cache that SaveCache writes and LoadCachedSession reads; the tests check
    /// for its presence directly.
    /// </summary>
    private static readonly string CacheFile = Path.Combine(SettingsFilesAside.Dir, "session.json");

    private readonly SettingsFilesAside _aside;
    private readonly StubLicenseServer _server;
    private readonly List<string> _calls = new();

    public LicensingTests()
    {
        var backendFile = Path.Combine(SettingsFilesAside.Dir, "backend_url.txt");
        _aside = new SettingsFilesAside(backendFile, CacheFile);
        _server = StubLicenseServer.Start(0);
        // The server reports each request line through Log, and the lock guards _calls between
        // those callbacks and the test's reads.
        _server.Log = line => { lock (_calls) _calls.Add(line); };
        Directory.CreateDirectory(SettingsFilesAside.Dir);
        // Writing the server's address to backend_url.txt is what points LicenseService at this
        // server.
        File.WriteAllText(backendFile, _server.Address);
        LicenseService.Current = LicenseSession.NotLoggedIn;
    }

    public void Dispose()
    {
        // The server is stopped before the settings files are restored.
        _server.Dispose();
        _aside.Dispose();
        LicenseService.Current = LicenseSession.NotLoggedIn;
    }

    /// <summary>
    /// A session that is not active must be refused for every requirement, including Any.
    /// </summary>
    private static void AssertEveryCheckRefuses(LicenseSession s)
    {
        Assert.False(s.IsActive);
        Assert.NotNull(LicenseGuard.Refusal(s, Req.Any));
        Assert.NotNull(LicenseGuard.Refusal(s, Req.Awp));
        Assert.NotNull(LicenseGuard.Refusal(s, Req.AssemblyExport));
    }

    [Fact]
    public async Task SignInAndTrial_AgainstStandIn_AreRefusedAndEveryCheckStillRefuses()
    {
        // The server answers "no_license", so login fails without a seat conflict.
        var (ok, reason, conflict) = await LicenseService.LoginAsync("user@example.com", force: true);
        Assert.False(ok);
        Assert.Equal("no_license", reason);
        Assert.False(conflict);

        var (trialOk, trialReason) = await LicenseService.StartTrialAsync();
        Assert.False(trialOk);
        Assert.Equal("no_license", trialReason);

        Assert.Equal(LicenseSessionStatus.NotLoggedIn, LicenseService.Current.Status);
        AssertEveryCheckRefuses(LicenseService.Current);
        // A failed sign-in must leave no cache file behind.
        Assert.False(File.Exists(CacheFile));
        Assert.Contains("POST /functions/v1/license-login", _calls);
    }

    [Fact]
    public async Task CachedSession_ReadBack_GrantsNothingUntilTheServerAnswers()
    {
        // The UTC kind is set explicitly so the round trip can be checked to keep it.
        var trialEnd = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        LicenseService.SaveCache(new LicenseSession
        {
            Status = LicenseSessionStatus.Active, Tier = LicenseTier.Industrial,
            Email = "user@example.com", TrialEndsAt = trialEnd, SessionToken = "tok",
            ServerConfirmed = true,
        });

        var cached = LicenseService.LoadCachedSession();
        Assert.Equal(LicenseSessionStatus.Active, cached.Status);
        Assert.Equal(LicenseTier.Industrial, cached.Tier);
        Assert.Equal("user@example.com", cached.Email);
        Assert.Equal(trialEnd, cached.TrialEndsAt);
        Assert.Equal(DateTimeKind.Utc, cached.TrialEndsAt!.Value.Kind);
        // A session read from the cache is refused for everything, although it was saved as Active
        // and ServerConfirmed.
        AssertEveryCheckRefuses(cached);

        // The stand-in refuses the validation: inactive, account kept, cache rewritten.
        LicenseService.Current = cached;
        var validated = await LicenseService.ValidateSessionAsync();
        Assert.Equal(LicenseSessionStatus.Inactive, validated.Status);
        Assert.Equal("user@example.com", validated.Email);
        AssertEveryCheckRefuses(validated);
        Assert.Equal(LicenseSessionStatus.Inactive, LicenseService.LoadCachedSession().Status);
    }

    [Fact]
    public async Task Validate_WithoutAnswer_GivesErrorAndGrantsNothing()
    {
        // With the server stopped, the validation request gets no answer.
        _server.Dispose();   // the backend address now answers nothing

        LicenseService.Current = new LicenseSession
        {
            Status = LicenseSessionStatus.Active, Tier = LicenseTier.BIM, Email = "user@example.com",
        };
        var s = await LicenseService.ValidateSessionAsync();
        // No answer gives Error rather than Inactive, and the email is kept.
        Assert.Equal(LicenseSessionStatus.Error, s.Status);
        Assert.Equal("user@example.com", s.Email);
        AssertEveryCheckRefuses(s);
    }

    [Fact]
    public async Task Logout_ClearsTheCachedSessionAndReleasesTheSeat()
    {
        LicenseService.SaveCache(new LicenseSession
        {
            Status = LicenseSessionStatus.Trial, Tier = LicenseTier.BIM, Email = "user@example.com",
            TrialEndsAt = DateTime.UtcNow.AddDays(5),
        });
        // A Trial session five days from ending is loaded from the cache so that logout has a file
        // to remove.
        LicenseService.Current = LicenseService.LoadCachedSession();

        await LicenseService.LogoutAsync();

        Assert.False(File.Exists(CacheFile));
        Assert.Equal(LicenseSessionStatus.NotLoggedIn, LicenseService.Current.Status);
        Assert.Contains("POST /functions/v1/license-logout", _calls);
    }

    /// <summary>
    /// Cases: no file, text that isn't JSON, a numeric status string, and a NotLoggedIn status with
    /// an email; each must give NotLoggedIn with no logout shown.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("not json")]
    [InlineData("{\"status\":\"1\",\"tier\":\"Industrial\"}")]
    [InlineData("{\"status\":\"NotLoggedIn\",\"email\":\"a@b.c\"}")]
    public void LoadCachedSession_MissingOrDamaged_IsNotLoggedIn(string? content)
    {
        if (content != null) File.WriteAllText(CacheFile, content);
        var s = LicenseService.LoadCachedSession();
        Assert.Equal(LicenseSessionStatus.NotLoggedIn, s.Status);
        Assert.False(s.ShowLogout);
    }

    /// <summary>
    /// Trial is refused for everything, even on the Industrial tier. Among active sessions, IFC
    /// grants only Any, BIM adds georeferencing and assembly export, and only Industrial adds AWP.
    /// </summary>
    [Theory]
    //          status                               tier                      active geo    asm    awp
    [InlineData(LicenseSessionStatus.NotLoggedIn,  LicenseTier.Unknown,       false, false, false, false)]
    [InlineData(LicenseSessionStatus.Trial,        LicenseTier.Industrial,    false, false, false, false)]
    [InlineData(LicenseSessionStatus.Active,       LicenseTier.IFC,           true,  false, false, false)]
    [InlineData(LicenseSessionStatus.Active,       LicenseTier.BIM,           true,  true,  true,  false)]
    [InlineData(LicenseSessionStatus.Active,       LicenseTier.Industrial,    true,  true,  true,  true)]
    public void SessionRules_DecideTheGate(LicenseSessionStatus status, LicenseTier tier,
        bool active, bool georef, bool assembly, bool awp)
    {
        var s = new LicenseSession
        {
            Status = status, Tier = tier, Email = "user@example.com", ServerConfirmed = true,
        };
        Assert.Equal(active, s.IsActive);
        Assert.Equal(georef, s.CanUseGeoref);
        Assert.Equal(assembly, s.CanExportAssembly);
        Assert.Equal(awp, s.CanSeeAwpInProps);
        // Refusal returns null when allowed and a reason otherwise, and its answer must match the
        // session's own flags.
        Assert.Equal(active, LicenseGuard.Refusal(s, Req.Any) == null);
        Assert.Equal(assembly, LicenseGuard.Refusal(s, Req.AssemblyExport) == null);
        Assert.Equal(awp, LicenseGuard.Refusal(s, Req.Awp) == null);
    }

    /// <summary>
    /// A value that is not a string, a missing key, an array at top level and truncated JSON all
    /// give null.
    /// </summary>
    [Theory]
    [InlineData("{\"version\":\"1.2.3\",\"n\":1}", "version", "1.2.3")]
    [InlineData("{\"version\":\"1.2.3\"}", "signature", null)]
    [InlineData("{\"n\":1}", "n", null)]
    [InlineData("[\"version\"]", "version", null)]
    [InlineData("{\"version\":", "version", null)]
    public void SimpleJsonParser_GetString(string json, string key, string? expected)
    {
        Assert.Equal(expected, SimpleJsonParser.GetString(json, key));
    }
}
