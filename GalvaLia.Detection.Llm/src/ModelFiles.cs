using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using GalvaLia.Reasoning.Io;

namespace GalvaLia.Detection.Llm;

/// <summary>One observation about the model files on disk.</summary>
public sealed record ModelFileProblem(string Severity, string Message, string Remedy);

/// <summary>
/// The model files on disk, checked before a load is attempted. Loading a device image is the
/// last place to discover that the filename is off by one or the download is a 127-byte Git LFS
/// pointer, so the failure is reported here, early, with what to do about it.
/// </summary>
public sealed record ModelFileCheck(ModelSet? Files, IReadOnlyList<ModelFileProblem> Problems)
{
    /// <summary>
    /// Ok needs both a resolved ModelSet and no ERROR. WARN entries never block it.
    /// </summary>
    public bool Ok => Files is not null && !Problems.Any(p => p.Severity == "ERROR");
}

/// <summary>
/// Verifies the model files against <c>models/models.json</c>.
/// </summary>
public static class ModelFiles
{
    /// <summary>
    /// GGUF starts with the ASCII letters G G U F. Matching that is not bureaucracy: the most
    /// likely real-world failure is that Git LFS stored a 127-byte pointer under the model's
    /// filename, and that pointer is a text file a loader reports as a corrupt model.
    /// </summary>
    private static readonly byte[] GgufMagic = "GGUF"u8.ToArray();

    /// <summary>
    /// The smallest the base may be. This is a floor, not the real size: a Q4_K_M Llama 3.2 3B
    /// is about 1.9 GB, so a file well below this is not a model at all.
    /// </summary>
    public const long MinimumPlausibleBaseBytes = 1_200L * 1024 * 1024;

    /// <summary>
    /// 4.5 GB leaves room for larger builds of a 3B base.
    /// </summary>
    public const long MaximumPlausibleBaseBytes = 4_500L * 1024 * 1024;

    /// <summary>
    /// A LoRA is megabytes. Several gigabytes is a merged model, and loading it as an adapter
    /// means a fine-tune that changes behaviour with no hot-swap and no rollback.
    /// </summary>
    public const long MaximumPlausibleAdapterBytes = 900L * 1024 * 1024;

    private const string BaseRemedy =
        "Convert from the FP16 Llama-3.2-3B-Instruct base, quantised Q4_K_M. NOT from the " +
        "bnb-4bit checkpoint: a 4-bit checkpoint cannot be converted to GGUF at all. See " +
        "docs/MODEL-SETUP.md.";

    private const string AdapterRemedy =
        "Convert your LoRA with convert_lora_to_gguf.py. It loads as a SEPARATE adapter, not " +
        "merged into the base, so a retrain hot-swaps without touching the 2 GB base.";

    private const string ManifestRemedy =
        "models/models.json is the one place the file names are pinned. Add or correct the entry " +
        "there rather than renaming files to match code. See docs/MODEL-SETUP.md.";

    private const string TriageRemedy =
        "The triage tier is a stock Llama-3.2-1B-Instruct GGUF, Q4_K_M, named in models/models." +
        "json under \"triage\". Without it every behavioural incident is still explained, by the " +
        "deep tier alone.";

    /// <summary>
    /// The smallest and largest the triage model may be. The floor keeps a filename that points
    /// at nothing useful from being loaded as the fast tier; the ceiling stays below what marks
    /// out a 3B, which would defeat the point of a fast tier.
    /// </summary>
    public const long MinimumPlausibleTriageBytes = 400L * 1024 * 1024;
    public const long MaximumPlausibleTriageBytes = 1_600L * 1024 * 1024;

    public static ModelFileCheck Check(LlmOptions options, bool verifyHashes = false)
    {
        ArgumentNullException.ThrowIfNull(options);

        var problems = new List<ModelFileProblem>();
        if (!Directory.Exists(options.ModelDirectory))
        {
            problems.Add(new ModelFileProblem(
                "ERROR",
                $"model directory not found: {options.ModelDirectory}",
                Remedy: "Create it, or pass --model-dir. See docs/MODEL-SETUP.md."));
            // Returns at once without reading the manifest, so a missing directory yields exactly
            // one problem.
            return new ModelFileCheck(null, problems);
        }

        ModelManifest? manifest = TryLoadManifest(options.ManifestPath, problems);
        if (manifest is null)
        {
            return new ModelFileCheck(null, problems);
        }

        string basePath = Path.Combine(options.ModelDirectory, manifest.Base.File);
        string adapterPath = Path.Combine(options.ModelDirectory, manifest.Adapter.File);

        CheckOne(problems, basePath, "base model", manifest.Base,
            MinimumPlausibleBaseBytes, MaximumPlausibleBaseBytes, BaseRemedy, verifyHashes);
        // A 1024-byte floor for the adapter only catches near-empty files, because an adapter has
        // no meaningful lower size.
        CheckOne(problems, adapterPath, "LoRA adapter", manifest.Adapter,
            minimumBytes: 1024,
            maximumBytes: MaximumPlausibleAdapterBytes,
            AdapterRemedy, verifyHashes);

        // The adapter is not portable across prompts it was not trained against, so this is the
        // one check that can be wrong about a perfectly intact file.
        CheckSystemPrompt(problems, manifest.Adapter);

        // Files is set even when problems include ERRORs. Callers must check Ok, not only that
        // Files is non-null.
        return new ModelFileCheck(new ModelSet(basePath, adapterPath, manifest), problems);
    }

