namespace RalviLia.Models;

/// <summary>
/// Sessão de licença (LicenseService.Current). Every licence decision (the gate, the ribbon, the
/// IFC window) reads these members, so it is the same wherever it is asked.
/// </summary>
public sealed class LicenseSession
{
    /// <summary>The signed-out session: nothing is granted.</summary>
    public static readonly LicenseSession NotLoggedIn = new();

    public LicenseSessionStatus Status { get; init; } = LicenseSessionStatus.NotLoggedIn;
    public LicenseTier Tier { get; init; } = LicenseTier.Unknown;
    public string? Email { get; init; }

    /// <summary>End of the trial, UTC.</summary>
    public DateTime? TrialEndsAt { get; init; }

    /// <summary>Token the server handed out for this session, sent back on validation and logout.</summary>
    public string? SessionToken { get; init; }

    /// <summary>
    /// True only for a session built from a server answer in this process. A session read back
    /// from the cache file shows its account and plan but grants nothing until the server confirms it.
    /// </summary>
    internal bool ServerConfirmed { get; init; }

    internal LicenseSession() { }

    /// <summary>A trial counts only with an end date still ahead of now.</summary>
    private bool IsTrialRunning =>
        Status == LicenseSessionStatus.Trial && TrialEndsAt.HasValue && TrialEndsAt.Value > DateTime.UtcNow;

    /// <summary>An active paid plan (Active, GracePeriod) or a running trial, confirmed by the server.</summary>
    public bool IsActive =>
        ServerConfirmed &&
        (Status == LicenseSessionStatus.Active || Status == LicenseSessionStatus.GracePeriod || IsTrialRunning);

    /// <summary>An account e-mail is stored: Logout is offered instead of Login.</summary>
    public bool ShowLogout => !string.IsNullOrEmpty(Email);

    /// <summary>Georreferência: planos BIM e Industrial.</summary>
    public bool CanUseGeoref => IsActive && (Tier == LicenseTier.BIM || Tier == LicenseTier.Industrial);

    /// <summary>Exportação por subconjunto: planos BIM e Industrial.</summary>
    public bool CanExportAssembly => IsActive && (Tier == LicenseTier.BIM || Tier == LicenseTier.Industrial);

    /// <summary>AWP: plano Industrial.</summary>
    public bool CanSeeAwpInProps => IsActive && Tier == LicenseTier.Industrial;

    public string TierDisplayName => Tier switch
    {
        LicenseTier.IFC => "IFC",
        LicenseTier.BIM => "BIM",
        LicenseTier.Industrial => "Industrial",
        _ => Status == LicenseSessionStatus.Trial ? "Trial" : "—",
    };
}
