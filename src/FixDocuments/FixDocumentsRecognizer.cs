/*
 * Turns bytes, a stream or a file path into recognized documents. The loader yields images, and
 * each image is prepared for OCR and split by the localizer into document crops. In each crop,
 * boxes are detected and matched to a pattern, which may ask for a 180° flip. Each pattern field's
 * boxes are then read by the MRZ recognizer or, after long boxes are split at blank gaps, by the
 * segment recognizer. The resulting properties pass through MrzServices.DecodeUniversalMrz and
 * BuildDocument, which gives "rus_passport" a typed result. Loaded images are disposed after
 * parsing, and Dispose releases four of the injected components.
 */
using System.Globalization;
using OpenCvSharp;
using Cyriren.AI.OCR.Detector;
using Cyriren.AI.OCR.FixDocuments.Categorizer;
using Cyriren.AI.OCR.FixDocuments.Localizer;
using Cyriren.AI.OCR.FixDocuments.Mrz;
using Cyriren.AI.OCR.Recognizer;
using Cyriren.AI.OCR.Services;

namespace Cyriren.AI.OCR.FixDocuments;

/// <summary>
/// Распознаваемые документы
/// </summary>
internal class FixDocumentsRecognizer : IFixDocumentsRecognizer
{
    private readonly ISegmentsDetector _segmentsDetector;
    private readonly IMrzRecognizer _mrzRecognizer;
    private readonly ISegmentsRecognizer _segmentsRecognizer;
    private readonly IImagesLoader _imagesLoader;
    private readonly IImageLocalizer _imageLocalizer;
    private readonly IFixDocumentCategorizer _fixDocumentCategorizer;
    private readonly FixDocumentsRecognizerConfig _config;
        
        
    /// <summary>
    /// Set by the first Dispose call so that repeated calls do not dispose the components twice.
    /// </summary>
    private bool _disposed;

    public FixDocumentsRecognizer(
        ISegmentsDetector segmentsDetector, 
        IMrzRecognizer mrzRecognizer, 
        ISegmentsRecognizer segmentsRecognizer, 
        IImagesLoader imagesLoader, 
        IImageLocalizer imageLocalizer, 
        IFixDocumentCategorizer fixDocumentCategorizer, 
        FixDocumentsRecognizerConfig? config)
    {
        _segmentsDetector = segmentsDetector;
        _mrzRecognizer = mrzRecognizer;
        _segmentsRecognizer = segmentsRecognizer;

        _imagesLoader = imagesLoader;

        _imageLocalizer = imageLocalizer;
        _fixDocumentCategorizer = fixDocumentCategorizer;
        // A null config gets the defaults, where Debug is true, so console and debug-folder output
        // stays on unless a config turns it off.
        _config = config ?? new FixDocumentsRecognizerConfig();
    }


    /// <summary>
    /// The loaded images are disposed only after every document has been built from them.
    /// </summary>
    public IReadOnlyList<FixDocument> Recognize(byte[] documentData)
    {
        var docImages = _imagesLoader.GetImages(documentData);
        var recognized = InternalParseDocuments(docImages);
            
        foreach (var m in docImages)
        {
            m.Dispose();
        }

        return recognized;
    }
        
    /// <summary>
    /// Same flow as the byte overload, with the stream passed to the loader.
    /// </summary>
    public IReadOnlyList<FixDocument> Recognize(Stream documentStream)
    {
        var docImages = _imagesLoader.GetImages(documentStream);
        var recognized = InternalParseDocuments(docImages);

        foreach (var m in docImages)
        {
            m.Dispose();
        }

        return recognized;
    }

    /// <summary>
    /// Same flow as the byte overload, with the images loaded from the given path.
    /// </summary>
    public IReadOnlyList<FixDocument> Recognize(string filePath)
    {
        var imgs = _imagesLoader.GetImages(filePath);
        var result = InternalParseDocuments(imgs);

        foreach (var img in imgs)
        {
            img.Dispose();
        }
            
        return result;
    }


    private IReadOnlyList<FixDocument> InternalParseDocuments(IReadOnlyList<Mat> images)
    {
        // With no images, the shared empty array is returned instead of a new list.
        if (images.Count == 0)
        {
            return Array.Empty<FixDocument>();
        }

        List<FixDocument> docs = [];
        
        foreach (var img in images)
        {
            var parsedDocuments = InternalParseDocument(img);
            // Images that yield no documents add nothing, so the result can be empty even when
            // images were loaded.
            if (parsedDocuments is not null && parsedDocuments.Count > 0)
            {
                docs.AddRange(parsedDocuments);
            }
        }
            
        return docs;
    }
        
