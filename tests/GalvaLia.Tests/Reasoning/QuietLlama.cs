/*
 * At module load, sends LLamaSharp's native logging to a static no-op callback, silencing it for
 * every test.
 */
using System.Runtime.CompilerServices;
using LLama.Native;

namespace GalvaLia.Tests.Reasoning;

internal static class QuietLlama
{
    private static readonly NativeLogConfig.LLamaLogCallback Drop = (_, _) => { };

    [ModuleInitializer]
    internal static void Init() => NativeLibraryConfig.All.WithLogCallback(Drop);
}
