/*
 * Holds the NER model file path, which by default is relative to the working directory.
 */
namespace Cyriren.AI.OCR.Correspondence;

public record NerModelConfig()
{
    public string Path { get; init; } = System.IO.Path.Combine("Correspondence", "Weights", "RobertaNer", "model.onnx");
}
