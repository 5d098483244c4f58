using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using GalvaLia.Common.Events;
using GalvaLia.Common.Platform;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Collector.Enrichment;

/// <summary>
/// Static metadata for the binary behind an image path: its VERSIONINFO strings, SHA-256 and
/// Authenticode state. Only kernel-resolved paths are read (a path taken from a command line names
/// whatever the caller wrote). Results are cached per path, size and last write time.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ImageEnricher
{
    private const int MaxCached = 4096;

    private readonly ILogger? _logger;
    private readonly Func<string, ImageEnrichment?>? _source;
    private readonly ConcurrentDictionary<(string Path, long Size, DateTime Written), ImageEnrichment> _cache = new();

    private long _attempted, _cacheHits, _skippedNotKernel, _failedUnreadable;

    /// <param name="source">Reads the enrichment for a path in place of the file on disk; null reads the file.</param>
    public ImageEnricher(ILogger? logger, Func<string, ImageEnrichment?>? source)
    {
        _logger = logger;
        _source = source;
    }

    public long Attempted => Interlocked.Read(ref _attempted);
    public long CacheHits => Interlocked.Read(ref _cacheHits);
    public long SkippedNotKernel => Interlocked.Read(ref _skippedNotKernel);
    public long FailedUnreadable => Interlocked.Read(ref _failedUnreadable);

    /// <summary>The enrichment for <paramref name="imagePath"/>, or null when it is not kernel-sourced or cannot be read.</summary>
    public ImageEnrichment? Enrich(string? imagePath, ImagePathSource pathSource)
    {
        if (pathSource != ImagePathSource.Kernel || string.IsNullOrEmpty(imagePath))
        {
            Interlocked.Increment(ref _skippedNotKernel);
            return null;
        }
        Interlocked.Increment(ref _attempted);
        try
        {
            if (_source is not null)
                return _source(imagePath);

            var file = new FileInfo(imagePath);
            var key = (imagePath.ToUpperInvariant(), file.Length, file.LastWriteTimeUtc);
            if (_cache.TryGetValue(key, out var cached))
            {
                Interlocked.Increment(ref _cacheHits);
                return cached;
            }

            string sha256;
            using (var stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                sha256 = Convert.ToHexStringLower(SHA256.HashData(stream));
            var version = FileVersionInfo.GetVersionInfo(imagePath);
            var enrichment = new ImageEnrichment(
                version.OriginalFilename ?? string.Empty,
                version.FileDescription ?? string.Empty,
                version.ProductName ?? string.Empty,
                version.CompanyName ?? string.Empty,
                sha256,
                Authenticode.Check(imagePath));

            if (_cache.Count >= MaxCached) _cache.Clear();
            _cache[key] = enrichment;
            return enrichment;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Interlocked.Increment(ref _failedUnreadable);
            _logger?.LogDebug("Image {Path} could not be read for enrichment: {Error}", imagePath, ex.Message);
            return null;
        }
    }
}
