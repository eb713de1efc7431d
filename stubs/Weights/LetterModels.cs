// Модели разбора писем: ресурсы библиотеки (sentencepiece.bpe.model, detector_config.json — обучены на корпусе
// stubs/Weights/Corpus), заглушка обученной NER-модели и языковая модель орфографии.
using System.Reflection;
using System.Text;
using System.Text.Json;
using Cyriren.AI.OCR;
using Cyriren.AI.OCR.Correspondence;
using Cyriren.AI.OCR.Correspondence.Detector;
using Cyriren.AI.OCR.Services.Spell;

namespace Weights;

/// <summary>
/// Builds letter models from the corpus. WriteResources trains the SentencePiece BPE model and a
/// multinomial naive Bayes letter detector (letters labelled "1", other documents "0") and saves it
/// as JSON. WriteNer writes an ONNX table of per-token tag shares. WriteSpell trains and dumps a
/// LangModel.
/// </summary>
public static class LetterModels
{
    const string Alphabet = "абвгдеёжзийклмнопрстуфхцчшщъыьэюя";
    static readonly List<string> Stopwords = ["и", "в", "на", "с", "о", "по", "от", "к", "что", "вам"];

    static IEnumerable<string> LetterTexts() => Corpus.Letters().Select(l => string.Join(" ", l.Select(w => w.Word)));

    /// <summary>Ресурсы библиотеки: модель SentencePiece и параметры наивного Байеса детектора писем (1 — письмо)</summary>
    public static void WriteResources(string folder)
    {
        Directory.CreateDirectory(folder);
        var texts = LetterTexts().Concat(Corpus.Others()).ToList();
        File.WriteAllBytes(Path.Combine(folder, "sentencepiece.bpe.model"),
            SentencePieceTrainer.Train(texts.SelectMany(t => t.Split((char[])[' ', '\n'], StringSplitOptions.RemoveEmptyEntries))));

        var labels = LetterTexts().Select(_ => "1").Concat(Corpus.Others().Select(_ => "0")).ToList();
        var vocab = texts.SelectMany(t => DetectorTextPreprocessor.PrepareText(t, Stopwords)).Distinct().ToList();
        var nb = new MultinomialNaiveBayes();
        nb.Fit(new BagOfWords(vocab.Count, vocab, Stopwords).EncodeCorpus(texts), labels);
        var config = new
        {
            nb_clf = new
            {
                num_features = nb.NumFeatures,
                unique_classes = nb.UniqueClasses.Select(int.Parse),
                prior_probs = nb.PriorProbabilities,
                cond_probs = nb.ConditionalProbabilities
            },
            stopwords = Stopwords,
            vocab
        };
        File.WriteAllText(Path.Combine(folder, "detector_config.json"), JsonSerializer.Serialize(config));
    }

    /// <summary>
    /// Заглушка обученной NER-модели (Correspondence/Weights/RobertaNer/model.onnx): таблица «токен -> доли 25 тегов»,
    /// собранная по размеченным письмам корпуса, разбитым проектным Tokenizer; граф — Gather по input_ids,
    /// умноженный на attention_mask
    /// </summary>
    public static void WriteNer(string path)
    {
        var tags = ((Dictionary<int, string>)typeof(CorrespondenceParser)
            .GetField("_nerTypesMap", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!)
            .OrderBy(t => t.Key).Select(t => t.Value).ToList();
        var tokenizer = new Cyriren.AI.OCR.Correspondence.Tokenizer(typeof(CorrespondenceParser).GetResourceStream("Resources/sentencepiece.bpe.model")!);
        var counts = new Dictionary<int, float[]>();
        foreach (var letter in Corpus.Letters())
        {
            var tokens = tokenizer.Tokenize(letter.Select(w => w.Word).ToList());
            for (var i = 0; i < tokens.InputIds.Count; i++)
                if (tokens.WordIds[i] is { } word)
                    counts.GetOrAdd(tokens.InputIds[i], _ => new float[tags.Count])[tags.IndexOf(letter[word].Tag)]++;
        }

        var rows = counts.Keys.Max() + 1;
        var table = new float[rows * tags.Count];
        foreach (var (id, tagCounts) in counts)
            for (var t = 0; t < tags.Count; t++)
                table[id * tags.Count + t] = tagCounts[t] / tagCounts.Sum();

        var g = new OnnxGraph();
        // Token ids above the largest id seen in the corpus are clamped to the last table row, so
        // Gather never reads past the table.
        var ids = g.Op("Min", g.Input("input_ids", OnnxGraph.Int64, 0, 512), g.Ints(rows - 1));
        var mask = g.ToFloat(g.Op("Unsqueeze", g.Input("attention_mask", OnnxGraph.Int64, 0, 512), g.Ints(2)));
        var logits = g.Mul(g.Op("Gather", g.Const(table, rows, tags.Count), ids), mask);
        g.Output(logits, OnnxGraph.Float, 0, 512, tags.Count);
        g.Save(path);
    }

    /// <summary>Языковая модель орфографии: проектный LangModel.Train на текстах корпуса (и частых фразах писем из spell.txt)
    /// и русском алфавите, проектный Dump</summary>
    public static void WriteSpell(string path)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var text = Path.Combine(folder, "text.txt");
        var alphabet = Path.Combine(folder, "alphabet.txt");
        var common = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Corpus", "spell.txt"));
        File.WriteAllText(text, string.Join(".\n", LetterTexts().Concat(Corpus.Others()).Append(common)).ToLowerInvariant(), Encoding.UTF8);
        File.WriteAllText(alphabet, Alphabet, Encoding.UTF8);
        var model = new LangModel();
        model.Train(text, alphabet);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        model.Dump(path);
    }
}
