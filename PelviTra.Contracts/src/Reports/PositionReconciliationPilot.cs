namespace PelviTra.Contracts.Reports;

public static class PositionReconciliationPilot
{
    /// <summary>
    /// Configuration key whose raw value is passed to IsRestricted.
    /// </summary>
    public const string RestrictConfigurationKey = "Reports:Reconciliation:RestrictToPilot";
    private const string PilotEmail = "pilot.user@example.com";

    // Fail closed: missing, blank, malformed, or True all keep reconciliation
    // restricted. Only an explicit False removes the admin/pilot gate.
    public static bool IsRestricted(string? configuredValue) =>
        !bool.TryParse(configuredValue, out var enabled) || enabled;

    /// <summary>
    /// Surrounding whitespace and letter case are ignored; a null email never matches.
    /// </summary>
    public static bool MatchesEmail(string? email) =>
        string.Equals(email?.Trim(),
            PilotEmail,
            StringComparison.OrdinalIgnoreCase);
}
