using OpenCvSharp;

namespace Cyriren.AI.OCR.FixDocuments.Categorizer;

/// <summary>
/// Определение типа документа по найденным рамкам
/// </summary>
internal interface IFixDocumentCategorizer
{
    /// <summary>
    /// Сопоставить рамки с шаблонами документов; null, если шаблон не подошёл
    /// </summary>
    CategorizedDocument CategorizeDocument(int[][] boxes, Mat image, bool debug);
}
