/*
 * Implementers supply only the stream overload; the path and byte-array overloads forward to it.
 */
using System.Collections.Generic;
using System.IO;
using OpenCvSharp;

namespace Cyriren.AI.OCR
{
    internal interface IImagesLoader
    {
        IReadOnlyList<Mat> GetImages(Stream fileStream);

        IReadOnlyList<Mat> GetImages(string filePath)
        {
            // The file stream is disposed once GetImages returns, so loading must finish before
            // then.
            using (Stream stream = File.OpenRead(filePath))
                return GetImages(stream);
        }

        IReadOnlyList<Mat> GetImages(byte[] fileData)
        {
            var ms = new MemoryStream(fileData);
            ms.Seek(0, SeekOrigin.Begin);
            return GetImages(ms);
        }
    }
}
