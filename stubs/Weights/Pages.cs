// Сохранение нарисованной страницы в PNG, JPEG или PDF
using SkiaSharp;

namespace Weights;

public static class Pages
{
    public static void Save(SKBitmap page, string path)
    {
        using var file = File.Create(path);
        if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            // PDFtoImage рисует страницы с 300 dpi: страница в пунктах такая, чтобы вышло столько же пикселей
            using var pdf = SKDocument.CreatePdf(file, 300);
            var canvas = pdf.BeginPage(page.Width * 72f / 300, page.Height * 72f / 300);
            canvas.Scale(72f / 300);
            canvas.DrawBitmap(page, 0, 0);
            pdf.EndPage();
            pdf.Close();
            return;
        }

        var format = Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png;
        page.Encode(file, format, 100);
    }
}
