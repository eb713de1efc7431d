namespace Cyriren.AI.OCR.Correspondence;

/// <summary>
/// Разбор деловых писем
/// </summary>
public interface ICorrespondenceParser : IDisposable
{
    /// <summary>
    /// Разобрать письмо из массива байтов файла; null, если это не деловое письмо
    /// </summary>
    Correspondence? ParseDocument(byte[] documentData);

    /// <summary>
    /// Разобрать письмо из потока; null, если это не деловое письмо
    /// </summary>
    Correspondence? ParseDocument(Stream documentStream);

    /// <summary>
    /// Разобрать письмо по пути к файлу; null, если это не деловое письмо
    /// </summary>
    Correspondence? ParseDocument(string filePath);
}
