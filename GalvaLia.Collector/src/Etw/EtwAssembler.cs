using System.Text;

namespace GalvaLia.Collector.Etw;

/// One chunk of a script the engine wrote to its script-block log. Script text bigger than an
/// ETW event travels as MessageTotal parts (MessageNumber 1..MessageTotal).
public sealed record ScriptBlockPart(int ProcessId, string ScriptBlockId, int MessageNumber,
    int MessageTotal, string Text, DateTimeOffset Written);

/// One reassembled Script Block Logging entry — the script the engine compiled, which is what
/// process creation only shows as a powershell.exe command line.
public sealed record ScriptBlock(int ProcessId, string Text, DateTimeOffset Written,
    int Parts, int MissingParts, bool CutForTransport);

public sealed record ScriptBlockStats(long Reassembled, long ReassembledParts, long Incomplete,
    long FlushedEarly, long CutForTransport, long DuplicateParts, int Pending);

/// Reassembles one script out of its Script Block Logging message parts. Not thread-safe.
public sealed class ScriptBlockAssembler
{
    /// ~1.3 MB as UTF-16.
    public const int MaxScriptChars = 672 * 1024;
    public const int MaxPendingBlocks = 256;
    /// <summary>
    /// Room for two full-size scripts pending at once.
    /// </summary>
    public const int MaxPendingChars = 2 * MaxScriptChars;

    private readonly Dictionary<(int ProcessId, string Id), Pending> _pending = new();
    private long _pendingChars;

    public ScriptBlockAssembler(TimeSpan timeout)
    {
        // A zero timeout would expire every block on the next sweep.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout, TimeSpan.Zero);
        Timeout = timeout;
    }

    public TimeSpan Timeout { get; }
    public long Reassembled { get; private set; }
    public long ReassembledParts { get; private set; }
    public long Incomplete { get; private set; }
    public long FlushedEarly { get; private set; }
    public long CutForTransport { get; private set; }
    public long DuplicateParts { get; private set; }
    public int PendingBlocks => _pending.Count;

    public IReadOnlyList<ScriptBlock> Add(ScriptBlockPart part, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(part);
        // Unnumbered, single-part or out-of-range parts cannot be placed in a block, so each is
        // returned on its own.
        if (part.MessageTotal <= 1 || string.IsNullOrEmpty(part.ScriptBlockId)
            || part.MessageNumber < 1 || part.MessageNumber > part.MessageTotal)
            return [Single(part)];

        var key = (part.ProcessId, part.ScriptBlockId);
        if (!_pending.TryGetValue(key, out var block))
        {
            block = new Pending(part.ProcessId, part.MessageTotal, part.Written, now);
            _pending[key] = block;
        }
        // A repeated part number is counted and ignored. The first text received for that number
        // wins.
        if (block.Parts.ContainsKey(part.MessageNumber))
        {
            DuplicateParts++;
            return [];
        }
        // Counts every received part, including ones whose text is dropped below, so the final cut
        // marker can report the full size.
        block.TextChars += part.Text.Length;
        // Once the kept prefix already covers the cap the rest of the script can only be cut
        // again at the end — remember the part as received, not its text.
        if (block.PrefixChars >= MaxScriptChars)
            block.Parts[part.MessageNumber] = null;
        else
        {
            block.Parts[part.MessageNumber] = part.Text;
            block.Chars += part.Text.Length;
            _pendingChars += part.Text.Length;
        }
        List<ScriptBlock>? result = null;
        for (; block.Parts.TryGetValue(block.NextInOrder, out var next); block.NextInOrder++)
            block.PrefixChars += next?.Length ?? 0;
        if (block.Parts.Count == block.Total)
        {
            Remove(key, block);
            (result ??= []).Add(Join(block));
        }
        // Load shedding: never hold down more than MaxPendingChars of script text in total
        while (_pending.Count > MaxPendingBlocks
            || (_pendingChars > MaxPendingChars && _pending.Count > 0))
        {
            // Evicts by first arrival, not by Written, and repeats until both the block count and
            // the character total are within limits. The block just completed or added may be
            // flushed too.
            var oldest = _pending.MinBy(p => p.Value.Arrived);
            Remove(oldest.Key, oldest.Value);
            FlushedEarly++;
            (result ??= []).Add(Join(oldest.Value));
        }
        return result ?? [];
    }

