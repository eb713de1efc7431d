namespace Cyriren.AI.OCR.FixDocuments;

/// <summary>
/// Распознавание документов фиксированной формы (паспорт и т. п.)
/// </summary>
public interface IFixDocumentsRecognizer : IDisposable
{
    /// <summary>
    /// Распознать документы из массива байтов файла
    /// </summary>
    IReadOnlyList<FixDocument> Recognize(byte[] documentData);

    /// <summary>
    /// Распознать документы из потока
    /// </summary>
    IReadOnlyList<FixDocument> Recognize(Stream documentStream);

    /// <summary>
    /// Распознать документы по пути к файлу
    /// </summary>
    IReadOnlyList<FixDocument> Recognize(string filePath);
}
