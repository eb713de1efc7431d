using OpenCvSharp;

namespace Cyriren.AI.OCR.FixDocuments.Localizer;

/// <summary>
/// Поиск документов на изображении
/// </summary>
internal interface IImageLocalizer : IDisposable
{
    /// <summary>
    /// Найти документы и выправить их перспективу
    /// </summary>
    Mat[] Localize(Mat image, bool debug = false);
}

/// <summary>
/// Ребро и расстояние до него
/// </summary>
internal record EdgeDistance<TEdge, TDist>(TEdge Edge, TDist Dist);
