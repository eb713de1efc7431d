// Заглушка обученного детектора текста (detection_model_1805.onnx, detection_model_fix_docs.onnx).
// Граф ONNX сам находит слова по чернилам входного изображения: тёмные пиксели (не серая подложка 114/255)
// без линий таблиц (открытие длиной 21 px по пикселям темнее 0.6, с полосой 2 px вокруг); строки — полосы
// непустых рядов, слова — участки строки, разделённые пробелом не уже одного шага шрифта, высота слова —
// по его собственным чернилам. Рамка слова — с полями в пол-шага и не меньше 32 px по каждой стороне.
// Вертикальный текст (столбец выше 60 px после смыкания) ищется так же в транспонированном изображении.
// Детектор документов добавляет классы: 1 — MRZ (длинная строка без пробелов), 5 — текст; класс 0 не побеждает.
namespace Weights;

public static class TextDetector
{
    const float Big = 1e6f;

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

        var (bands, words) = (size / 24, size / 24);
        var h = Boxes(g, horizontal, size, bands, words, false);
        var v = Boxes(g, g.Op("Transpose", [g.Mul(text, vertical)], ("perm", new long[] { 0, 1, 3, 2 })), size, 4, 8, true);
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

    /// <summary>Рамки слов изображения [1,1,H,W]: x-центр, y-центр, ширина, высота, оценка (каждая [bands*words])</summary>
    static string[] Boxes(OnnxGraph g, string image, int size, int bands, int words, bool transposed)
    {
        // промежутки до 4 рядов внутри строки (точки Ё, кратка Й) не разрывают полосу
        var rows = g.Reshape(g.MinPool(g.MaxPool(g.ReduceMax(image, 3), 5, 1), 5, 1), size);
        var rowStarts = g.Mul(rows, g.Sub(g.Const(1f), g.Previous(rows, 0, size, [1])));
        var label = g.Reshape(g.Mul(g.CumSum(rowStarts, 0), rows), 1, size);
        var band = g.Equal(label, g.Const(Range(1, bands), bands, 1));
        var yIndex = g.Const(Range(0, size), 1, size);

        var profile = g.Greater(g.Op("MatMul", band, g.Reshape(image, size, size)), g.Const(0.5f));
        var closed = g.Reshape(g.MinPool(g.MaxPool(g.Reshape(profile, bands, 1, 1, size), 1, 11), 1, 11), bands, size);
        var starts = g.Mul(closed, g.Sub(g.Const(1f), g.Previous(closed, 1, size, [bands, 1])));
        var id = g.Reshape(g.CumSum(starts, 1), bands, 1, size);
        var word = g.Mul(g.Equal(id, g.Const(Range(1, words), 1, words, 1)), g.Reshape(closed, bands, 1, size));
        var xIndex = g.Const(Range(0, size), 1, 1, size);
        var x1 = g.ReduceMin(g.Add(g.Mul(word, xIndex), g.Mul(g.Sub(g.Const(1f), word), g.Const(Big))), 2);
        var x2 = g.ReduceMax(g.Mul(word, xIndex), 2);

        // ряды чернил каждого слова внутри его полосы: высота рамки не растёт, если строка чуть наклонена
        var inkRows = g.Op("MatMul", g.Reshape(word, bands * words, size), g.Op("Transpose", [g.Reshape(image, size, size)], ("perm", new long[] { 1, 0 })));
        var wordRows = g.Mul(g.Greater(g.Reshape(inkRows, bands, words, size), g.Const(0.5f)), g.Reshape(band, bands, 1, size));
        var yIndex3 = g.Reshape(yIndex, 1, 1, size);
        var top = g.ReduceMin(g.Add(g.Mul(wordRows, yIndex3), g.Mul(g.Sub(g.Const(1f), wordRows), g.Const(Big))), 2);
        var bottom = g.ReduceMax(g.Mul(wordRows, yIndex3), 2);

        var w = g.Max(g.Add(g.Sub(x2, x1), g.Const(13f)), g.Const(32f));
        var xc = g.Div(g.Add(g.Add(x1, x2), g.Const(1f)), g.Const(2f));
        var hh = g.Max(g.Add(g.Sub(bottom, top), g.Const(9f)), g.Const(32f));
        var yc = g.Div(g.Add(g.Add(top, bottom), g.Const(1f)), g.Const(2f));
        var score = g.ReduceMax(word, 2);
        string Flat(string t) => g.Reshape(g.Add(t, g.Mul(score, g.Const(0f))), -1);
        return transposed
            ? [Flat(yc), Flat(xc), Flat(hh), Flat(w), Flat(score)]
            : [Flat(xc), Flat(yc), Flat(w), Flat(hh), Flat(score)];
    }

    public static float[] Range(int from, int count) => Enumerable.Range(from, count).Select(i => (float)i).ToArray();
}
