using OpenCvSharp;

namespace Cyriren.AI.OCR.Detector;

/// <summary>
/// Поиск фрагментов текста на изображении
/// </summary>
internal interface ISegmentsDetector : IDisposable
{
    /// <summary>
    /// Найти рамки фрагментов: [x, y, w, h, параграф, строка, слово, класс]
    /// </summary>
    int[][] DetectBoxes(Mat image, bool debug = false);
}
