// Пишет все веса-заглушки по относительным путям, которые открывает библиотека
using Cyriren.AI.OCR.FixDocuments.Localizer;
using Cyriren.AI.OCR.FixDocuments.Mrz;
using Cyriren.AI.OCR.Recognizer;

namespace Weights;

public static class StandInWeights
{
    public const string Cyrillic = "абвгдежзийклмнопрстуфхцчшщъыьэюяёАБВГДЕЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯЁ";
    public const string Latin = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
    public const string Neutral = "!\"%()+,-./0123456789:;<=>?@[]~«»№";

    public static void Write(string folder)
    {
        var config = new SegmentRecognizerConfig();
        string Recognizer(string name) => Path.Combine(folder, config.ModelsFolderPath, name);

        TextDetector.Write(Path.Combine(folder, "Detector", "Weights", "detection_model_1805.onnx"), 1024, false);
        TextRecognizer.WriteScriptClassifier(Recognizer(config.ClassificationModel.Path), Cyrillic, Latin, Neutral);
        foreach (var model in new[] { config.TypeWrittenRuModel, config.TypeWrittenEnModel })
            TextRecognizer.Write(Recognizer(model.Path), " " + model.Parameters.Alphabets[0], 0, 256);
        var handWritten = config.HandWrittenModel.Parameters.Alphabets[0];
        TextRecognizer.Write(Recognizer(config.HandWrittenModel.Path), handWritten, handWritten.IndexOf('^'), 256, " #&^");

        TextDetector.Write(Path.Combine(folder, "FixDocuments", "Detector", "Weights", "detection_model_fix_docs.onnx"), 640, true);
        DocumentLocalizer.Write(Path.Combine(folder, new ImageLocalizerConfig().ModelPath));
        var mrz = new MrzRecognizerConfig();
        TextRecognizer.Write(Path.Combine(folder, mrz.ModelPath), mrz.Parameters.Alphabets[0] + " ", mrz.Parameters.Alphabets[0].Length, mrz.Parameters.InputShape[1], mrz: true);

        LetterModels.WriteNer(Path.Combine(folder, new Cyriren.AI.OCR.Correspondence.NerModelConfig().Path));
        ChatModels.Write(Path.Combine(folder, "Correspondence", "Weights", "qwen2.5-vl"));
        LetterModels.WriteSpell(Path.Combine(folder, "Services", "Spell", "Weights", "model_lzma"));
    }
}
