// Заглушки обученных распознавателей (tw1/tw2/hw_rec_model, script_clf, mrz_rec_model).
// Граф ONNX сначала выпрямляет слово: находит наклон его строки (сдвиг столбцов, при котором профиль рядов резче всего),
// поворачивает слово и ставит середину его чернил на середину высоты. Затем сравнивает изображение с эталонами символов
// шрифта заглушек: доля чернил эталона, покрытых чернилами изображения (наполовину точно, наполовину с расширением на 1 px),
// минус чернила на фоне дальше 1 px от эталона в каждой позиции x и при каждом малом сдвиге по вертикали. Символы
// моноширинного шрифта стоят на сетке: из шагов 12 ± 0.55 px и сдвигов выбирается сетка с наибольшей суммой оценок,
// и в каждом её узле остаётся лучший символ, если его оценка выше порога, иначе шаг пустой (blank).
// Выход — вероятности, как у обученной модели.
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
        var (scores, best, peak) = Match(g, image, glyphs, width);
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
        var (scores, best, peak) = Match(g, g.Input("images", OnnxGraph.Float, 0, 1, 32, 256), all, 256);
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
    static (string Scores, string Best, string Peak) Match(OnnxGraph g, string image, char?[] glyphs, int width)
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

        var ink = Upright(g, g.Sub(g.Const(1f), image), width);
        var inks = g.Op("Concat", [g.MaxPool(ink, 3, 3), ink], ("axis", 1L));
        var conv = g.Op("Conv", [inks, g.Const(weights, glyphs.Length, 2, CellHeight, Advance)], ("kernel_shape", new long[] { CellHeight, Advance }));
        // сдвиг по вертикали — общий для соседних символов (±1 px от сдвига лучшего символа в окне 49 px): "у" не выдаёт себя за "У"
        var offsets = 32 - CellHeight + 1;
        var window = g.MaxPool(g.ReduceMax(conv, 1), 1, 49);
        var baseline = g.ToFloat(g.Op("ArgMax", [window], ("axis", 2L), ("keepdims", 1L)));
        var near = g.Less(g.Op("Abs", g.Sub(g.Const(TextDetector.Range(0, offsets), 1, 1, offsets, 1), baseline)), g.Const(1.5f));
        var scores = g.ReduceMax(g.Add(conv, g.Mul(g.Sub(near, g.Const(1f)), g.Const(10f))), 2);
        var best = g.ReduceMax(scores, 1);

        // сетка: сумма оценок выше порога в узлах каждой сетки; символы — только в узлах выбранной сетки
        var steps = width - Advance + 1;
        var nodes = Nodes(steps);
        var strong = g.Reshape(g.Max(g.Sub(best, g.Const(Threshold)), g.Const(0f)), -1, steps);
        var fit = g.Op("MatMul", strong, g.Const(nodes, steps, nodes.Length / steps));
        var chosen = g.Op("ArgMax", [fit], ("axis", 1L), ("keepdims", 0L));
        var node = g.Reshape(g.Op("Gather", [g.Const(Transpose(nodes, steps), nodes.Length / steps, steps), chosen], ("axis", 0L)), -1, 1, 1, steps);
        var peak = g.Mul(node, g.Greater(best, g.Const(Threshold)));
        return (scores, best, peak);
    }

    /// <summary>
    /// Узлы сеток символов [steps, сетки]: шаг 12 ± 0.55 px через 0.025 (сначала 12 — он побеждает при равенстве),
    /// сдвиг от 0 до 12.5 px через 0.5; узел — округлённая позиция
    /// </summary>
    static float[] Nodes(int steps)
    {
        var grids = (from pitch in Enumerable.Range(0, 45).Select(i => Advance + (i % 2 == 0 ? i : -i - 1) / 2 * 0.025)
                     from shift in Enumerable.Range(0, 26)
                     select (pitch, shift: shift / 2.0)).ToList();
        var m = new float[steps * grids.Count];
        for (var i = 0; i < grids.Count; i++)
            for (var x = grids[i].shift; x < steps - 0.5; x += grids[i].pitch)
                m[(int)Math.Round(x) * grids.Count + i] = 1;
        return m;
    }

    /// <summary>Транспонированная матрица (rows строк) в том же плоском виде</summary>
    static float[] Transpose(float[] m, int rows)
    {
        var columns = m.Length / rows;
        return Enumerable.Range(0, m.Length).Select(i => m[i % rows * columns + i / rows]).ToArray();
    }

    /// <summary>
    /// Выпрямленные чернила [N,1,32,W] без чёрного поля справа. Строка слова — пиксели чернил в 27 рядах вокруг самой
    /// плотной полосы (без соседних строк); её наклон — тот из сдвигов столбцов (от -0.08 до 0.08 через 0.01, сначала 0),
    /// при котором профиль рядов резче всего (резкость умножается на 1 - 2|t|: наклон одной буквы не в счёт). Слово поворачивается по ближайшим пикселям, середина чернил ложится на ряд 16:
    /// прямое слово только сдвигается
    /// </summary>
    static string Upright(OnnxGraph g, string ink, int width)
    {
        var content = g.Less(g.ReduceMin(ink, 2), g.Const(0.5f));
        var x = g.Const(TextDetector.Range(0, width), 1, 1, 1, width);
        var y = g.Const(TextDetector.Range(0, 32), 1, 1, 32, 1);
        var pixels = g.Mul(g.Greater(ink, g.Const(0.5f)), content);
        var densest = g.Op("AveragePool", [g.ReduceSum(pixels, 3)], ("kernel_shape", new long[] { 9, 1 }), ("pads", new long[] { 4, 0, 4, 0 }), ("count_include_pad", 1L));
        var line = g.Mul(pixels, g.Less(g.Op("Abs", g.Sub(y, g.ToFloat(g.Op("ArgMax", [densest], ("axis", 2L), ("keepdims", 1L))))), g.Const(13.5f)));
        var count = g.Add(g.ReduceSum(line, 1, 2, 3), g.Const(1e-3f));
        var cx = g.Div(g.ReduceSum(g.Mul(line, x), 1, 2, 3), count);
        var cy = g.Div(g.Add(g.ReduceSum(g.Mul(line, y), 1, 2, 3), g.Const(16e-3f)), count);

        var slopes = Enumerable.Range(0, 17).Select(i => (i % 2 == 0 ? i : -i - 1) / 2 * 0.01f).ToArray();
        var slope = g.Reshape(TextDetector.SharpestSlope(g, line, slopes, cx, 32, width, "nearest", t => 1 - 2 * Math.Abs(t)), -1, 1, 1);

        string Flat(string a) => g.Reshape(a, -1, 1, 1);
        var u = g.Const(TextDetector.Range(0, width), 1, 1, width);
        var v = g.Const(TextDetector.Range(-16, 32), 1, 32, 1);
        var sx = g.Sub(u, g.Op("Round", g.Mul(slope, v)));
        var sy = g.Add(g.Add(v, g.Const(16f)), g.Op("Round", g.Add(g.Sub(Flat(cy), g.Const(16f)), g.Mul(slope, g.Sub(u, Flat(cx))))));
        return g.Sample(g.Mul(ink, content), sx, sy, width, 32, "nearest");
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
