using GalvaLia.Stubs.ModelWriter;

namespace GalvaLia.Tests.Reasoning;

/// <summary>The stub writer's tiny models in a fresh temp folder, removed afterwards.</summary>
public sealed class TinyModelFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "galvalia-models-" + Guid.NewGuid().ToString("N"));

    public TinyModelFolder() => TinyModels.WriteAll(Path);

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
