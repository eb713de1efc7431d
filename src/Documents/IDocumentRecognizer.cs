namespace Cyriren.AI.OCR.Documents;

/// <summary>
/// Распознавание документов (PNG, JPEG, BMP, PDF)
/// </summary>
public interface IDocumentRecognizer : IDisposable
{
    /// <summary>
    /// Распознать документ из массива байтов файла
    /// </summary>
    Document RecognizeDocument(byte[] documentData);

    /// <summary>
    /// Распознать документ из потока
    /// </summary>
    Document RecognizeDocument(Stream documentStream);

    /// <summary>
    /// Распознать документ по пути к файлу
    /// </summary>
    Document RecognizeDocument(string documentFilePath);
}
