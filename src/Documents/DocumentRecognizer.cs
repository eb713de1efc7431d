using OpenCvSharp;
using Cyriren.AI.OCR.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Cyriren.AI.OCR.Documents;

/// <summary>
/// Owns the OCR services: Dispose passes on to them. The loaded page images are disposed after each
/// recognition.
/// </summary>
internal class DocumentRecognizer : IDocumentRecognizer, IDisposable
    {
        private bool _disposed;
        private readonly IOcrServices _ocr;
        private readonly IImagesLoader _imagesLoader;
        private readonly DocumentRecognizerConfig _config;

        public DocumentRecognizer(IOcrServices ocrServices, IImagesLoader imagesLoader, DocumentRecognizerConfig config)
        {
            _ocr = ocrServices;
            _imagesLoader = imagesLoader;
            // A null config falls back to the defaults (Debug off).
            _config = config ?? new DocumentRecognizerConfig();
        }

        public Document RecognizeDocument(byte[] documentData)
        {
            var images = _imagesLoader.GetImages(documentData);
            var result = InternalRecognizeDocument(images);

            // Надо подчистить изображения, которые были созданы в процессе распознавания
            foreach (var item in images)
            {
                item.Dispose();
            }

            return result;
        }
		//аналогично для стрима
        public Document RecognizeDocument(Stream documentStream)
        {
            var images = _imagesLoader.GetImages(documentStream);
            var result = InternalRecognizeDocument(images);
            // Дропаем изображения, которые были созданы в процессе распознавания, еще раз аналогично для всех картинок
            foreach (var item in images)
            {
                item.Dispose();
            }

            return result;
        }

        public Document RecognizeDocument(string documentFilePath)
        {
            var images = _imagesLoader.GetImages(documentFilePath);
            var result = InternalRecognizeDocument(images);

            // Дропаем изображения, которые были созданы в процессе распознавания, еще раз аналогично для всех картинок
            foreach (var item in images)
            {
                item.Dispose();
            }

            return result;
        }
	//на него завязаны перегрузки - сами работы с документами выше
        private Document InternalRecognizeDocument(IReadOnlyList<Mat> images)
        {
            var allTextBlocks = new List<ITextBlock>();
	    //получает выделенные зоны текста, записывая в список
            var recognizedSegments = _ocr.RecognizeSegments(images.First());
            allTextBlocks.AddRange(recognizedSegments);

            // The returned document covers every page.
            return _ocr.RecognizeDocument(images);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _ocr.Dispose();
        }
    }
public record DocumentRecognizerConfig
    {
        public bool Debug { get; init; }
    }
