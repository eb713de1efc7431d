// Заглушки обученных моделей чата (Correspondence/Weights/qwen2.5-vl/*.gguf): крошечная текстовая модель llama
// (словарь — байтовые токены и символы ASCII, случайные веса) и крошечный проектор изображений CLIP с проектором "mlp",
// которые принимает загрузчик llama.cpp из LLamaSharp.Backend.Cpu. Ответ модели — бессмысленный текст.
using System.Text;

namespace Weights;

public static class ChatModels
{
    const int Embd = 64, Heads = 4, Ff = 128, VisionEmbd = 32, VisionFf = 64, ImageSize = 32, PatchSize = 16;

    public static void Write(string folder)
    {
        Directory.CreateDirectory(folder);
        var random = new Random(7);
        float[] Random(int n) => Enumerable.Range(0, n).Select(_ => (float)(random.NextDouble() - 0.5) * 0.2f).ToArray();
        float[] Ones(int n) => Enumerable.Repeat(1f, n).ToArray();

        var text = new Gguf();
        // служебные токены, 256 байтовых и печатные символы ASCII с пробелом "▁": промпт умещается в контекст
        var tokens = new[] { "<unk>", "<s>", "</s>" }.Concat(Enumerable.Range(0, 256).Select(b => $"<0x{b:X2}>"))
            .Append("▁").Concat(Enumerable.Range(33, 94).Select(c => ((char)c).ToString())).ToArray();
        text.Add("general.architecture", "llama");
        text.Add("general.name", "stand-in");
        text.Add("llama.context_length", 16384u);
        text.Add("llama.embedding_length", (uint)Embd);
        text.Add("llama.block_count", 1u);
        text.Add("llama.feed_forward_length", (uint)Ff);
        text.Add("llama.attention.head_count", (uint)Heads);
        text.Add("llama.attention.head_count_kv", (uint)Heads);
        text.Add("llama.rope.dimension_count", (uint)(Embd / Heads));
        text.Add("llama.attention.layer_norm_rms_epsilon", 1e-5f);
        text.Add("tokenizer.ggml.model", "llama");
        text.Add("tokenizer.ggml.tokens", tokens);
        text.Add("tokenizer.ggml.scores", new float[tokens.Length]);
        text.Add("tokenizer.ggml.token_type", tokens.Select((_, i) => i == 0 ? 2 : i < 3 ? 3 : i < 259 ? 6 : 1).ToArray());
        text.Add("tokenizer.ggml.bos_token_id", 1u);
        text.Add("tokenizer.ggml.eos_token_id", 2u);
        text.Add("tokenizer.ggml.unknown_token_id", 0u);
        var output = Random(Embd * tokens.Length);
        Array.Clear(output, 0, 259 * Embd); // служебные и байтовые токены не выбираются: ответ — печатные символы
        text.Tensor("token_embd.weight", Random(Embd * tokens.Length), Embd, tokens.Length);
        text.Tensor("output_norm.weight", Ones(Embd), Embd);
        text.Tensor("output.weight", output, Embd, tokens.Length);
        text.Tensor("blk.0.attn_norm.weight", Ones(Embd), Embd);
        foreach (var name in new[] { "attn_q", "attn_k", "attn_v", "attn_output" })
            text.Tensor($"blk.0.{name}.weight", Random(Embd * Embd), Embd, Embd);
        text.Tensor("blk.0.ffn_norm.weight", Ones(Embd), Embd);
        text.Tensor("blk.0.ffn_gate.weight", Random(Embd * Ff), Embd, Ff);
        text.Tensor("blk.0.ffn_up.weight", Random(Embd * Ff), Embd, Ff);
        text.Tensor("blk.0.ffn_down.weight", Random(Ff * Embd), Ff, Embd);
        text.Save(Path.Combine(folder, "Qwen2.5-VL-7B-Instruct-Q8_0.gguf"));

        var vision = new Gguf();
        vision.Add("general.architecture", "clip");
        vision.Add("clip.has_vision_encoder", true);
        vision.Add("clip.projector_type", "mlp");
        vision.Add("clip.vision.image_size", (uint)ImageSize);
        vision.Add("clip.vision.patch_size", (uint)PatchSize);
        vision.Add("clip.vision.embedding_length", (uint)VisionEmbd);
        vision.Add("clip.vision.feed_forward_length", (uint)VisionFf);
        vision.Add("clip.vision.block_count", 1u);
        vision.Add("clip.vision.attention.head_count", (uint)Heads);
        vision.Add("clip.vision.attention.layer_norm_epsilon", 1e-5f);
        vision.Add("clip.vision.projection_dim", (uint)Embd);
        vision.Add("clip.vision.image_mean", new[] { 0.5f, 0.5f, 0.5f });
        vision.Add("clip.vision.image_std", new[] { 0.5f, 0.5f, 0.5f });
        var patches = ImageSize / PatchSize * (ImageSize / PatchSize);
        vision.Tensor("v.patch_embd.weight", Random(PatchSize * PatchSize * 3 * VisionEmbd), PatchSize, PatchSize, 3, VisionEmbd);
        vision.Tensor("v.position_embd.weight", Random(VisionEmbd * patches), VisionEmbd, patches);
        foreach (var name in new[] { "attn_q", "attn_k", "attn_v", "attn_out" })
        {
            vision.Tensor($"v.blk.0.{name}.weight", Random(VisionEmbd * VisionEmbd), VisionEmbd, VisionEmbd);
            vision.Tensor($"v.blk.0.{name}.bias", new float[VisionEmbd], VisionEmbd);
        }
        foreach (var name in new[] { "ln1", "ln2" })
        {
            vision.Tensor($"v.blk.0.{name}.weight", Ones(VisionEmbd), VisionEmbd);
            vision.Tensor($"v.blk.0.{name}.bias", new float[VisionEmbd], VisionEmbd);
        }
        vision.Tensor("v.blk.0.ffn_up.weight", Random(VisionEmbd * VisionFf), VisionEmbd, VisionFf);
        vision.Tensor("v.blk.0.ffn_up.bias", new float[VisionFf], VisionFf);
        vision.Tensor("v.blk.0.ffn_down.weight", Random(VisionFf * VisionEmbd), VisionFf, VisionEmbd);
        vision.Tensor("v.blk.0.ffn_down.bias", new float[VisionEmbd], VisionEmbd);
        vision.Tensor("mm.0.weight", Random(VisionEmbd * Embd), VisionEmbd, Embd);
        vision.Tensor("mm.0.bias", new float[Embd], Embd);
        vision.Tensor("mm.2.weight", Random(Embd * Embd), Embd, Embd);
        vision.Tensor("mm.2.bias", new float[Embd], Embd);
        vision.Save(Path.Combine(folder, "mmproj-BF16.gguf"));
    }

