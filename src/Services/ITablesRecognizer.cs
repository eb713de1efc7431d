using OpenCvSharp;

namespace Cyriren.AI.OCR.Services;

/// <summary>
/// Распознавание таблиц
/// </summary>
internal interface ITablesRecognizer
{
    /// <summary>
    /// Найти таблицы, распознать текст их ячеек и вырезать их из изображения
    /// </summary>
    TablesRecognitionResult RecognizeTables(Mat image, Func<Mat, IReadOnlyList<Segment>> recognizeSegments);
}