    /// <summary>
    /// Whether the triage tier's file is present and plausible, and where it is. The path is
    /// null when the manifest names no triage model or any check on it reports an error.
    /// </summary>
    public static (string? Path, IReadOnlyList<ModelFileProblem> Problems) CheckTriage(
        LlmOptions options, bool verifyHashes = false)
    {
        ArgumentNullException.ThrowIfNull(options);

        var problems = new List<ModelFileProblem>();
        if (!Directory.Exists(options.ModelDirectory))
        {
            problems.Add(new ModelFileProblem(
                "ERROR", $"model directory not found: {options.ModelDirectory}", TriageRemedy));
            return (null, problems);
        }

        ModelManifest? manifest = TryLoadManifest(options.ManifestPath, problems);
        ModelManifestEntry? triage = manifest?.Triage;
        // An empty triage file name counts as absent. The "names no triage model" error is added
        // only when the manifest itself loaded; otherwise TryLoadManifest has already reported
        // why.
        if (triage is null || string.IsNullOrEmpty(triage.File))
        {
            if (manifest is not null)
            {
                problems.Add(new ModelFileProblem(
                    "ERROR", "models/models.json names no triage model", TriageRemedy));
            }
            return (null, problems);
        }

        string path = Path.Combine(options.ModelDirectory, triage.File);
        CheckOne(problems, path, "triage model", triage,
            MinimumPlausibleTriageBytes, MaximumPlausibleTriageBytes, TriageRemedy, verifyHashes);
        // The path is withheld on any ERROR but still returned with WARNs only, matching how Ok
        // treats the main set.
        return (problems.Any(p => p.Severity == "ERROR") ? null : path, problems);
    }

