using System.Text.Json.Serialization;

namespace Cyriren.AI.OCR.FixDocuments.Categorizer;

/// <summary>
/// Describes fields to check for inside recognized document
/// </summary>
internal class DocumentPatternField
{
    /// <summary>
    /// Field name
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Model to check field with
    /// </summary>
    public required string Model { get; init; }

    /// <summary>
    /// Additional information for the model
    /// </summary>
    public required string ModelInfo { get; init; }

    /// <summary>
    /// Letters to preferr during OCR
    /// </summary>
    public required string Whitelist { get; init; }

    /// <summary>
    /// If field is graphics: signature, stamp, etc
    /// </summary>
    public bool GraphicField { get; init; } = false;

    /// <summary>
    /// If field has multiple lines of text
    /// </summary>
    public bool Multirow { get; init; } = false;

    /// <summary>
    /// If field is rotated
    /// </summary>
    public bool Rotate { get; init; } = false;

    /// <summary>
    /// X field relative to document
    /// </summary>
    public float X { get; init; }

    /// <summary>
    /// Y field relative to document
    /// </summary>
    public float Y { get; init; }

    /// <summary>
    /// W field relative to document
    /// </summary>
    public float W { get; init; }

    /// <summary>
    /// Hfield relative to document
    /// </summary>
    public float H { get; init; }
}
