// Stands in for the model files GalvaLia ships but no registry serves: the ONNX scorers
// (aegis-behaviour-v1.onnx, aegis-anomaly-v1.onnx) and the GGUF models of the reasoning tiers
// (a Llama base, its LoRA adapter, a triage model) with their models.json. Each is tiny, of the
// shape the code expects, with seeded random weights; the GGUF ones use a byte-level
// SentencePiece vocabulary so any text tokenizes.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalvaLia.Reasoning.Io;

namespace GalvaLia.Stubs.ModelWriter;

public static class TinyModels
{
    public const string BaseFile = "tiny-base-f32.gguf";
    public const string AdapterFile = "tiny-adapter-lora.gguf";
    public const string TriageFile = "tiny-triage-f32.gguf";
    public const string BehaviourFile = "aegis-behaviour-v1.onnx";
    public const string AnomalyFile = "aegis-anomaly-v1.onnx";

    private const int Embd = 64, Heads = 4, Ff = 128, Layers = 1, Rank = 4;

    /// <summary>Writes every model and models.json into <paramref name="directory"/>; returns the paths.</summary>
    public static IReadOnlyList<string> WriteAll(string directory)
    {
        Directory.CreateDirectory(directory);
        var paths = new List<string>
        {
            WriteBehaviourOnnx(Path.Combine(directory, BehaviourFile)),
            WriteAnomalyOnnx(Path.Combine(directory, AnomalyFile)),
            WriteLlama(Path.Combine(directory, BaseFile), seed: 1),
            WriteLora(Path.Combine(directory, AdapterFile), seed: 2),
            WriteLlama(Path.Combine(directory, TriageFile), seed: 3),
        };
        var manifest = new
        {
            @base = Entry(paths[2]),
            adapter = new { file = AdapterFile, sha256 = Sha(paths[3]), system_prompt_sha256 = ModelContract.SystemPromptSha256() },
            triage = Entry(paths[4]),
        };
        var json = Path.Combine(directory, "models.json");
        File.WriteAllText(json, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        paths.Add(json);
        return paths;
    }

    private static object Entry(string path) => new { file = Path.GetFileName(path), sha256 = Sha(path) };

    private static string Sha(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));

    // ── ONNX: X float[1,5] → Gemm → Softmax "probabilities" [1,2]; Gemm → Tanh "scores" [1,1] ──

    public static string WriteBehaviourOnnx(string path)
    {
        var rng = new Random(11);
        var graph = Proto.Build(g =>
        {
            g.Msg(1, Node(["X", "W", "B"], ["logits"], "Gemm"));
            g.Msg(1, Node(["logits"], ["probabilities"], "Softmax"));
            g.Str(2, "aegis-behaviour-tiny");
            g.Msg(5, Tensor("W", [5, 2], Randoms(rng, 10, 0.01f)));
            g.Msg(5, Tensor("B", [2], Randoms(rng, 2, 0.5f)));
            g.Msg(11, ValueInfo("X", [1, 5]));
            g.Msg(12, ValueInfo("probabilities", [1, 2]));
        });
        File.WriteAllBytes(path, Model(graph));
        return path;
    }

    public static string WriteAnomalyOnnx(string path)
    {
        var rng = new Random(12);
        var graph = Proto.Build(g =>
        {
            g.Msg(1, Node(["X", "W", "B"], ["z"], "Gemm"));
            g.Msg(1, Node(["z"], ["scores"], "Tanh"));
            g.Str(2, "aegis-anomaly-tiny");
            g.Msg(5, Tensor("W", [5, 1], Randoms(rng, 5, 0.005f)));
            g.Msg(5, Tensor("B", [1], Randoms(rng, 1, 0.1f)));
            g.Msg(11, ValueInfo("X", [1, 5]));
            g.Msg(12, ValueInfo("scores", [1, 1]));
        });
        File.WriteAllBytes(path, Model(graph));
        return path;
    }

    private static byte[] Model(byte[] graph) => Proto.Build(m =>
    {
        m.Varint(1, 8);                       // ir_version
        m.Str(2, "galvalia-stub-model-writer");
        m.Msg(7, graph);
        m.Msg(8, Proto.Build(o => { o.Str(1, ""); o.Varint(2, 13); }));  // opset 13
    });

    private static byte[] Node(string[] inputs, string[] outputs, string op) => Proto.Build(n =>
    {
        foreach (var i in inputs) n.Str(1, i);
        foreach (var o in outputs) n.Str(2, o);
        n.Str(3, op + "_" + outputs[0]);
        n.Str(4, op);
    });

