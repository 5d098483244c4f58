using System.Text.Json;
using System.Text.Json.Nodes;
using GalvaLia.Detection.Abstractions;
using GalvaLia.Response;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Service;

/// <summary>
/// The engine settings a machine's owner chooses: the "Engine" section of
/// <c>%ProgramData%\GalvaLia\appsettings.json</c>, plus the directories named in <c>AEGIS_WATCH_DIRS</c> and
/// <c>AEGIS_EXCLUDE_DIRS</c> (semicolon-separated).
/// </summary>
/// <remarks>
/// A missing file or key means the shipped default; a value that cannot be used is logged and the default
/// taken, so a bad edit never keeps the service from starting.
/// </remarks>
public sealed class EngineConfiguration
{
    public const string Section = "Engine";

    /// <summary>Where the service's settings live: ProgramData, because the service runs with no application directory of its own.</summary>
    public static string FilePath { get; } = Path.Combine(ServiceLayout.DataRoot, "appsettings.json");

    private static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };

    public IReadOnlyList<string> WatchDirectories { get; private init; } = [];
    public IReadOnlyList<string> ScanExclusions { get; private init; } = [];

    /// <summary>The reasoner's context size in tokens.</summary>
    public uint ReasoningContextSize { get; private init; } = 6144u;

    /// <summary>The reasoner's thread count; 0 lets the engine measure it.</summary>
    public int ReasoningThreads { get; private init; }

    private string? ExplainSeverity { get; init; }
    private string? AutoSuspend { get; init; }

    public static EngineConfiguration Load(ILogger logger) =>
        Load(FilePath, Environment.GetEnvironmentVariable("AEGIS_WATCH_DIRS"),
            Environment.GetEnvironmentVariable("AEGIS_EXCLUDE_DIRS"), logger);

    public static EngineConfiguration Load(string path, string? watchVariable, string? excludeVariable, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        JsonObject? engine = null;
        try
        {
            if (File.Exists(path))
                engine = ReadRoot(path)[Section] as JsonObject;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            logger.LogWarning("Settings file {Path} could not be read ({Reason}); the engine runs on its defaults.", path, ex.Message);
        }

        var contextSize = Number(engine, "ReasoningContextSize");
        var threads = Number(engine, "ReasoningThreads");
        return new EngineConfiguration
        {
            WatchDirectories = [.. Strings(engine, "WatchDirectories"), .. Split(watchVariable)],
            ScanExclusions = [.. Strings(engine, "ScanExclusions"), .. Split(excludeVariable)],
            ReasoningContextSize = contextSize is > 0 and <= uint.MaxValue ? (uint)contextSize : 6144u,
            ReasoningThreads = threads is > 0 and <= int.MaxValue ? (int)threads : 0,
            ExplainSeverity = Text(engine, "ExplainSeverity"),
            AutoSuspend = Text(engine, "AutoSuspend"),
        };
    }

    /// <summary>The configured directories to watch that exist now; each one that does not is logged and left out.</summary>
    public IReadOnlyList<string> ExistingWatchDirectories(ILogger logger)
    {
        List<string> existing = [];
        foreach (var directory in WatchDirectories)
        {
            if (Path.IsPathFullyQualified(directory) && Directory.Exists(directory))
                existing.Add(Path.GetFullPath(directory));
            else
                logger.LogWarning("Watch directory {Directory} does not exist (or is not a full path); it is not watched.", directory);
        }
        return existing.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The configured scan exclusions that name a folder: a full path, not a volume root (excluding a
    /// whole drive would turn the scanner off without saying so).
    /// </summary>
    public IReadOnlyList<string> UsableScanExclusions(ILogger logger)
    {
        List<string> usable = [];
        foreach (var directory in ScanExclusions)
        {
            var full = Path.IsPathFullyQualified(directory) ? Path.GetFullPath(directory) : null;
            if (full is null || string.Equals(Path.TrimEndingDirectorySeparator(full),
                    Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full) ?? ""), StringComparison.OrdinalIgnoreCase))
                logger.LogWarning("Scan exclusion {Directory} is not a full folder path; it is ignored and the folder is scanned.", directory);
            else
                usable.Add(Path.TrimEndingDirectorySeparator(full));
        }
        return usable.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The severity from which detections are explained by the reasoner; High unless configured.</summary>
    public DetectionSeverity ExplainThreshold(ILogger logger)
    {
        if (ExplainSeverity is null)
            return DetectionSeverity.High;
        if (Enum.TryParse<DetectionSeverity>(ExplainSeverity, ignoreCase: true, out var severity)
            && Enum.IsDefined(severity))
            return severity;
        logger.LogWarning("ExplainSeverity '{Value}' is not a severity ({Names}); High is used.",
            ExplainSeverity, string.Join(", ", Enum.GetNames<DetectionSeverity>()));
        return DetectionSeverity.High;
    }

    /// <summary>The saved automatic-suspension choice, or the shipped default.</summary>
    public AutoSuspend AutoSuspendSetting(ILogger logger)
    {
        if (AutoSuspend is null)
            return AutoSuspendPolicy.Default;
        if (!AutoSuspendPolicy.TryParse(AutoSuspend, out var value))
            logger.LogWarning("AutoSuspend '{Value}' is not one of critical, high or both; {Default} is used.",
                AutoSuspend, AutoSuspendPolicy.WireName(value));
        return value;
    }

    /// <summary>
    /// Writes the choice into the settings file, keeping every other setting in it, so it survives a restart.
    /// </summary>
    /// <exception cref="InvalidOperationException">The file exists and is not a JSON object; it is left as it is.</exception>
    public static void SaveAutoSuspend(AutoSuspend value) => SaveAutoSuspend(FilePath, value);

    public static void SaveAutoSuspend(string path, AutoSuspend value)
    {
        JsonObject root;
        try
        {
            root = File.Exists(path) ? ReadRoot(path) : new JsonObject();
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"{path} is not valid JSON ({ex.Message})", ex);
        }
        if (root[Section] is not JsonObject engine)
            root[Section] = engine = new JsonObject();
        engine["AutoSuspend"] = AutoSuspendPolicy.WireName(value);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, path, overwrite: true);
    }

    private static JsonObject ReadRoot(string path) =>
        JsonNode.Parse(File.ReadAllText(path), NodeOptions,
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
            as JsonObject ?? throw new InvalidOperationException($"{path} does not hold a JSON object");

    private static IEnumerable<string> Split(string? variable) =>
        (variable ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static IEnumerable<string> Strings(JsonObject? section, string key) =>
        section?[key] switch
        {
            JsonArray array => array.Select(item => item?.GetValueKind() == JsonValueKind.String ? item.GetValue<string>().Trim() : "")
                .Where(item => item.Length > 0).ToList(),
            JsonValue single when single.GetValueKind() == JsonValueKind.String => Split(single.GetValue<string>()),
            _ => [],
        };

    private static long? Number(JsonObject? section, string key) =>
        section?[key] is JsonValue value && value.GetValueKind() == JsonValueKind.Number && value.TryGetValue<long>(out var number)
            ? number
            : null;

    private static string? Text(JsonObject? section, string key) =>
        section?[key] is JsonValue value && value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : null;
}
