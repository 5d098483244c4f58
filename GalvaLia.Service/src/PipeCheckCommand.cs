using System.Security.Principal;
using GalvaLia.Engine.Contract;
using GalvaLia.Engine.Ipc;

namespace GalvaLia.Service;

/// <summary>
/// <c>aegis-service pipe-check</c>: reaches the engine's command pipe and prints what it learns.
/// </summary>
/// <remarks>
/// The GUI runs from an operator's account, and every action it sends rides this pipe — rescan,
/// pause, disable/enable respond, the dashboard's live counts. A pipe ACL that does not grant the
/// account's identity turns every one of those into the GUI's "engine not running" without
/// <c>Get-Service</c> ever disagreeing (v1.0.49). <see cref="EngineCommandClient"/>'s default pipe
/// name is the engine's, so this asks the engine itself before anyone is confused.
/// </remarks>
public static class PipeCheckCommand
{
    // `Task<int>`: the send is awaited rather than blocked on.
    public static async Task<int> RunAsync(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);

        string? pipe = null;
        string? outPath = null;
        // Parsing starts at 1 because args[0] is the "pipe-check" verb; any unknown or valueless
        // flag prints usage and returns 2.
        for (var i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--pipe" when i + 1 < args.Length: pipe = args[++i]; break;
                case "--out" when i + 1 < args.Length: outPath = args[++i]; break;
                default:
                    Console.Error.WriteLine("usage: aegis-service pipe-check [--pipe <name>] [--out <file>]");
                    return 2;
            }
        }

        using var identity = WindowsIdentity.GetCurrent();
        // Elevation is reported because the result can differ between an elevated and a plain
        // prompt for the same account.
        var elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);

        // A null pipe name leaves the client on its default name.
        var client = new EngineCommandClient(pipe);
        var result = await client
            .SendAsync(new EngineCommand { Kind = EngineCommandKind.Ping }, TimeSpan.FromSeconds(20))
            .ConfigureAwait(false);

        // Only the literal "pong" outcome counts as reached; any other outcome or failure returns
        // 1.
        var reached = result.Outcome == "pong";
        var report =
            $"account : {identity.Name} ({(elevated ? "elevated" : "not elevated")}){Environment.NewLine}" +
            $"outcome : {result.Outcome}{Environment.NewLine}" +
            $"detail  : {result.Detail}{Environment.NewLine}" +
            (reached
                ? $"REACHED: this account can use the GUI's actions.{Environment.NewLine}"
                : $"NOT REACHED: GUI actions from this account will fail.{Environment.NewLine}");

        Console.Write(report);
        if (outPath is not null)
            File.WriteAllText(outPath, report);

        return reached ? 0 : 1;
    }
}
