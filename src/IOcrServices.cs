using OpenCvSharp;

namespace Cyriren.AI.OCR;

/// <summary>
/// Сервис OCR: распознавание документов, страниц и фрагментов текста на изображениях
/// </summary>
internal interface IOcrServices : IDisposable
{
    /// <summary>
    /// Распознать документ из набора страниц
    /// </summary>
    Document RecognizeDocument(IEnumerable<Mat> pages);

    /// <summary>
    /// Распознать одну страницу: текстовые блоки и таблицы
    /// </summary>
    Page RecognizePage(Mat image);

    /// <summary>
    /// Распознать фрагменты текста страницы (вне таблиц и ячейки таблиц)
    /// </summary>
    IReadOnlyList<ITextBlock> RecognizeSegments(Mat image);
}
