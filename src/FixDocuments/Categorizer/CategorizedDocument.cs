using OpenCvSharp;

namespace Cyriren.AI.OCR.FixDocuments.Categorizer;

/// <summary>
/// Result of a document being matched versus a <seealso cref="DocumentPattern"/> pattern
/// </summary>
internal class CategorizedDocument
{
    /// <summary>
    /// The pattern used to match versus
    /// </summary>
    public required DocumentPattern Pattern { get; init; }
    /// <summary>
    /// Whether to flip the input image horizontal for the matched results
    /// </summary>
    public bool Flip { get; init; }
    /// <summary>
    /// Found bounding boxes on the input image
    /// </summary>
    public required IReadOnlyDictionary<string, List<int[]>> Boxes { get; init; }
}
