namespace Cyriren.AI.OCR.FixDocuments.Localizer;

internal record ImageLocalizerConfig
{
    public ImageLocalizerConfig()
    {
        // This path is relative, so it resolves against the process working directory.
        ModelPath = Path.Combine("FixDocuments", "Localizer", "Weights", "localization_model_1411.onnx");
    }

    /// <summary>
    /// Path to ONNX model
    /// </summary>
    public string ModelPath { get; init; }

    /// <summary>
    /// Input shape of ONNX model
    /// </summary>
    internal int[] InputShape { get; init; } = [224, 224];
}
