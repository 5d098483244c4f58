namespace GalvaLia.Service;

/// <summary>
/// Where the quarantine store and the response audit live — fixed, machine-
/// wide, under ProgramData.
/// </summary>
public static class QuarantineLayout
{
    /// <summary>
    /// CommonApplicationData resolves to the same folder for every account. The console and the
    /// service running as SYSTEM therefore read the same store.
    /// </summary>
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GalvaLia", "quarantine");

    /// <summary>
    /// The audit sits beside the quarantine folder, not inside it.
    /// </summary>
    public static string AuditPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GalvaLia", "actions.jsonl");
}
