namespace Cyriren.AI.OCR.FixDocuments;

/// <summary>
/// Представляет распознанный документ.
/// </summary>
public record FixDocument
{
    /// <summary>
    /// Тип документа
    /// </summary>
    public required string FixDocumentType { get; init; }
        

    /// <summary>
    /// Свойства распознанного документа
    /// </summary>
    public required IReadOnlyDictionary<string, string> Properties { get; init; }
        
}