    /// <summary>Запись файла GGUF v3: метаданные, описания тензоров F32 (размерности от младшей), данные с выравниванием 32</summary>
    sealed class Gguf
    {
        readonly List<(string Key, Action<BinaryWriter> Write)> _values = [];
        readonly List<(string Name, float[] Data, long[] Dims)> _tensors = [];

        public void Add(string key, object value) => _values.Add((key, w => WriteValue(w, value)));

        public void Tensor(string name, float[] data, params long[] dims) => _tensors.Add((name, data, dims));

        public void Save(string path)
        {
            using var w = new BinaryWriter(File.Create(path));
            w.Write(Encoding.ASCII.GetBytes("GGUF"));
            w.Write(3u);
            w.Write((ulong)_tensors.Count);
            w.Write((ulong)_values.Count);
            foreach (var (key, write) in _values)
            {
                WriteString(w, key);
                write(w);
            }

            ulong offset = 0;
            foreach (var (name, data, dims) in _tensors)
            {
                WriteString(w, name);
                w.Write((uint)dims.Length);
                foreach (var d in dims)
                    w.Write((ulong)d);
                // The file names say Q8_0 and BF16, but every tensor here is written with type 0,
                // which is F32, so neither file holds quantized or BF16 data.
                w.Write(0u);
                w.Write(offset);
                offset += (ulong)(data.Length * 4 + 31) / 32 * 32;
            }

            foreach (var (_, data, _) in _tensors.Prepend(default))
            {
                while (w.BaseStream.Position % 32 != 0)
                    w.Write((byte)0);
                foreach (var f in data ?? [])
                    w.Write(f);
            }
        }

        static void WriteString(BinaryWriter w, string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s);
            w.Write((ulong)bytes.Length);
            w.Write(bytes);
        }

        static void WriteValue(BinaryWriter w, object value)
        {
            switch (value)
            {
                case uint u: w.Write(4u); w.Write(u); break;
                case int i: w.Write(5u); w.Write(i); break;
                case float f: w.Write(6u); w.Write(f); break;
                case bool b: w.Write(7u); w.Write(b); break;
                case string s: w.Write(8u); WriteString(w, s); break;
                case string[] a: w.Write(9u); w.Write(8u); w.Write((ulong)a.Length); foreach (var s in a) WriteString(w, s); break;
                case float[] a: w.Write(9u); w.Write(6u); w.Write((ulong)a.Length); foreach (var f in a) w.Write(f); break;
                case int[] a: w.Write(9u); w.Write(5u); w.Write((ulong)a.Length); foreach (var i in a) w.Write(i); break;
                // Only uint, int, float, bool, string and arrays of string, float or int can be
                // written. Any other value, such as ulong or double, throws, although GGUF also
                // defines value types for 8-, 16- and 64-bit integers and for 64-bit floats.
                default: throw new ArgumentException(value.GetType().Name);
            }
        }
    }
}