    private List<FixDocument> InternalParseDocument(Mat image)
    {
        var fixDocs = new List<FixDocument>();
            
        // The prepared image lives to the end of the method, and each localized crop is disposed
        // at the end of its own loop pass.
        using var preparedImage = image.PrepareToOcr();

        var localizedImages = _imageLocalizer.Localize(preparedImage, _config.Debug);
        for (int i = 0; i < localizedImages.Length; i++)
        {
            using var localizedImage = localizedImages[i];
            var boxes = _segmentsDetector.DetectBoxes(localizedImage, _config.Debug);
            var categorizedDoc = _fixDocumentCategorizer.CategorizeDocument(boxes, localizedImage, _config.Debug);

            // A null result means the crop matched no pattern, so it yields no document.
            if (categorizedDoc is not null)
            {
                if (categorizedDoc.Flip)
                {
                    // The crop is rotated in place, so all later reads, including the lazy 90°
                    // copy, use the flipped image.
                    Cv2.Rotate(localizedImage, localizedImage, RotateFlags.Rotate180);
                }
                    
                // The counterclockwise copy is built only when the first field with Rotate asks
                // for it, and it is then shared by every rotated field of this crop.
                Lazy<Mat> rotatedImg = new(() =>
                {
                    var m = new Mat();
                    Cv2.Rotate(localizedImage, m, RotateFlags.Rotate90Counterclockwise);

                    return m;
                });
                    
                var props = new Dictionary<string, string>();
                foreach (var (fieldName, fieldBoxes) in categorizedDoc.Boxes)
                {
                    // Only the first definition listed under a field name is consulted.
                    var field = categorizedDoc.Pattern.Fields[fieldName][0];
                    // A field with an empty model name is located but not read, and it gets no
                    // property.
                    if (field.Model == "")
                    {
                        continue;
                    }
                    var imageToRecognize = localizedImage;
                    if (field.Rotate)
                    {
                        imageToRecognize = rotatedImg.Value;
                    }
                        
                    // Each box becomes [x, y, w, h, 0, 0, 0], with the last three slots
                    // zero-filled.
                    var boxesToRecognize = new int[fieldBoxes.Count][];
                    for (int j = 0; j < fieldBoxes.Count; j++)
                    {
                        var b = fieldBoxes[j];
                            
                        // After a 90° counterclockwise turn of a crop W wide, box (x, y, w, h)
                        // maps to (y, W − x − w, h, w). For example, with W = 1000, (100, 50, 200,
                        // 30) becomes (50, 700, 30, 200).
                        if (field.Rotate)
                        {
                            // magic here coz rotation
                            boxesToRecognize[j] = new[] { b[1], localizedImage.Width - b[0] - b[2], b[3], b[2], 0, 0, 0 };
                        }
                        else
                        {
                            boxesToRecognize[j] = new[] { b[0], b[1], b[2], b[3], 0, 0, 0 };
                        }
                    }
                        
                    // Упорядочиваем боксы по координате Y
                    Array.Sort(boxesToRecognize, (x, y) => x[1].CompareTo(y[1]));
                           
                    // The boxes were sorted by Y, so an MRZ field reads only its topmost box and
                    // needs at least one.
                    if (field.Name.StartsWith("mrz"))
                    {
                        // A name ending in '1', such as "mrz1", selects Type1, while any other
                        // ending selects Type3.
                        var textType = field.Name.Last() == '1' ? MrzType.Type1 : MrzType.Type3;
                        
                        var text = _mrzRecognizer.Recognize(boxesToRecognize[0], textType, imageToRecognize, _config.Debug);

                        props[fieldName] = text;

                        if (_config.Debug)
                        {
                            Console.WriteLine($"{fieldName}: {text}");
                        }
                    }
                    else
                    {
                        // Each box may become several pieces cut at wide blank gaps. The pieces
                        // keep the Y order of their source boxes and run left to right.
                        boxesToRecognize = boxesToRecognize.SelectMany(x => SplitLongSegment(imageToRecognize, x)).ToArray();

                        if (_config.Debug)
                        {
                            // The boxes are drawn on a clone so that the image sent for
                            // recognition stays unmarked.
                            using var m = imageToRecognize.Clone();
                            
                            for (int j = 0; j < boxesToRecognize.Length; j++)
                            {
                                var b = boxesToRecognize[j];
                                Cv2.Rectangle(m, new Rect(b[0], b[1], b[2], b[3]), Scalar.Red, 2, LineTypes.Link8, 0);
                            }
                            
                            m.SaveToDebugFolder("with_issuer");
                        }

                        var segments = _segmentsRecognizer.RecognizeSegments(boxesToRecognize, imageToRecognize, field.Whitelist);

                        // Segment texts are joined with single spaces in box order.
                        props[fieldName] = string.Join(" ", segments.Select(x => x.Text));

                        if (_config.Debug)
                        {
                            Console.WriteLine($"{fieldName}: {string.Join(" ", segments.Select(x => x.Text))}");
                        }
                    }
                }

                // The check avoids reading Value, which would create the rotated copy just to
                // dispose it.
                if (rotatedImg.IsValueCreated)
                {
                    rotatedImg.Value.Dispose();
                }

                // The decoded dictionary replaces props, so any changes it makes reach the built
                // document.
                props = MrzServices.DecodeUniversalMrz(props, categorizedDoc.Pattern.Name);

                if (_config.Debug)
                {
                    Console.WriteLine("После обработки MRZ");
                    foreach (var (k, v) in props)
                    {
                        Console.WriteLine($"{k}: {v}");
                    }
                }

                var fixDoc = BuildDocument(categorizedDoc.Pattern.Name, props);
                fixDocs.Add(fixDoc);
            }
        }

        return fixDocs;
    }

    
    /// <summary>
    /// A box whose height-to-width ratio is above 0.75 of the model's ratio is returned unchanged.
    /// With the default [32, 256], the ratio is 0.125 and the limit 0.09375: a 20×100 box (0.2)
    /// stays whole, while a 20×400 box (0.05) is checked for gaps.
    /// </summary>
    public List<int[]> SplitLongSegment(Mat image, int[] box)
    {
        var imageInputShape = _config.RecognitionModelInputShape;
        var aspectRatio = imageInputShape[0] / (double)imageInputShape[1];
        
        if ((double)box[3] / box[2] > aspectRatio * 0.75)
        {
            return [box];
        }
        
        using var crop = new Mat(image, new Rect(box[0], box[1], box[2], box[3]));
        using var cut = crop.Clone();

        // в серый
        using var gray = new Mat();
        // The RGB2GRAY conversion expects a three-channel crop.
        Cv2.CvtColor(cut, gray, ColorConversionCodes.RGB2GRAY);

        // Применяем Gaussian Blur
        using var blurred = new Mat();
        Cv2.GaussianBlur(gray, blurred, new Size(5, 5), 0, 0, BorderTypes.Reflect101);

        // Применяем Otsu Thresholding
        using var thresh = new Mat();
        // Otsu picks the threshold, and Binary sets pixels above it to 255, so a light background
        // turns white.
        Cv2.Threshold(blurred, thresh, 0, 255, ThresholdTypes.Binary | ThresholdTypes.Otsu);

        // Ищем колонки, которые полностью состоят из белых пикселей
        List<int> whiteColumns = [];

        for (var col = 0; col < thresh.Cols; col++)
        {
            using var column = thresh.Col(col);
            var sum = Cv2.Sum(column);
            // A column counts as white when its mean exceeds 229.5. For a 20-row crop, that means
            // a sum above 4590.
            if (sum[0] / cut.Rows > 255 * 0.9)
            {
                whiteColumns.Add(col);
            }
        }

        if (whiteColumns.Count == 0)
        {
            return [box];
        }

        // Группируем индексы белых колонок в последовательности
        List<(int, int)> groups = [];
        // Consecutive column indices merge into runs. For example, [0, 1, 2, 10, 11, 30] gives (0,
        // 2) and (10, 11), and the last one-column run (30, 30) is not added because end equals
        // start.
        var start = whiteColumns[0];
        var end = whiteColumns[0];

        for (var i = 1; i < whiteColumns.Count; i++)
        {
            var colIndex = whiteColumns[i];
            if (colIndex - end == 1)
            {
                end = colIndex;
            }
            else
            {
                groups.Add((start, end));
                end = colIndex;
                start = colIndex;
            }
        }

        // Добавляем последнюю группу, если есть
        if (end != start)
        {
            groups.Add((start, end));
        }

        // Оставляем группы шире половины высоты блока
        // Если ни одной группы, возвращаем исходный блок
        List<(int, int)> validGroups = [];
        foreach (var (s, e) in groups)
        {
            // A gap must span more than half the crop height in integer division. For 20 rows, e −
            // s must exceed 10, so the gap needs at least 12 columns.
            if (e - s > cut.Rows / 2)
            {
                validGroups.Add((s, e));
            }
        }

        if (validGroups.Count == 0)
        {
            return [box];
        }

        var result = new List<int[]>();

        // Создаем прямоугольники для каждой группы
        int prevStart = 0;
        // Each piece runs from the end of the previous gap to the start of the next, offset by
        // box[0], and Clone keeps y, h and the trailing slots. For a box with x = 100 and w = 400
        // and gaps (150, 170) and (300, 320), the pieces are x = 100 with w = 150, x = 270 with w
        // = 130, and finally x = 420 with w = 80.
        for (var i = 0; i < validGroups.Count; i++)
        {
            var newBox = (int[])box.Clone();
            newBox[0] = prevStart + box[0];
            newBox[2] = validGroups[i].Item1 - prevStart;
            result.Add(newBox);
            prevStart = validGroups[i].Item2;
        }

        // Обработка последнего отрезка после последней несплошной группы
        var lastBox = (int[])box.Clone();
        lastBox[0] = prevStart + box[0];
        lastBox[2] = box[2] - prevStart;
        result.Add(lastBox);

        return result;
    }