    private static ModelManifest? TryLoadManifest(string path, List<ModelFileProblem> problems)
    {
        if (!File.Exists(path))
        {
            problems.Add(new ModelFileProblem(
                "ERROR", $"model manifest not found: {path}", ManifestRemedy));
            return null;
        }

        ModelManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<ModelManifest>(
                File.ReadAllText(path),
                new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip });
        }
        catch (JsonException ex)
        {
            problems.Add(new ModelFileProblem(
                "ERROR", $"model manifest is not valid JSON: {path}. {ex.Message}", ManifestRemedy));
            return null;
        }

        // Deserialize returns null when the file's content is the JSON literal null.
        if (manifest is null)
        {
            problems.Add(new ModelFileProblem("ERROR", $"model manifest is empty: {path}", ManifestRemedy));
            return null;
        }

        var missing = new List<string>();
        // The null-conditional operator means a missing base or adapter object is reported the
        // same way as a missing file name. Both gaps are gathered into one message, joined as
        // "base.file and adapter.file".
        if (string.IsNullOrWhiteSpace(manifest.Base?.File)) { missing.Add("base.file"); }
        if (string.IsNullOrWhiteSpace(manifest.Adapter?.File)) { missing.Add("adapter.file"); }
        if (missing.Count > 0)
        {
            problems.Add(new ModelFileProblem(
                "ERROR", $"model manifest is missing {string.Join(" and ", missing)}: {path}", ManifestRemedy));
            return null;
        }

        return manifest;
    }

    private static void CheckSystemPrompt(List<ModelFileProblem> problems, ModelManifestEntry adapter)
    {
        string rendered = ModelContract.SystemPromptSha256();
        // Missing only WARNs, because drift cannot be judged without a recorded value. The message
        // quotes the current hash so it can be pasted into the manifest.
        if (string.IsNullOrWhiteSpace(adapter.SystemPromptSha256))
        {
            problems.Add(new ModelFileProblem(
                "WARN",
                "the manifest does not record which system prompt this adapter was trained " +
                "against, so a prompt change cannot be detected",
                Remedy: $"Add adapter.system_prompt_sha256 to models/models.json. The current " +
                        $"value is {rendered}."));
            return;
        }

        // Case is ignored, so a hash recorded in uppercase hex still matches the rendered value.
        if (!string.Equals(adapter.SystemPromptSha256, rendered, StringComparison.OrdinalIgnoreCase))
        {
            problems.Add(new ModelFileProblem(
                "ERROR",
                $"the system prompt has changed since this adapter was trained. " +
                $"Manifest records {Short(adapter.SystemPromptSha256)}, we now render {Short(rendered)}. " +
                $"The adapter would be working from instructions it never saw.",
                "Either restore the trained prompt, or retrain the adapter and update " +
                "models/models.json and fixtures/model-parity-golden.json together."));
        }
    }

    private static void CheckOne(
        List<ModelFileProblem> problems,
        string path,
        string label,
        ModelManifestEntry entry,
        long minimumBytes,
        long maximumBytes,
        string remedy,
        bool verifyHashes)
    {
        if (!File.Exists(path))
        {
            problems.Add(new ModelFileProblem("ERROR", $"{label} not found: {path}", remedy));
            return;
        }

        var info = new FileInfo(path);
        if (info.Length == 0)
        {
            problems.Add(new ModelFileProblem("ERROR", $"{label} is empty: {path}", remedy));
            return;
        }

        // The magic test comes before the size test so that a tiny non-GGUF file gets one ERROR
        // naming its header. Without that order it would also get a misleading "smaller than the
        // floor" WARN.
        if (!HasGgufMagic(path, out string headerSeen))
        {
            problems.Add(new ModelFileProblem(
                "ERROR",
                $"{label} is not a GGUF file: {path} begins with '{headerSeen}', expected 'GGUF'. " +
                (info.Length < 4096
                    ? "It is small enough to be a Git LFS pointer or an error page rather than a model."
                    : string.Empty),
                remedy));
            return;
        }

        // Size outside the plausible range is only a WARN, so Ok can still be true. The ceiling
        // message mentions a LoRA for every label, including the base and triage files.
        if (info.Length < minimumBytes)
        {
            problems.Add(new ModelFileProblem(
                "WARN",
                $"{label} is {Size(info.Length)}, smaller than the expected {Size(minimumBytes)} floor",
                remedy));
        }
        else if (info.Length > maximumBytes)
        {
            problems.Add(new ModelFileProblem(
                "WARN",
                $"{label} is {Size(info.Length)}, larger than the expected {Size(maximumBytes)} ceiling. " +
                $"A LoRA this large is usually a merged model rather than an adapter.",
                remedy));
        }

        // Hashing reads the whole file, which is gigabytes for the base, so it runs only when
        // asked. When it is off, a wrong file of the right size and header passes.
        if (!verifyHashes)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(entry.Sha256))
        {
            problems.Add(new ModelFileProblem(
                "WARN", $"{label} has no sha256 in the manifest, so its identity cannot be verified", ManifestRemedy));
            return;
        }

        string actual = Sha256OfFile(path);
        // Sha256OfFile yields lowercase hex. The comparison ignores case, so a manifest value
        // pasted in uppercase still matches.
        if (!string.Equals(actual, entry.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            problems.Add(new ModelFileProblem(
                "ERROR",
                $"{label} is not the file the manifest pins: expected sha256 {Short(entry.Sha256)}, " +
                $"got {Short(actual)}. Same name, different weights.",
                "If this is a deliberate new conversion, update models/models.json and re-run --verify " +
                "so the new file is validated rather than assumed."));
        }
    }

    private static string Sha256OfFile(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// Compares the four magic bytes with what is at the start of the file, and reports what was
    /// found in the message (an LFS pointer and a truncated download are both worth naming out
    /// loud). Unreadable is a no rather than a crash so the caller has one report to give.
    /// </summary>
    private static bool HasGgufMagic(string path, out string actual)
    {
        Span<byte> header = stackalloc byte[4];
        try
        {
            using FileStream stream = File.OpenRead(path);
            // ReadAtLeast with throwOnEndOfStream false returns however many bytes exist. A file
            // of 1 to 3 bytes is reported here as too short rather than raising
            // EndOfStreamException.
            if (stream.ReadAtLeast(header, 4, throwOnEndOfStream: false) < 4)
            {
                actual = "<shorter than 4 bytes>";
                return false;
            }
        }
        catch (IOException)
        {
            actual = "<unreadable>";
            return false;
        }

        if (header.SequenceEqual(GgufMagic))
        {
            actual = "GGUF";
            return true;
        }

        // Printable ASCII bytes (32 to 126) are shown as characters and anything else as \xNN. So
        // a pointer file shows as readable text such as "vers", and binary junk stays on one line
        // of the message.
        actual = string.Concat(header.ToArray().Select(
            (byte b) => b is >= 32 and < 127 ? ((char)b).ToString() : $"\\x{b:x2}"));
        return false;
    }

    /// <summary>
    /// Trims hashes to 12 characters for messages. Shorter strings, including empty ones, are
    /// returned whole.
    /// </summary>
    private static string Short(string hash) =>
        hash.Length > 12 ? hash[..12] + "..." : hash;

    private static string Size(long bytes)
    {
        // Uses binary units. For example, 1_258_291_200 bytes is 1200 MiB and prints as "1200 MB".
        // Below 1024 bytes it prints a raw count.
        if (bytes >= 1L << 20)
        {
            return (bytes / 1048576.0).ToString("F0", CultureInfo.InvariantCulture) + " MB";
        }
        if (bytes >= 1L << 10)
        {
            return (bytes / 1024.0).ToString("F0", CultureInfo.InvariantCulture) + " KB";
        }

        return $"{bytes} bytes";
    }
}