    private static byte[] Tensor(string name, long[] dims, float[] values) => Proto.Build(t =>
    {
        foreach (var d in dims) t.Varint(1, (ulong)d);
        t.Varint(2, 1);                       // FLOAT
        t.Str(8, name);
        var raw = new byte[values.Length * 4];
        Buffer.BlockCopy(values, 0, raw, 0, raw.Length);
        t.Bytes(9, raw);
    });

    private static byte[] ValueInfo(string name, long[] dims) => Proto.Build(v =>
    {
        v.Str(1, name);
        v.Msg(2, Proto.Build(type => type.Msg(1, Proto.Build(tensor =>
        {
            tensor.Varint(1, 1);              // FLOAT
            tensor.Msg(2, Proto.Build(shape =>
            {
                foreach (var d in dims) shape.Msg(1, Proto.Build(dim => dim.Varint(1, (ulong)d)));
            }));
        }))));
    });

    private static float[] Randoms(Random rng, int n, float scale) =>
        Enumerable.Range(0, n).Select(_ => (float)(rng.NextDouble() * 2 - 1) * scale).ToArray();

    // ── GGUF: a one-block Llama with a byte-level SentencePiece vocabulary, and a LoRA for it ──

    public static string WriteLlama(string path, int seed)
    {
        var rng = new Random(seed);
        var (tokens, scores, types) = Vocabulary();
        var n = tokens.Count;
        var g = new Gguf();
        g.Str("general.architecture", "llama");
        g.Str("general.name", "galvalia-tiny-" + seed);
        g.U32("general.file_type", 0);
        g.U32("llama.context_length", 8192);
        g.U32("llama.embedding_length", Embd);
        g.U32("llama.block_count", Layers);
        g.U32("llama.feed_forward_length", Ff);
        g.U32("llama.attention.head_count", Heads);
        g.U32("llama.attention.head_count_kv", Heads);
        g.U32("llama.rope.dimension_count", Embd / Heads);
        g.F32("llama.attention.layer_norm_rms_epsilon", 1e-5f);
        g.Str("tokenizer.ggml.model", "llama");
        g.Strs("tokenizer.ggml.tokens", tokens);
        g.F32s("tokenizer.ggml.scores", scores);
        g.I32s("tokenizer.ggml.token_type", types);
        g.U32("tokenizer.ggml.unknown_token_id", 0);
        g.U32("tokenizer.ggml.bos_token_id", 1);
        g.U32("tokenizer.ggml.eos_token_id", 2);

        g.Tensor("token_embd.weight", [Embd, n], Randoms(rng, Embd * n, 0.5f));
        g.Tensor("output_norm.weight", [Embd], Ones(Embd));
        g.Tensor("output.weight", [Embd, n], Randoms(rng, Embd * n, 0.5f));
        for (var l = 0; l < Layers; l++)
        {
            var b = $"blk.{l}.";
            g.Tensor(b + "attn_norm.weight", [Embd], Ones(Embd));
            foreach (var w in new[] { "attn_q", "attn_k", "attn_v", "attn_output" })
                g.Tensor(b + w + ".weight", [Embd, Embd], Randoms(rng, Embd * Embd, 0.2f));
            g.Tensor(b + "ffn_norm.weight", [Embd], Ones(Embd));
            g.Tensor(b + "ffn_gate.weight", [Embd, Ff], Randoms(rng, Embd * Ff, 0.2f));
            g.Tensor(b + "ffn_up.weight", [Embd, Ff], Randoms(rng, Embd * Ff, 0.2f));
            g.Tensor(b + "ffn_down.weight", [Ff, Embd], Randoms(rng, Embd * Ff, 0.2f));
        }
        g.Save(path);
        return path;
    }

    public static string WriteLora(string path, int seed)
    {
        var rng = new Random(seed);
        var g = new Gguf();
        g.Str("general.architecture", "llama");
        g.Str("general.type", "adapter");
        g.Str("general.name", "galvalia-tiny-lora");
        g.Str("adapter.type", "lora");
        g.F32("adapter.lora.alpha", Rank);
        for (var l = 0; l < Layers; l++)
        {
            foreach (var w in new[] { "attn_q", "attn_v" })
            {
                var name = $"blk.{l}.{w}.weight";
                g.Tensor(name + ".lora_a", [Embd, Rank], Randoms(rng, Embd * Rank, 0.1f));
                g.Tensor(name + ".lora_b", [Rank, Embd], Randoms(rng, Embd * Rank, 0.1f));
            }
        }
        g.Save(path);
        return path;
    }

    private static float[] Ones(int n) => Enumerable.Repeat(1f, n).ToArray();

