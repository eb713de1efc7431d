using OpenCvSharp;

namespace Cyriren.AI.OCR.Services;

/// <summary>
/// Выравнивание изображения под горизонталь
/// </summary>
internal interface IImageDeskewer
{
    /// <summary>
    /// Выровнять изображение
    /// </summary>
    DeskewResult Deskew(Mat image);
}
