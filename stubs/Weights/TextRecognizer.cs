// Заглушки обученных распознавателей (tw1/tw2/hw_rec_model, script_clf, mrz_rec_model).
// Граф ONNX сравнивает изображение с эталонами символов шрифта заглушек: доля чернил эталона, покрытых чернилами
// изображения (наполовину точно, наполовину с расширением на 1 px), минус чернила на фоне дальше 1 px от эталона
// в каждой позиции x и при каждом малом сдвиге по вертикали; в каждом окне 13 px остаётся лучший символ,
// если его оценка выше порога, иначе шаг пустой (blank). Выход — вероятности, как у обученной модели.
using static Weights.StandInFont;

namespace Weights;

public static class TextRecognizer
{
    const float Threshold = 0.6f;

    /// <summary>
    /// Распознаватель: столбец c выхода — символ classes[c], столбец blank — пустой шаг;
    /// символы без эталона (пробел, служебные) никогда не побеждают
    /// </summary>
    public static void Write(string path, string classes, int blank, int width, string noGlyph = " ", bool mrz = false)
    {
        var g = new OnnxGraph();
        string image;
        if (mrz)
        {
            image = g.Op("Transpose", [g.Input("image_data", OnnxGraph.Float, 0, 32, width, 1)], ("perm", new long[] { 0, 3, 1, 2 }));
            image = g.Add(image, g.Mul(g.ReduceSum(g.Input("field_data", OnnxGraph.Float, 0, 100, 2), 0, 1, 2), g.Const(0f)));
        }
        else
        {
            image = g.Input("images", OnnxGraph.Float, 0, 1, 32, width);
        }

        var glyphs = classes.Select((c, i) => i == blank || noGlyph.Contains(c) ? null : (char?)c).ToArray();
        var (scores, best, peak) = Match(g, image, glyphs);
        var blankColumn = new float[classes.Length];
        blankColumn[blank] = 1;
        var probs = g.Add(g.Mul(scores, peak), g.Mul(g.Const(blankColumn, 1, classes.Length, 1, 1), g.Sub(g.Const(1f), g.Mul(peak, best))));
        var output = g.Reshape(g.Op("Transpose", [probs], ("perm", new long[] { 0, 3, 1, 2 })), 0, 0, -1);
        g.Output(output, OnnxGraph.Float, 0, 0, classes.Length);
        g.Save(path);
    }

    /// <summary>
    /// Классификатор письма: 2 — больше символов только латиницы, чем только кириллицы; 1 — есть символы шрифта; 0 — нет
    /// </summary>
    public static void WriteScriptClassifier(string path, string cyrillic, string latin, string neutral)
    {
        var cyrGlyphs = cyrillic.Where(c => !latin.Any(l => Same(c, l))).ToArray();
        var latGlyphs = latin.Where(l => !cyrillic.Any(c => Same(c, l))).ToArray();
        var all = cyrGlyphs.Concat(latGlyphs).Concat(neutral).Concat(latin.Except(latGlyphs)).Select(c => (char?)c).ToArray();

        var g = new OnnxGraph();
        var (scores, best, peak) = Match(g, g.Input("images", OnnxGraph.Float, 0, 1, 32, 256), all);
        string Wins(int from, int count) =>
            g.ReduceSum(g.Mul(peak, g.Equal(g.ReduceMax(g.Slice(scores, 1, from, from + count), 1), best)), 1, 2, 3);
        var isLatin = g.Greater(Wins(cyrGlyphs.Length, latGlyphs.Length), Wins(0, cyrGlyphs.Length));
        var any = g.Greater(g.ReduceSum(peak, 1, 2, 3), g.Const(0f));
        var cls = g.Add(g.Mul(isLatin, g.Const(2f)), g.Mul(g.Sub(g.Const(1f), isLatin), any));
        var output = g.Reshape(g.Op("Cast", [cls], ("to", (long)OnnxGraph.Int64)), -1);
        g.Output(output, OnnxGraph.Int64, 0);
        g.Save(path);
    }

    /// <summary>Оценки эталонов [N,C,1,T], лучшая оценка [N,1,1,T] и признак пика [N,1,1,T]</summary>
    static (string Scores, string Best, string Peak) Match(OnnxGraph g, string image, char?[] glyphs)
    {
        var weights = new float[glyphs.Length * 2 * CellHeight * Advance];
        for (var c = 0; c < glyphs.Length; c++)
        {
            if (glyphs[c] is not { } ch)
                continue;
            var glyph = Glyph(ch);
            var inkCount = glyph.Cast<float>().Sum();
            if (inkCount == 0)
                continue;
            for (var y = 0; y < CellHeight; y++)
                for (var x = 0; x < Advance; x++)
                {
                    weights[((c * 2) * CellHeight + y) * Advance + x] = glyph[y, x] / 2 / inkCount;
                    weights[((c * 2 + 1) * CellHeight + y) * Advance + x] = (glyph[y, x] / 2 - (Near(glyph, y, x) ? 0 : 1)) / inkCount;
                }
        }

        var ink = g.Sub(g.Const(1f), image);
        var inks = g.Op("Concat", [g.MaxPool(ink, 3, 3), ink], ("axis", 1L));
        var conv = g.Op("Conv", [inks, g.Const(weights, glyphs.Length, 2, CellHeight, Advance)], ("kernel_shape", new long[] { CellHeight, Advance }));
        // сдвиг по вертикали — общий для соседних символов (±1 px от лучшего в окне 49 px): "у" не выдаёт себя за "У"
        var offsets = 32 - CellHeight + 1;
        var window = g.Op("AveragePool", [g.ReduceMax(conv, 1)], ("kernel_shape", new long[] { 1, 49 }), ("pads", new long[] { 0, 24, 0, 24 }));
        var baseline = g.ToFloat(g.Op("ArgMax", [window], ("axis", 2L), ("keepdims", 1L)));
        var near = g.Less(g.Op("Abs", g.Sub(g.Const(TextDetector.Range(0, offsets), 1, 1, offsets, 1), baseline)), g.Const(1.5f));
        var scores = g.ReduceMax(g.Add(conv, g.Mul(g.Sub(near, g.Const(1f)), g.Const(10f))), 2);
        var best = g.ReduceMax(scores, 1);
        var peak = g.Mul(g.Equal(best, g.MaxPool(best, 1, 13)), g.Greater(best, g.Const(Threshold)));
        return (scores, best, peak);
    }

    /// <summary>Пиксель фона рядом с чернилами эталона (допуск на размытие в 1 px)</summary>
    static bool Near(float[,] glyph, int y, int x)
    {
        for (var dy = -1; dy <= 1; dy++)
            for (var dx = -1; dx <= 1; dx++)
                if (y + dy is >= 0 and < CellHeight && x + dx is >= 0 and < Advance && glyph[y + dy, x + dx] > 0)
                    return true;
        return false;
    }

    static bool Same(char a, char b)
    {
        var (x, y) = (Glyph(a), Glyph(b));
        return x.Cast<float>().SequenceEqual(y.Cast<float>());
    }
}
