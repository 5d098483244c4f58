using GalvaLia.Engine;

namespace GalvaLia.Service;

/// <summary>
/// <c>sysmon-config render &lt;file&gt;</c>: writes this installation's bin folder (the folder this program
/// runs from) into a Sysmon configuration template in place of <see cref="SysmonVerification.BinToken"/>.
/// </summary>
public static class SysmonConfigCommand
{
    public static int Run(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // The input must be exactly three arguments with render, in any case, second (as in
        // sysmon-config render cfg.xml); args[0] is not checked here.
        if (args.Length != 3 || !args[1].Equals("render", StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine("usage: aegis-service sysmon-config render <file>");
            return 2;
        }

        var path = Path.GetFullPath(args[2]);
        try
        {
            var template = File.ReadAllText(path);
            // The tokens are counted in the template before rendering, because the rendered text
            // is what gets written and the count is only for the message.
            var tokens = CountOf(template, SysmonVerification.BinToken);
            var rendered = SysmonVerification.RenderConfig(template, AppContext.BaseDirectory);
            // The file is rewritten even when it holds no token.
            File.WriteAllText(path, rendered);
            Console.WriteLine(tokens == 0
                ? $"{path}: no {SysmonVerification.BinToken} in it; left as it was."
                : $"{path}: {tokens} {SysmonVerification.BinToken} replaced with {Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)}.");
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Console.Error.WriteLine($"sysmon-config: {path} could not be rendered: {ex.Message}");
            return 1;
        }
    }

    private static int CountOf(string text, string token)
    {
        var count = 0;
        // Each search resumes past the end of the last match, so matches never overlap: token aa
        // in aaaa is found at 0 and 2, count 2.
        for (var at = text.IndexOf(token, StringComparison.Ordinal); at >= 0; at = text.IndexOf(token, at + token.Length, StringComparison.Ordinal))
            count++;
        return count;
    }
}
