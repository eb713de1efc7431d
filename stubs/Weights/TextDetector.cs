// Заглушка обученного детектора текста (detection_model_1805.onnx, detection_model_fix_docs.onnx).
// Граф ONNX сам находит слова по чернилам входного изображения: тёмные пиксели (не серая подложка 114/255)
// без линий таблиц (открытие длиной 21 px по пикселям темнее 0.6, с полосой 2 px вокруг). Наклон строк — тот из
// сдвигов столбцов на t·x (t от -0.08 до 0.08 через 0.005), при котором профиль строк резче всего; по сдвинутому
// изображению строки — полосы непустых рядов, слова — участки строки, разделённые пробелом не уже одного шага шрифта.
// Рамка слова — с полями в пол-шага по ширине (не уже 32 px) и высотой 32 px: она держит чернила слова с полем 2 px
// и стоит как можно ближе к середине своей строки (рамки строки перекрываются между собой, а не с соседними строками).
// Вертикальный текст (столбец выше 60 px после смыкания) ищется так же в транспонированном изображении, без наклона.
// Детектор документов добавляет классы: 1 — MRZ (длинная строка без пробелов), 5 — текст; класс 0 не побеждает.
namespace Weights;

public static class TextDetector
{
    const float Big = 1e6f, MaxSlope = 0.08f, SlopeStep = 0.005f;
    const int Pad = 48, Margin = 2;

    public static void Write(string path, int size, bool withClasses)
    {
        var g = new OnnxGraph();
        var images = g.Input("images", OnnxGraph.Float, 1, 3, size, size);
        var grey = g.Op("ReduceMean", [images, g.Ints(1)], ("keepdims", 1L));
        var ink = g.Less(grey, g.Const(0.35f));
        var lineInk = g.Less(grey, g.Const(0.6f));
        var lines = g.MaxPool(g.Max(g.MaxPool(g.MinPool(lineInk, 1, 21), 1, 21), g.MaxPool(g.MinPool(lineInk, 21, 1), 21, 1)), 5, 5);
        var text = g.Mul(ink, g.Sub(g.Const(1f), lines));

        var tall = g.MaxPool(g.MinPool(g.MinPool(g.MaxPool(text, 11, 1), 11, 1), 61, 1), 61, 1);
        var vertical = g.MaxPool(tall, 1, 25);
        var horizontal = g.Mul(text, g.Sub(g.Const(1f), vertical));

        var slope = Slope(g, horizontal, size);
        var h = Boxes(g, Shear(g, horizontal, slope, size), size + 2 * Pad, size, (size + 2 * Pad) / 24, size / 24, false, slope, Pad);
        var v = Boxes(g, g.Op("Transpose", [g.Mul(text, vertical)], ("perm", new long[] { 0, 1, 3, 2 })), size, size, 4, 8, true, g.Const(0f), 0);
        var columns = Enumerable.Range(0, 5).Select(i => g.Op("Concat", [h[i], v[i]], ("axis", 0L))).ToArray();

        if (withClasses)
        {
            var score = columns[4];
            var mrz = g.Mul(score, g.Greater(columns[2], g.Const(300f)));
            var zero = g.Mul(score, g.Const(0f));
            columns = [columns[0], columns[1], columns[2], columns[3], g.Mul(score, g.Const(0.5f)), mrz, zero, zero, zero, g.Sub(score, mrz)];
        }

        var output = g.Op("Concat", columns.Select(c => g.Reshape(c, 1, 1, -1)).ToArray(), ("axis", 1L));
        g.Output(output, OnnxGraph.Float, 1, withClasses ? 10 : 5, 0);
        g.Save(path);
    }

    /// <summary>Наклон строк [1]: по уменьшенному вчетверо изображению</summary>
    static string Slope(OnnxGraph g, string image, int size)
    {
        var slopes = Range(0, (int)(2 * MaxSlope / SlopeStep) + 1).Select(i => i * SlopeStep - MaxSlope).ToArray();
        var reduced = g.Op("AveragePool", [image], ("kernel_shape", new long[] { 4, 4 }), ("strides", new long[] { 4, 4 }));
        return SharpestSlope(g, reduced, slopes, g.Const(size / 8f), size / 4, size / 4, "bilinear", _ => 1);
    }

    /// <summary>
    /// Наклон строк изображений [N,1,H,W] [N]: тот из slopes, при котором сумма квадратов профиля рядов после сдвига
    /// столбцов на t·(x - center), умноженная на weight(t), больше всего (при равенстве — первый)
    /// </summary>
    public static string SharpestSlope(OnnxGraph g, string image, float[] slopes, string center, int height, int width, string mode, Func<float, float> weight)
    {
        var x = g.Const(Range(0, width), 1, 1, 1, width);
        var rows = g.Add(g.Const(Range(0, height), 1, 1, height, 1), g.Mul(g.Const(slopes, 1, slopes.Length, 1, 1), g.Sub(x, center)));
        string Each(string a) => g.Reshape(a, -1, height, width);
        var sheared = g.Sample(g.Reshape(g.Op("Expand", image, g.Ints(1, slopes.Length, 1, 1)), -1, 1, height, width),
            Each(g.Add(x, g.Mul(rows, g.Const(0f)))), Each(rows), width, height, mode);
        var profile = g.ReduceSum(sheared, 3);
        var sharpness = g.Mul(g.Reshape(g.ReduceSum(g.Mul(profile, profile), 1, 2, 3), -1, slopes.Length),
            g.Const(slopes.Select(weight).ToArray(), 1, slopes.Length));
        return g.Reshape(g.Op("Gather", g.Const(slopes, slopes.Length), g.Op("ArgMax", [sharpness], ("axis", 1L), ("keepdims", 1L))), -1);
    }

