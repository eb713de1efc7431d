/*
 * Defaults to a relative model path under Detector/Weights and a 1024x1024 input, height first.
 */
namespace Cyriren.AI.OCR.Detector;

public record SegmentsDetectorConfig
{
    public string Path { get; init; }

    public int[] InputShape { get; init; }

    public SegmentsDetectorConfig()
    {
        Path = System.IO.Path.Combine("Detector", "Weights", "detection_model_1805.onnx");
        InputShape = [1024, 1024];
    }
}
