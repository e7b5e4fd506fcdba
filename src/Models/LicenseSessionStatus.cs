namespace RalviLia.Models;

/// <summary>
/// Status da sessão de licença.
/// </summary>
public enum LicenseSessionStatus
{
    /// <summary>
    /// Session states; the startup check shows trial days only for Trial.
    /// </summary>
    Active,
    Trial,
    Inactive,
    GracePeriod,
    NotLoggedIn,
    Error
}