    /// <summary>Изображение [1,1,size,size] со столбцами, сдвинутыми на -t·(x - size/2) (строки горизонтальны), и полями Pad сверху и снизу</summary>
    static string Shear(OnnxGraph g, string image, string slope, int size)
    {
        var x = g.Const(Range(0, size), 1, 1, size);
        var y = g.Add(g.Const(Range(-Pad, size + 2 * Pad), 1, size + 2 * Pad, 1), g.Mul(slope, g.Sub(x, g.Const(size / 2f))));
        return g.Sample(image, x, y, size, size, "nearest");
    }

    /// <summary>
    /// Рамки слов изображения [1,1,rows,cols] со строками, выпрямленными сдвигом столбцов (slope, поле pad сверху):
    /// x-центр, y-центр, ширина, высота, оценка (каждая [bands*words]) в координатах исходного изображения
    /// </summary>
    static string[] Boxes(OnnxGraph g, string image, int rows, int cols, int bands, int words, bool transposed, string slope, int pad)
    {
        // промежутки до 4 рядов внутри строки (точки Ё, кратка Й) не разрывают полосу
        var rowInk = g.Reshape(g.MinPool(g.MaxPool(g.ReduceMax(image, 3), 5, 1), 5, 1), rows);
        var rowStarts = g.Mul(rowInk, g.Sub(g.Const(1f), g.Previous(rowInk, 0, rows, [1])));
        var label = g.Reshape(g.Mul(g.CumSum(rowStarts, 0), rowInk), 1, rows);
        var band = g.Equal(label, g.Const(Range(1, bands), bands, 1));
        var yIndex = g.Const(Range(0, rows), 1, rows);

        var profile = g.Greater(g.Op("MatMul", band, g.Reshape(image, rows, cols)), g.Const(0.5f));
        var closed = g.Reshape(g.MinPool(g.MaxPool(g.Reshape(profile, bands, 1, 1, cols), 1, 11), 1, 11), bands, cols);
        var starts = g.Mul(closed, g.Sub(g.Const(1f), g.Previous(closed, 1, cols, [bands, 1])));
        var id = g.Reshape(g.CumSum(starts, 1), bands, 1, cols);
        var word = g.Mul(g.Equal(id, g.Const(Range(1, words), 1, words, 1)), g.Reshape(closed, bands, 1, cols));
        var xIndex = g.Const(Range(0, cols), 1, 1, cols);
        string First(string mask, string index, long axis) => g.ReduceMin(g.Add(g.Mul(mask, index), g.Mul(g.Sub(g.Const(1f), mask), g.Const(Big))), axis);
        var x1 = First(word, xIndex, 2);
        var x2 = g.ReduceMax(g.Mul(word, xIndex), 2);
        var score = g.ReduceMax(word, 2);

        // ряды чернил каждого слова внутри его полосы: высота не растёт, если строка чуть наклонена
        var inkRows = g.Op("MatMul", g.Reshape(word, bands * words, cols), g.Op("Transpose", [g.Reshape(image, rows, cols)], ("perm", new long[] { 1, 0 })));
        var wordRows = g.Mul(g.Greater(g.Reshape(inkRows, bands, words, rows), g.Const(0.5f)), g.Reshape(band, bands, 1, rows));
        var yIndex3 = g.Reshape(yIndex, 1, 1, rows);

        // в исходном изображении: ряд y' столбца x — это y' - pad + t·(x - cols/2); чернила слова — от верха до низа на обоих концах
        string Unshear(string y, string x) => g.Add(g.Sub(y, g.Const((float)pad)), g.Mul(slope, g.Sub(x, g.Const(cols / 2f))));
        var (wordTop, wordBottom) = (First(wordRows, yIndex3, 2), g.ReduceMax(g.Mul(wordRows, yIndex3), 2));
        var top = g.Min(Unshear(wordTop, x1), Unshear(wordTop, x2));
        var bottom = g.Add(g.Max(Unshear(wordBottom, x1), Unshear(wordBottom, x2)), g.Const(1f));
        var lineTop = g.Reshape(First(band, yIndex, 1), bands, 1, 1);
        var lineBottom = g.Reshape(g.ReduceMax(g.Mul(band, yIndex), 1), bands, 1, 1);
        var lineLeft = First(score, x1, 1);
        var lineRight = g.ReduceMax(g.Mul(x2, score), 1);
        var middle = Unshear(Half(g, lineTop, lineBottom), Half(g, lineLeft, lineRight));

        // рамка 32 px с полем Margin вокруг чернил; если чернила выше, чем помещаются, — по их середине
        var low = g.Add(bottom, g.Const(Margin - 16f));
        var high = g.Sub(top, g.Const(Margin - 16f));
        var mid = g.Div(g.Add(low, high), g.Const(2f));
        var yc = g.Min(g.Max(middle, g.Min(low, mid)), g.Max(high, mid));

        var w = g.Max(g.Add(g.Sub(x2, x1), g.Const(13f)), g.Const(32f));
        var xc = Half(g, x1, x2);
        var hh = g.Const(32f);
        string Flat(string t) => g.Reshape(g.Add(t, g.Mul(score, g.Const(0f))), -1);
        return transposed
            ? [Flat(yc), Flat(xc), Flat(hh), Flat(w), Flat(score)]
            : [Flat(xc), Flat(yc), Flat(w), Flat(hh), Flat(score)];
    }

    /// <summary>Середина отрезка пикселей от a до b включительно</summary>
    static string Half(OnnxGraph g, string a, string b) => g.Div(g.Add(g.Add(a, b), g.Const(1f)), g.Const(2f));

    public static float[] Range(int from, int count) => Enumerable.Range(from, count).Select(i => (float)i).ToArray();
}
