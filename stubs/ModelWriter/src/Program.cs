// Stand-in entry point: writes the tiny models (see TinyModels.cs) into the folder given, by
// default content/models under the current directory.
namespace GalvaLia.Stubs.ModelWriter;

public static class Program
{
    public static int Main(string[] args)
    {
        var dir = args.Length > 0 ? args[0] : Path.Combine("content", "models");
        foreach (var path in TinyModels.WriteAll(dir))
            Console.WriteLine($"{new FileInfo(path).Length,10:N0}  {path}");
        return 0;
    }
}
