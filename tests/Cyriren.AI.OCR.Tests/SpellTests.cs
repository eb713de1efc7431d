/*
 * Trains a LangModel on a three-sentence corpus with a Cyrillic alphabet and dumps it to a file.
 * The tests then check both reloading and spelling correction against that file.
 */
using Cyriren.AI.OCR.Services.Spell;

namespace Cyriren.AI.OCR.Tests;

public class SpellTests
{
    private static string TrainModel()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // "просим" occurs twice here, which the load test expects back as its word count, and
        // "направить" occurs once, giving the corrector its target word.
        File.WriteAllText(Path.Combine(dir, "text.txt"), "просим рассмотреть письмо. просим направить ответ. письмо направлено в срок.");
        File.WriteAllText(Path.Combine(dir, "alphabet.txt"), "абвгдеёжзийклмнопрстуфхцчшщъыьэюя");
        var model = new LangModel();
        model.Train(Path.Combine(dir, "text.txt"), Path.Combine(dir, "alphabet.txt"));
        model.Dump(Path.Combine(dir, "model_lzma"));
        return Path.Combine(dir, "model_lzma");
    }

    [Fact]
    public void LangModelSurvivesDumpAndLoadThroughLzma()
    {
        var path = TrainModel();
        var loaded = new LangModel();
        loaded.Load(path);

        // The first byte must not be '{', because the dump goes through LZMA.
        Assert.NotEqual((byte)'{', File.ReadAllBytes(path)[0]);
        Assert.Equal(2, loaded.GetWordCount(loaded.GetWordIdNoCreate("просим")));
        Assert.Contains('ё', loaded.GetAlphabet());
    }

    [Fact]
    public void SpellCorrectorFixesAMisspeltWordAndKeepsTheRest()
    {
        var corrector = new SpellCorrector(TrainModel());

        // The capital letter and the final period are expected to survive, and only the misspelt
        // word changes.
        Assert.Equal("Просим направить ответ.", corrector.FixFragment("Просим напровить ответ."));
    }
}
