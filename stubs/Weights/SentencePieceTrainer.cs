// Ресурс sentencepiece.bpe.model (не заглушка, а обученная модель в простейшем виде): BPE по словам небольшого
// корпуса stubs/Weights/Corpus, записанный в формате ModelProto SentencePiece, который читает Microsoft.ML.Tokenizers.
using Google.Protobuf;

namespace Weights;

/// <summary>
/// Counts each distinct word as "▁" plus its characters. It then repeatedly merges the most
/// frequent adjacent pair, stopping after 4000 merges or once no pairs remain. The pieces are
/// written as raw protobuf: three control pieces, then the merges scored by merge order, then
/// unmerged base characters at the lowest score.
/// </summary>
public static class SentencePieceTrainer
{
    const string Space = "▁";
    const string BaseChars = StandInWeights.Cyrillic + StandInWeights.Latin + StandInWeights.Neutral + "#$&'*_{}|";

    /// <summary>Обучить BPE: каждое слово корпуса — "▁слово"; сливается самая частая пара, пока пары повторяются</summary>
    public static byte[] Train(IEnumerable<string> words)
    {
        // The keys are mutable lists hashed by reference, so the merge loop can rewrite them in
        // place without breaking the dictionary.
        var counts = words.GroupBy(w => w).ToDictionary(g => (Space + g.Key).Select(c => c.ToString()).ToList(), g => g.Count());
        var merges = new List<string>();
        while (merges.Count < 4000)
        {
            var pairs = new Dictionary<(string, string), int>();
            foreach (var (symbols, count) in counts)
                for (var i = 0; i + 1 < symbols.Count; i++)
                    pairs[(symbols[i], symbols[i + 1])] = pairs.GetValueOrDefault((symbols[i], symbols[i + 1])) + count;
            if (pairs.Count == 0)
                break;
            var best = pairs.MaxBy(p => p.Value).Key;
            merges.Add(best.Item1 + best.Item2);
            foreach (var symbols in counts.Keys)
                for (var i = 0; i + 1 < symbols.Count; i++)
                    if (symbols[i] == best.Item1 && symbols[i + 1] == best.Item2)
                    {
                        symbols[i] += symbols[i + 1];
                        symbols.RemoveAt(i + 1);
                    }
        }

        var pieces = new List<(string Piece, float Score, int Type)> { ("<unk>", 0, 2), ("<s>", 0, 3), ("</s>", 0, 3) };
        pieces.AddRange(merges.Distinct().Select((m, i) => (m, -(float)i, 1)));
        pieces.AddRange((Space + BaseChars).Select(c => c.ToString()).Except(merges).Distinct().Select(c => (c, -(float)(merges.Count + 1), 1)));
        return Write(pieces);
    }

    /// <summary>ModelProto: pieces = 1 (piece = 1, score = 2, type = 3), trainer_spec = 2 (model_type = 3: BPE = 2),
    /// normalizer_spec = 3 (add_dummy_prefix = 3, remove_extra_whitespaces = 4, escape_whitespaces = 5)</summary>
    static byte[] Write(List<(string Piece, float Score, int Type)> pieces)
    {
        using var stream = new MemoryStream();
        var output = new CodedOutputStream(stream);
        foreach (var (piece, score, type) in pieces)
            Message(output, 1, o =>
            {
                o.WriteTag(1, WireFormat.WireType.LengthDelimited); o.WriteString(piece);
                o.WriteTag(2, WireFormat.WireType.Fixed32); o.WriteFloat(score);
                o.WriteTag(3, WireFormat.WireType.Varint); o.WriteEnum(type);
            });
        Message(output, 2, o => { o.WriteTag(3, WireFormat.WireType.Varint); o.WriteEnum(2); });
        // слова приходят по одному и без пробелов: remove_extra_whitespaces = false
        Message(output, 3, o =>
        {
            foreach (var (field, value) in new[] { (3, true), (4, false), (5, true) })
            {
                o.WriteTag(field, WireFormat.WireType.Varint); o.WriteBool(value);
            }
        });
        output.Flush();
        return stream.ToArray();
    }

    static void Message(CodedOutputStream output, int field, Action<CodedOutputStream> write)
    {
        using var inner = new MemoryStream();
        var o = new CodedOutputStream(inner);
        write(o);
        o.Flush();
        output.WriteTag(field, WireFormat.WireType.LengthDelimited);
        output.WriteBytes(ByteString.CopyFrom(inner.ToArray()));
    }
}
