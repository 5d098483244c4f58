using System.Diagnostics;
using System.Text;
using LLama;
using LLama.Abstractions;
using LLama.Native;
using LLama.Sampling;

namespace GalvaLia.Detection.Llm;

/// <summary>
/// One LLamaSharp pass shared by both tiers: a fresh context, the prompt read in batch-sized
/// chunks, then tokens sampled under a GBNF grammar until the grammar closes (end of generation)
/// or the answer budget is spent. Progress is reported per chunk and per token.
/// </summary>
internal static class LlamaGeneration
{
    internal sealed record Run(string Text, int PromptTokens, int Generated, TimeSpan ReadingTime, TimeSpan Elapsed);

    /// <summary>Wraps a prompt in the Llama 3 chat layout the instruct models read.</summary>
    internal static string ChatPrompt(string system, string user) =>
        "<|begin_of_text|><|start_header_id|>system<|end_header_id|>\n\n" + system +
        "<|eot_id|><|start_header_id|>user<|end_header_id|>\n\n" + user +
        "<|eot_id|><|start_header_id|>assistant<|end_header_id|>\n\n";

    internal static LLamaToken[] Tokenize(LLamaWeights weights, string prompt) =>
        weights.Tokenize(prompt, add_bos: false, special: true, Encoding.UTF8);

    internal static async Task<Run> RunAsync(
        LLamaWeights weights,
        IContextParams parameters,
        LoraAdapter? adapter,
        LLamaToken[] prompt,
        string grammar,
        int maxTokens,
        Func<int> threads,
        Func<CancellationToken, Task<IDisposable>>? step,
        ReasoningTier tier,
        string windowId,
        Action<ReasoningProgress>? report,
        CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        using var context = weights.CreateContext(parameters, null);
        if (adapter is not null)
            context.NativeHandle.SetLoraAdapters([(adapter, 1.0f)]);

        var batch = new LLamaBatch();
        var chunk = Math.Max(1, (int)context.BatchSize);
        var read = 0;
        report?.Invoke(new ReasoningProgress(tier, ReasoningPhase.Reading, windowId, prompt.Length, 0, 0, watch.Elapsed, null, ""));
        while (read < prompt.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var n = Math.Min(chunk, prompt.Length - read);
            batch.Clear();
            for (var i = 0; i < n; i++)
                batch.Add(prompt[read + i], read + i, LLamaSeqId.Zero, read + i == prompt.Length - 1);
            await DecodeAsync(context, batch, threads, step, cancellationToken).ConfigureAwait(false);
            read += n;
            report?.Invoke(new ReasoningProgress(tier, ReasoningPhase.Reading, windowId, prompt.Length, read, 0, watch.Elapsed, null, ""));
        }
        var readingTime = watch.Elapsed;

        using var sampler = new DefaultSamplingPipeline { Grammar = new Grammar(grammar, "root"), Temperature = 0.7f, Seed = 1234 };
        var decoder = new StreamingTokenDecoder(context);
        var text = new StringBuilder();
        var generated = 0;
        var logitsAt = batch.TokenCount - 1;
        while (generated < maxTokens)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var token = sampler.Sample(context.NativeHandle, logitsAt);
            if (token.IsEndOfGeneration(weights.Vocab)) break;
            decoder.Add(token);
            text.Append(decoder.Read());
            generated++;
            report?.Invoke(new ReasoningProgress(tier, ReasoningPhase.Generating, windowId, prompt.Length, null, generated, watch.Elapsed, readingTime, text.ToString()));
            batch.Clear();
            batch.Add(token, prompt.Length + generated - 1, LLamaSeqId.Zero, true);
            await DecodeAsync(context, batch, threads, step, cancellationToken).ConfigureAwait(false);
            logitsAt = 0;
        }

        var result = new Run(text.ToString(), prompt.Length, generated, readingTime, watch.Elapsed);
        report?.Invoke(new ReasoningProgress(tier, ReasoningPhase.Done, windowId, prompt.Length, null, generated, result.Elapsed, readingTime, result.Text));
        return result;
    }

    private static async Task DecodeAsync(
        LLamaContext context, LLamaBatch batch, Func<int> threads,
        Func<CancellationToken, Task<IDisposable>>? step, CancellationToken cancellationToken)
    {
        using var held = step is null ? null : await step(cancellationToken).ConfigureAwait(false);
        var n = Math.Max(1, threads());
        if (context.GenerationThreads != n || context.BatchThreads != n)
            ReasoningThreadTuner.ApplyThreads(context, n);
        var result = await Task.Run(() => context.Decode(batch), cancellationToken).ConfigureAwait(false);
        if (result != DecodeResult.Ok)
            throw new InvalidOperationException($"llama_decode returned {result}.");
    }
}
