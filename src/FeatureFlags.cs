namespace RalviLia;

/// <summary>
/// Feature flags compile-time for RalviLia.
/// Edit and rebuild to toggle behavior.
/// </summary>
internal static class FeatureFlags
{
    /// <summary>
    /// Compile-time switch for the probe commands; a change needs a rebuild.
    /// </summary>
    public const bool ProbeCommands = false;
}
