using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace Cyriren.AI.OCR.FixDocuments.Mrz;

/// <summary>
/// Конфигурация модели
/// </summary>
internal record MrzRecognizerConfig
{
    /// <summary>
    /// Путь до модели
    /// </summary>
    public string ModelPath { get; init; } =
        Path.Combine("FixDocuments", "Mrz", "Weights", "mrz_rec_model.onnx");

    /// <summary>
    /// Конфигурация для распознавания
    /// </summary>
    public RecognitionParametersConfig Parameters { get; } = new RecognitionParametersConfig();
}
