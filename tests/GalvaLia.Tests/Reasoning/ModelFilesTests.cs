/*
 * Checks the model-folder validator against the tiny models. A freshly written folder passes with
 * only size warnings and resolves the adapter and triage paths. A base model overwritten with
 * non-GGUF text fails with an error quoting its first four bytes. A manifest whose recorded
 * system-prompt hash no longer matches the code's also fails.
 */
using GalvaLia.Detection.Llm;
using GalvaLia.Stubs.ModelWriter;
using Xunit;

namespace GalvaLia.Tests.Reasoning;

public class ModelFilesTests
{
    [Fact]
    public void WrittenModelsPassWithOnlySizeWarnings()
    {
        using var models = new TinyModelFolder();
        // verifyHashes: true also checks file hashes; the Problems messages go into the assertion
        // text, so a failure shows what was flagged.
        var check = ModelFiles.Check(new LlmOptions { ModelDirectory = models.Path }, verifyHashes: true);
        Assert.True(check.Ok, string.Join("; ", check.Problems.Select(p => p.Message)));
        Assert.Equal(models.File(TinyModels.AdapterFile), check.Files!.AdapterPath);
        Assert.Equal(models.File(TinyModels.TriageFile), ModelFiles.CheckTriage(new LlmOptions { ModelDirectory = models.Path }).Path);
    }

    [Fact]
    public void AFileThatIsNotGgufIsAnError()
    {
        using var models = new TinyModelFolder();
        // Overwrites the base model with a Git LFS pointer line, whose first four bytes are 'vers'
        // instead of the GGUF magic.
        File.WriteAllText(models.File(TinyModels.BaseFile), "version https://git-lfs.github.com/spec/v1\n");
        var check = ModelFiles.Check(new LlmOptions { ModelDirectory = models.Path });
        Assert.False(check.Ok);
        Assert.Contains(check.Problems, p => p.Severity == "ERROR" && p.Message.Contains("begins with 'vers'"));
    }

    [Fact]
    public void AnAdapterTrainedOnAnotherSystemPromptIsAnError()
    {
        using var models = new TinyModelFolder();
        var manifest = models.File("models.json");
        // Replaces the expected system-prompt hash in models.json with a different 64-character
        // value, so the manifest no longer matches the current prompt.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace(
            GalvaLia.Reasoning.Io.ModelContract.SystemPromptSha256(), new string('0', 64)));
        var check = ModelFiles.Check(new LlmOptions { ModelDirectory = models.Path });
        Assert.False(check.Ok);
        Assert.Contains(check.Problems, p => p.Severity == "ERROR" && p.Message.Contains("system prompt has changed"));
    }
}