    public IReadOnlyList<ScriptBlock> TakeExpired(DateTimeOffset now)
    {
        List<ScriptBlock>? result = null;
        // ToList takes a snapshot, because Remove changes the dictionary during the loop.
        foreach (var (key, block) in _pending.Where(p => now - p.Value.Arrived >= Timeout).ToList())
        {
            Remove(key, block);
            (result ??= []).Add(Join(block));
        }
        return result ?? [];
    }

    /// At session end too — otherwise multi-part scripts are simply gone from the store
    public IReadOnlyList<ScriptBlock> TakeAll()
    {
        var result = _pending.Values
            .OrderBy(b => b.Arrived)
            .Select(Join)
            .ToList();
        _pending.Clear();
        // Every pending block is gone, so the running total resets rather than being decremented.
        _pendingChars = 0;
        return result;
    }

    private void Remove((int, string) key, Pending block)
    {
        _pending.Remove(key);
        // Chars holds only kept text, which is exactly what was added to _pendingChars, so the
        // total stays balanced.
        _pendingChars -= block.Chars;
    }

    private ScriptBlock Single(ScriptBlockPart part)
    {
        var (text, cut) = Cap(part.Text, part.Text.Length);
        return new ScriptBlock(part.ProcessId, text, part.Written, 1, 0, cut);
    }

    private ScriptBlock Join(Pending block)
    {
        var text = new StringBuilder(block.Chars);
        var missingParts = 0;
        for (var index = 1; index <= block.Total; )
            if (block.Parts.TryGetValue(index, out var chunk))
            {
                text.Append(chunk);
                index++;
            }
            else
            {
                // Parts that went missing are missing from the script too — say so rather
                // than joining around the gap silently
                var from = index;
                while (index <= block.Total && !block.Parts.ContainsKey(index))
                    index++;
                missingParts += index - from;
                // A run of gaps becomes one marker. With parts 2 and 3 missing out of 5, the text
                // reads "parts 2-3 of 5 not received".
                text.Append(index - from == 1
                    ? $"[...part {from} of {block.Total} not received...]"
                    : $"[...parts {from}-{index - 1} of {block.Total} not received...]");
            }
        if (missingParts == 0)
        {
            // Only gap-free blocks count toward Reassembled. Blocks with gaps count as Incomplete,
            // whether they were flushed early or expired.
            Reassembled++;
            ReassembledParts += block.Total;
        }
        else
            Incomplete++;
        // The joined text lacks parts dropped after the cap, so TextChars gives the true received
        // length for the marker. With 700,000 chars kept and a later 50,000-char part dropped, the
        // marker reads "of 750,000".
        var (joined, cut) = Cap(text.ToString(), Math.Max(text.Length, block.TextChars));
        return new ScriptBlock(block.ProcessId, joined, block.Written, block.Total, missingParts, cut);
    }

    /// Returns the capped text and whether anything was taken off it
    private (string Text, bool Cut) Cap(string text, int length)
    {
        if (text.Length <= MaxScriptChars)
            return (text, false);
        CutForTransport++;
        var marker = $"[...cut at {MaxScriptChars} of {length} characters...]";
        // The marker is taken out of the budget, so a cut result is exactly MaxScriptChars long.
        return (text[..(MaxScriptChars - marker.Length)] + marker, true);
    }

    private sealed class Pending(int processId, int total, DateTimeOffset written, DateTimeOffset arrived)
    {
        public int ProcessId { get; } = processId;
        public int Total { get; } = total;
        public DateTimeOffset Written { get; } = written;
        public DateTimeOffset Arrived { get; } = arrived;
        /// null: piled up past the cap already — the prefix is complete, so there is nothing to keep of it
        public Dictionary<int, string?> Parts { get; } = new();
        public int Chars { get; set; }
        public int TextChars { get; set; }
        public int PrefixChars { get; set; }
        public int NextInOrder { get; set; } = 1;
    }
}
