/*
 * Lazily renders each page of a PDF file into a PNG MemoryStream rewound to position 0, which the
 * caller then owns.
 */
using PDFtoImage;
using SkiaSharp;

namespace Cyriren.AI.OCR;

/// <summary>
/// Конвертер PDF в изображения
/// </summary>
internal class PdfToImageConverter
{
    public IEnumerable<Stream> ConvertPdfToImages(string pdfFile)
    {
        // The using belongs to the iterator, so the file stays open until enumeration finishes or
        // the enumerator is disposed.
        using var fileStream = File.OpenRead(pdfFile);
        var bitmaps = Conversion.ToImages(fileStream);
        
        foreach (var bitmap in bitmaps)
        {
            var memoryStream = new MemoryStream();
            bitmap.Encode(
                memoryStream,
                SKEncodedImageFormat.Png,
                100);
            
            memoryStream.Seek(0, SeekOrigin.Begin);
            bitmap.Dispose();
            yield return memoryStream;
        }
    }
}
