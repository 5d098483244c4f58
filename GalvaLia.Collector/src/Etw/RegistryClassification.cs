namespace GalvaLia.Collector.Etw;

/// <summary>Registry keys whose change makes something start on its own (autorun persistence).</summary>
public static class RegistryClassification
{
    private static readonly string[] AutorunFragments =
    [
        @"\software\microsoft\windows\currentversion\run",
        @"\software\wow6432node\microsoft\windows\currentversion\run",
        @"\software\microsoft\windows\currentversion\policies\explorer\run",
        @"\software\microsoft\windows nt\currentversion\winlogon",
        @"\software\microsoft\windows nt\currentversion\image file execution options",
        @"\software\microsoft\windows nt\currentversion\windows",
        @"\software\microsoft\active setup\installed components",
        @"\currentcontrolset\services\",
        @"\currentcontrolset\control\session manager",
    ];

    /// <summary>True when <paramref name="keyName"/> lies under a known autorun location (Run, RunOnce,
    /// Winlogon, IFEO, services, ...); the comparison ignores case.</summary>
    public static bool IsAutorunKey(string? keyName)
    {
        if (string.IsNullOrEmpty(keyName)) return false;
        var key = keyName.ToLowerInvariant();
        foreach (var fragment in AutorunFragments)
            if (key.Contains(fragment, StringComparison.Ordinal))
                return true;
        return false;
    }
}