    /// <summary>&lt;unk&gt;, &lt;s&gt;, &lt;/s&gt;, the 256 byte tokens, "▁" and printable ASCII.</summary>
    private static (List<string> Tokens, List<float> Scores, List<int> Types) Vocabulary()
    {
        var tokens = new List<string> { "<unk>", "<s>", "</s>" };
        var types = new List<int> { 2, 3, 3 };              // UNKNOWN, CONTROL, CONTROL
        for (var b = 0; b < 256; b++) { tokens.Add($"<0x{b:X2}>"); types.Add(6); }   // BYTE
        tokens.Add("\u2581"); types.Add(1);
        for (var c = 33; c < 127; c++) { tokens.Add(((char)c).ToString()); types.Add(1); }
        var scores = tokens.Select((_, i) => types[i] == 1 ? -i : 0f).ToList();
        return (tokens, scores, types);
    }

    /// <summary>A GGUF v3 file: header, key/values, tensor infos, 32-byte aligned F32 data.</summary>
    private sealed class Gguf
    {
        private const int Alignment = 32;
        private readonly List<Action<BinaryWriter>> _kv = [];
        private readonly List<(string Name, long[] Dims, float[] Data)> _tensors = [];

        public void Str(string key, string v) => Add(key, 8, w => S(w, v));
        public void U32(string key, uint v) => Add(key, 4, w => w.Write(v));
        public void F32(string key, float v) => Add(key, 6, w => w.Write(v));
        public void Strs(string key, List<string> v) => Add(key, 9, w => { w.Write(8u); w.Write((ulong)v.Count); v.ForEach(s => S(w, s)); });
        public void F32s(string key, List<float> v) => Add(key, 9, w => { w.Write(6u); w.Write((ulong)v.Count); v.ForEach(w.Write); });
        public void I32s(string key, List<int> v) => Add(key, 9, w => { w.Write(5u); w.Write((ulong)v.Count); v.ForEach(w.Write); });
        public void Tensor(string name, long[] dims, float[] data) => _tensors.Add((name, dims, data));

        private void Add(string key, uint type, Action<BinaryWriter> value) =>
            _kv.Add(w => { S(w, key); w.Write(type); value(w); });

        private static void S(BinaryWriter w, string s)
        {
            var b = Encoding.UTF8.GetBytes(s);
            w.Write((ulong)b.Length);
            w.Write(b);
        }

        public void Save(string path)
        {
            using var w = new BinaryWriter(File.Create(path));
            w.Write("GGUF"u8);
            w.Write(3u);
            w.Write((ulong)_tensors.Count);
            w.Write((ulong)_kv.Count);
            _kv.ForEach(kv => kv(w));
            ulong offset = 0;
            foreach (var t in _tensors)
            {
                S(w, t.Name);
                w.Write((uint)t.Dims.Length);
                foreach (var d in t.Dims) w.Write((ulong)d);
                // Every tensor is tagged as GGUF type 0, 32-bit float, and the header's
                // general.file_type is 0 as well. None of the quantized tensor types the format
                // also defines is ever written, so each weight takes four bytes.
                w.Write(0u);                          // F32
                w.Write(offset);
                offset += Pad((ulong)t.Data.Length * 4);
            }
            PadTo(w);
            foreach (var t in _tensors)
            {
                foreach (var f in t.Data) w.Write(f);
                PadTo(w);
            }
        }

        private static ulong Pad(ulong n) => (n + Alignment - 1) / Alignment * Alignment;

        private static void PadTo(BinaryWriter w)
        {
            while (w.BaseStream.Position % Alignment != 0) w.Write((byte)0);
        }
    }

    /// <summary>Just enough protobuf writing for an ONNX ModelProto.</summary>
    private sealed class Proto
    {
        private readonly MemoryStream _s = new();

        public static byte[] Build(Action<Proto> fill)
        {
            var p = new Proto();
            fill(p);
            return p._s.ToArray();
        }

        /// <summary>
        /// Only protobuf wire types 0 (varint) and 2 (length-delimited) are ever written. Floats go
        /// as raw little-endian bytes inside a length-delimited field, never as the fixed32 wire
        /// type.
        /// </summary>
        public void Varint(int field, ulong v) { Raw((ulong)(field << 3)); Raw(v); }
        public void Str(int field, string v) => Bytes(field, Encoding.UTF8.GetBytes(v));
        public void Msg(int field, byte[] v) => Bytes(field, v);

        public void Bytes(int field, byte[] v)
        {
            Raw((ulong)((field << 3) | 2));
            Raw((ulong)v.Length);
            _s.Write(v);
        }

        private void Raw(ulong v)
        {
            do
            {
                var b = (byte)(v & 0x7F);
                v >>= 7;
                _s.WriteByte(v != 0 ? (byte)(b | 0x80) : b);
            } while (v != 0);
        }
    }
}