    /// <summary>
    /// Only "rus_passport" gets a specialized type, and every other pattern keeps its raw property
    /// dictionary.
    /// </summary>
    private FixDocument BuildDocument(string documentType, Dictionary<string, string> properties)
    {
        FixDocument fixDoc;
        
        if (documentType == "rus_passport")
        {
            fixDoc = BuildPassportRu(properties);
        }
        else
        {
            fixDoc = new FixDocument()
            {
                FixDocumentType = documentType,
                Properties = properties,
            };
        }

        return fixDoc;
    }
    
    private FixDocument BuildPassportRu(Dictionary<string, string> properties)
    {
        // Spaces are removed so that the length checks count only characters.
        var docNumber = (properties.GetValueOrDefault("doc_number") ?? string.Empty).Replace(" ", "");
        var docNumberSp = (properties.GetValueOrDefault("doc_number_sp") ?? string.Empty).Replace(" ", "");

        // старая модель mrz давала ошибку в 1
        if (docNumber.Length != docNumberSp.Length && 
            docNumber.Length != 10 && docNumberSp.Length == 10)
        {
            // The spread-page number replaces the main one only when the lengths differ, the main
            // one is not 10 long and the spread one is. For example, "450112345" gives way to
            // "4501123456".
            docNumber = docNumberSp;
        }

        string? series = null;
        string? number = null;
        
        // A 10-character value splits into a 4-character series and a 6-character number, so
        // "4501123456" gives "4501" and "123456". Any other length leaves the series null and uses
        // the whole string as the number.
        if (docNumber.Length == 10)
        {
            series = docNumber.Substring(0,4);
            number = docNumber.Substring(4,6);
        }
        else
        {
            number = docNumber;
        }
        
        // даты на странице записаны как день.месяц.год при любой культуре сервиса
        var ru = CultureInfo.GetCultureInfo("ru-RU");
        // Spaces become dots, so "01 02 1990" parses as 1 February 1990. On failure, TryParse
        // leaves the default DateOnly.
        DateOnly.TryParse(properties.GetValueOrDefault("dob")?.Replace(" ", "."), ru, out var dob);
        DateOnly.TryParse(properties.GetValueOrDefault("issue_date")?.Replace(" ", "."), ru, out var issueDate);
        var sex = (properties.GetValueOrDefault("sex") ?? string.Empty).ToUpper();
        // The value is uppercased and checked for a leading Cyrillic М or Ж, and anything else
        // gives a null gender.
        var gender = sex.StartsWith("М") ? Gender.Male :
            sex.StartsWith("Ж") ? Gender.Female : (Gender?)null;
        
        var fixDoc = new PassportRu()
        {
            FixDocumentType = "rus_passport",
            Properties = properties,
            FirstName = properties.GetValueOrDefault("first_name"),
            MiddleName = properties.GetValueOrDefault("patronymic"),
            LastName = properties.GetValueOrDefault("last_name"),
            Series = series,
            Number = number,
            IssueDate = issueDate,
            BirthDate = dob,
            Issuer = properties.GetValueOrDefault("issuer"),
            IssuerCode = properties.GetValueOrDefault("issuer_code"),
            Gender = gender
        };

        return fixDoc;
    }

    /// <summary>
    /// The loader and the categorizer are not disposed here.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        
        _disposed = true;
        
        _segmentsDetector.Dispose();
        _mrzRecognizer.Dispose();
        _segmentsRecognizer.Dispose();
        _imageLocalizer.Dispose();
    }
}
