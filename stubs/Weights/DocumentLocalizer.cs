// Заглушка обученного локализатора документов (localization_model_1411.onnx, U-Net в оригинале).
// Граф ONNX считает документом светлые пиксели (ярче 160 из 255 на входе 0..255), закрывает дыры от текста
// морфологическим замыканием 15x15 и отдаёт [1,224,224,2]: канал 1 — документ, канал 0 — фон.
namespace Weights;

public static class DocumentLocalizer
{
    public static void Write(string path)
    {
        var g = new OnnxGraph();
        var image = g.Input("image_data", OnnxGraph.Float, 1, 3, 224, 224);
        var bright = g.Greater(g.Op("ReduceMean", [image, g.Ints(1)], ("keepdims", 1L)), g.Const(160f));
        var document = g.MinPool(g.MaxPool(bright, 15, 15), 15, 15);
        var classes = g.Op("Concat", [g.Sub(g.Const(1f), document), document], ("axis", 1L));
        var output = g.Op("Transpose", [classes], ("perm", new long[] { 0, 2, 3, 1 }));
        g.Output(output, OnnxGraph.Float, 1, 224, 224, 2);
        g.Save(path);
    }
}
