namespace Cyriren.AI.OCR.Recognizer;

public record RecognitionModelConfig
{
    /// <summary>
    /// Relative path to the recognition model.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>
    /// Defaults to a fresh instance, so configuration may omit it.
    /// </summary>
    internal RecognitionParametersConfig Parameters { get; init; } = new();
}
