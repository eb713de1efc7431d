/*
 * Turns a PDF, PNG, JPEG or BMP file into OpenCV Mat images: one per PDF page, or a single one for
 * a picture. Every GetImages overload ends up in the Stream version. That version reads the
 * leading bytes with the nested FileTypeChecker, rewinds, and then either renders the PDF pages
 * through PDFtoImage and SkiaSharp or decodes the whole stream with OpenCV. TIFF and unrecognized
 * headers raise NotSupportedException, and the stream must be readable and seekable because the
 * type check reads ahead and then restores the position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenCvSharp;
using PDFtoImage;
using SkiaSharp;

namespace Cyriren.AI.OCR;

/// <summary>
/// Конвертер PDF и картинок в набор изображений для обработки OCR-сервисом 
/// </summary>
internal class ImagesLoader : IImagesLoader
{
    private readonly FileTypeChecker _fileTypeChecker = new();

    /// <summary>
    /// Получить изображения из файла по указанному пути
    /// </summary>
    /// <param name="filePath">Путь к файлу</param>
    /// <returns>Набор изображений</returns>
    /// <exception cref="NotSupportedException"></exception>
    public IReadOnlyList<Mat> GetImages(string filePath)
    {
        // Disposing the file stream on return is fine here, because the Stream overload has
        // already decoded everything into a finished list before it comes back.
        using var fileStream = File.OpenRead(filePath);
        return GetImages(fileStream);
    }

    /// <summary>
    /// Получить изображения из массива байтов
    /// </summary>
    /// <param name="fileData">Массив байтов файла</param>
    /// <returns>Набор изображений</returns>
    /// <exception cref="NotSupportedException"></exception>
    public IEnumerable<Mat> GetImages(byte[] fileData)
    {
        // A MemoryStream over the array is seekable, which FileTypeChecker requires.
        var stream = new MemoryStream(fileData);
        stream.Seek(0, SeekOrigin.Begin);
        return GetImages(stream);
    }

    /// <summary>
    /// Получить изображения из файлового потока
    /// </summary>
    /// <param name="fileStream">Файловый поток</param>
    /// <returns>Набор изображений</returns>
    /// <exception cref="NotSupportedException"></exception>
    public IReadOnlyList<Mat> GetImages(Stream fileStream)
    {
        // GetFileType puts the stream back where it found it, so the converters below read the
        // header bytes again.
        var fileType = _fileTypeChecker.GetFileType(fileStream);
        return fileType switch
        {
            FileTypeChecker.FileType.Pdf => PdfToImages(fileStream),
            FileTypeChecker.FileType.Png => ImageToImages(fileStream),
            FileTypeChecker.FileType.Bmp => ImageToImages(fileStream),
            FileTypeChecker.FileType.Jpeg => ImageToImages(fileStream),
            FileTypeChecker.FileType.Tiff => throw new NotSupportedException(),
            FileTypeChecker.FileType.Unknown => throw new NotSupportedException(),
            _ => throw new NotSupportedException()
        };
    }

    private IReadOnlyList<Mat> PdfToImages(Stream pdfStream)
    {
        // ToList renders every page now, while the caller's stream is still open, so nothing is
        // read from it after this method returns.
        var skBitmaps = Conversion.ToImages(pdfStream).ToList();
        
        var mats = new List<Mat>();
        foreach (var skBmp in skBitmaps)
        {
            // Each page is encoded as PNG into memory, because Cv2.ImDecode takes an encoded byte
            // buffer rather than a Skia bitmap.
            var memoryStream = new MemoryStream();
            skBmp.Encode(
                memoryStream, 
                SKEncodedImageFormat.Png, 
                100);
            
            // After Encode the position sits at the end, so without this rewind ReadExactly would
            // throw EndOfStreamException.
            memoryStream.Seek(0, SeekOrigin.Begin);
            var buffer = new byte[memoryStream.Length];
            memoryStream.ReadExactly(buffer, 0, (int)memoryStream.Length);

            // Unchanged keeps the decoded channel count, alpha included, instead of forcing
            // three-channel color.
            var mat = Cv2.ImDecode(buffer, ImreadModes.Unchanged);
            
            mats.Add(mat);
            // The Skia bitmap is released once its Mat exists; the Mats themselves are returned
            // undisposed.
            skBmp.Dispose();
        }
        
        return mats;
    }
    
    IReadOnlyList<Mat> ImageToImages(Stream stream)
    {
        // Reads Length bytes from the current position, which the type check restored; ReadExactly
        // throws if the stream ends sooner.
        var buffer = new byte[stream.Length];
        stream.ReadExactly(buffer, 0, (int)stream.Length);
        var mat = Cv2.ImDecode(buffer, ImreadModes.Unchanged);
        return new[]{ mat };
    }
    
    /// <summary>
    /// Класс для определения типа файла по его заголовку
    /// </summary>
    private class FileTypeChecker
    {
        public FileType GetFileType(Stream stream)
        {
            // Both capabilities are needed because the header is read forward and the position is
            // then set back.
            if (!stream.CanRead || !stream.CanSeek)
            {
                throw new ArgumentException("Stream должен поддерживать чтение и поиск.");
            }

            long originalPosition = stream.Position;
            try
            {
                // Читаем первые 8 байт (достаточно для PNG, самого длинного заголовка из рассматриваемых)
                byte[] header = new byte[8];
                // Read may return fewer than 8 bytes, and unread slots keep the value zero; a
                // 5-byte file can therefore still match PDF but never PNG, whose last four
                // signature bytes are non-zero.
                int bytesRead = stream.Read(header, 0, header.Length);
                // Input shorter than 4 bytes is reported as Unknown even when its first two bytes
                // match JPEG or BMP.
                if (bytesRead < 4) // Минимум для TIFF, PDF и JPEG
                {
                    return FileType.Unknown;
                }

                // Проверка заголовков
                if (IsPdf(header))
                {
                    return FileType.Pdf;
                }

                // Signatures are tested in turn, and the first match decides the type.
                if (IsPng(header))
                {
                    return FileType.Png;
                }

                if (IsJpeg(header))
                {
                    return FileType.Jpeg;
                }

                if (IsBmp(header))
                {
                    return FileType.Bmp;
                }

                if (IsTiff(header))
                {
                    return FileType.Tiff;
                }

                return FileType.Unknown;
            }
            finally
            {
                // Возвращаем позицию потока в исходное состояние
                stream.Position = originalPosition;
            }
        }

        /// <summary>
        /// The length guards always pass for the 8-byte buffer built in GetFileType.
        /// </summary>
        static bool IsPdf(byte[] header)
        {
            return header.Length >= 4 &&
                   header[0] == 0x25 && header[1] == 0x50 && header[2] == 0x44 && header[3] == 0x46; // "%PDF"
        }

        static bool IsPng(byte[] header)
        {
            return header.Length >= 8 &&
                   header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47 &&
                   header[4] == 0x0D && header[5] == 0x0A && header[6] == 0x1A && header[7] == 0x0A; // "\x89PNG\r\n\x1A\n"
        }

        static bool IsJpeg(byte[] header)
        {
            return header.Length >= 2 &&
                   header[0] == 0xFF && header[1] == 0xD8; // Начало JPEG
        }

        static bool IsBmp(byte[] header)
        {
            return header.Length >= 2 &&
                   header[0] == 0x42 && header[1] == 0x4D; // "BM"
        }

        static bool IsTiff(byte[] header)
        {
            return header.Length >= 4 &&
                   (
                       // Little-endian TIFF ("II*\0")
                       (header[0] == 0x49 && header[1] == 0x49 && header[2] == 0x2A && header[3] == 0x00) ||
                       // Big-endian TIFF ("MM\0*")
                       (header[0] == 0x4D && header[1] == 0x4D && header[2] == 0x00 && header[3] == 0x2A)
                   );
        }

        /// <summary>
        /// Запись перечисления типов файлов
        /// </summary>
        public enum FileType
        {
            Pdf,
            Png,
            Jpeg,
            Bmp,
            Tiff,
            Unknown
        }
    }
}
