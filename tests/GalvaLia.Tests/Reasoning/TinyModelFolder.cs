using GalvaLia.Stubs.ModelWriter;
using Xunit;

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

/// <summary>
/// The tests that load LLamaSharp's or ONNX Runtime's native code run one after another: under Wine, loading both at
/// once deadlocks (onnxruntime.dll's dxgi import registers a window class under the loader lock, while LLamaSharp's
/// Vulkan probe holds the display driver's first start and waits for that lock).
/// </summary>
[CollectionDefinition(Name)]
public sealed class NativeModelsCollection
{
    public const string Name = "native models";
}
