namespace GalvaLia.Tests.Detection;

/// <summary>The repository's content/ folder: AEGIS_CONTENT_ROOT, else found above the test exe.</summary>
static class ContentRoot
{
    public static string Path { get; } = Find();

    static string Find()
    {
        if (Environment.GetEnvironmentVariable("AEGIS_CONTENT_ROOT") is { Length: > 0 } set) return set;
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (Directory.Exists(System.IO.Path.Combine(dir.FullName, "content", "yara-rules")))
                return System.IO.Path.Combine(dir.FullName, "content");
        throw new DirectoryNotFoundException("no content/ folder above " + AppContext.BaseDirectory);
    }
}
