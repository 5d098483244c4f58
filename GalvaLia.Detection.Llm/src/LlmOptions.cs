using System.Text.Json.Serialization;

namespace GalvaLia.Detection.Llm;

/// <summary>Where the local models are and how they run.</summary>
public sealed record LlmOptions
{
    /// <summary>The folder holding the GGUF files and <c>models.json</c>.</summary>
    public string ModelDirectory { get; init; } = "models";

    private string? _manifestPath;

    /// <summary>The manifest; <c>models.json</c> in <see cref="ModelDirectory"/> unless set.</summary>
    public string ManifestPath
    {
        get => _manifestPath ?? Path.Combine(ModelDirectory, "models.json");
        init => _manifestPath = value;
    }

    /// <summary>Context window of the deep tier, in tokens.</summary>
    public uint ContextSize { get; init; } = 6144u;

    /// <summary>CPU threads for inference when no <see cref="InferenceGate"/> sets them.</summary>
    public int Threads { get; init; } = Math.Max(1, Environment.ProcessorCount - 1);
}

/// <summary>One file named in <c>models.json</c>.</summary>
public sealed record ModelManifestEntry
{
    [JsonPropertyName("file")] public string File { get; init; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = "";
    /// <summary>For the adapter: the hash of the system prompt it was trained against.</summary>
    [JsonPropertyName("system_prompt_sha256")] public string SystemPromptSha256 { get; init; } = "";
}

/// <summary><c>models.json</c>: the deep tier's base and LoRA adapter, and the triage model.</summary>
public sealed record ModelManifest
{
    [JsonPropertyName("base")] public ModelManifestEntry Base { get; init; }
    [JsonPropertyName("adapter")] public ModelManifestEntry Adapter { get; init; }
    [JsonPropertyName("triage")] public ModelManifestEntry? Triage { get; init; }
}

/// <summary>The deep tier's files, resolved against the model directory.</summary>
public sealed record ModelSet(string BasePath, string AdapterPath, ModelManifest Manifest);

/// <summary>A model that could not be loaded; the message says why.</summary>
public sealed class LlmLoadException : Exception
{
    public LlmLoadException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>How the reasoning thread count was chosen, and the text that says so.</summary>
public sealed record ThreadTuning(
    int Threads,
    int Processors,
    IReadOnlyList<(int Threads, TimeSpan Median)> Measured,
    int Rounds,
    string Text);
