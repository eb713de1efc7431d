namespace Cyriren.AI.OCR.Services;

using OpenCvSharp;

/// <summary>
/// Record representing the result of deskewing an image
/// </summary>
internal record DeskewResult
{
    public required Mat Image { get; init; }       // The deskewed image
    /// <summary>
    /// Degrees from -90 to 90; 0 when no blobs were found.
    /// </summary>
    public float Angle { get; init; }       // The detected skew angle
}
