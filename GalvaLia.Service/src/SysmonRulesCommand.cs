using GalvaLia.Detection.Sigma;

namespace GalvaLia.Service;

/// <summary>
/// <c>sysmon-rules [--list]</c>: how many of the shipped Sigma rules can fire only with Sysmon
/// (<see cref="SysmonDependency.RulesNeedingSysmon"/> over the content root's <c>rules</c> folder).
/// </summary>
/// <remarks>
/// The count is the first line of standard output, alone, so the installer build can read it; with
/// <c>--list</c> each rule follows with its title, logsource category and source file.
/// </remarks>
public static class SysmonRulesCommand
{
    public static int Run(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var list = args.Skip(1).Any(a => a.Equals("--list", StringComparison.OrdinalIgnoreCase));
        if (args.Skip(1).Any(a => !a.Equals("--list", StringComparison.OrdinalIgnoreCase)))
        {
            Console.Error.WriteLine("usage: aegis-service sysmon-rules [--list]");
            return 2;
        }

        var rules = Path.Combine(ServiceLayout.FindContentRoot(), "rules");
        if (!Directory.Exists(rules))
        {
            Console.Error.WriteLine($"sysmon-rules: there is no rules folder at {rules}.");
            return 1;
        }

        var needing = SysmonDependency.RulesNeedingSysmon(rules);
        Console.WriteLine(needing.Count);
        if (list)
        {
            foreach (var rule in needing.OrderBy(r => r.SourcePath, StringComparer.OrdinalIgnoreCase))
                Console.WriteLine($"  {rule.Title} [{rule.LogsourceCategory}]  {rule.SourcePath}");
        }
        Console.Error.WriteLine($"{needing.Count} rule(s) under {rules} can fire only with Sysmon.");
        return 0;
    }
}
