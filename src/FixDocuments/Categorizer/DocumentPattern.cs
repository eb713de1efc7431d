namespace Cyriren.AI.OCR.FixDocuments.Categorizer;

/// <summary>
/// Document pattern with distinct fields
/// </summary>
internal class DocumentPattern
{
    /// <summary>
    /// Pattern name
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Pattern version
    /// </summary>
    public required string Version { get; init; }

    /// <summary>
    /// Whether the document can folded, e.g. an open book
    /// </summary>
    public bool IsFoldable { get; init; } = false;

    /// <summary>
    /// Whether the document should be flipped, e.g. a medical policy.
    /// "should" = "must" = the document can not be read otherwise
    /// </summary>
    public bool Vertical { get; init; } = false;
    /// <summary>
    /// Describe OCR fields of the document
    /// </summary>
    public Dictionary<string, List<DocumentPatternField>> Fields { get; } = new Dictionary<string, List<DocumentPatternField>>();
}
