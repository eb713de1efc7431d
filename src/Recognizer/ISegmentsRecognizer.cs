using OpenCvSharp;

namespace Cyriren.AI.OCR.Recognizer;

/// <summary>
/// Распознавание текста во фрагментах изображения
/// </summary>
internal interface ISegmentsRecognizer : IDisposable
{
    /// <summary>
    /// Распознать текст в рамках <paramref name="boxes"/>, при необходимости только символы белого списка
    /// </summary>
    IReadOnlyList<Segment> RecognizeSegments(int[][] boxes, Mat image, string whiteList = null);
}
