/*
 * Runs OCR over page images: each image is prepared, deskewed and split into tables and remaining
 * text, and every region then passes through detection, character recognition and spell
 * correction. RecognizePage groups the free text into paragraphs and lines and keeps the tables
 * apart. RecognizeSegments returns the same results as one flat list of segments and table cells.
 * RecognizeImageSegments is the shared recognizer, and the table service receives it as a callback
 * for cell contents; Dispose releases the detector, recognizer and spell corrector once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;
using Cyriren.AI.OCR.Detector;
using Cyriren.AI.OCR.Recognizer;
using Cyriren.AI.OCR.Services;
using Cyriren.AI.OCR.Services.Spell;

namespace Cyriren.AI.OCR;

/// <summary>
/// Класс сервиса OCR. Позволяет распознавать текст на изображениях
/// </summary>
internal class OcrServices : IOcrServices
{
    private readonly ISegmentsDetector _segmentsDetector;
    private readonly ISegmentsRecognizer _segmentsRecognizer;
    private readonly IImageDeskewer _deskewer;
    private readonly ITablesRecognizer _tableRecognizer;
    private readonly ISpellCorrector _spellCorrector;

    /// <summary>
    /// Makes repeated Dispose calls do nothing.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Создать экземпляр сервиса OCR
    /// </summary>
    /// <param name="deskewer">Сервис выравнивания под горизонталь</param>
    /// <param name="tableRecognizer">Сервис распознавания таблиц</param>
    /// <param name="segmentsDetector">Сервис поиска фрагментов текста</param>
    /// <param name="segmentsRecognizer">Сервис распознавания символов</param>
    /// <param name="spellCorrector">Сервис исправления ошибок OCR</param>
    public OcrServices(
        IImageDeskewer deskewer,
        ITablesRecognizer tableRecognizer,
        ISegmentsDetector segmentsDetector,
        ISegmentsRecognizer segmentsRecognizer,
        ISpellCorrector spellCorrector)
    {
        _deskewer = deskewer;
        _tableRecognizer = tableRecognizer;
        _segmentsDetector = segmentsDetector;
        _segmentsRecognizer = segmentsRecognizer;
        _spellCorrector = spellCorrector;
    }
    
    /// <inheritdoc />
    public Document RecognizeDocument(IEnumerable<Mat> pages)
    {
        // Pages are recognized one after another, and the output keeps the input order.
        var docPages = new List<Page>();
        
        foreach (var image in pages)
        {
            var docPage = RecognizePage(image);
            docPages.Add(docPage);
        }

        return new Document{Pages = docPages};
    }

    /// <inheritdoc />
    public Page RecognizePage(Mat image)
    {
        // PrepareToOcr can return the caller's own image; the reference check below disposes only
        // a new copy, so the caller's Mat stays usable.
        var preparedImage = image.PrepareToOcr();
        var deskewResult = _deskewer.Deskew(preparedImage);
        if (!ReferenceEquals(preparedImage, image)) preparedImage.Dispose();
        // The using disposes the deskewed image when the method ends, after both recognition
        // passes have used it.
        using var deskewedImage = deskewResult.Image;
        // Tables are found first, and their text is read through the RecognizeImageSegments
        // callback; the free text is then read from ImageWithoutTables.
        var tablesRecognizeResult = _tableRecognizer.RecognizeTables(deskewResult.Image, RecognizeImageSegments);
        var resultWithoutTables = RecognizeImageSegments(tablesRecognizeResult.ImageWithoutTables);
        
        return new Page
        {
            TextBlocks = GroupByCluster(resultWithoutTables),
            Tables = tablesRecognizeResult.Tables
        };
    }

    /// <inheritdoc />
    public IReadOnlyList<ITextBlock> RecognizeSegments(Mat image)
    {
        var preparedImage = image.PrepareToOcr();
        var deskewResult = _deskewer.Deskew(preparedImage);
        if (!ReferenceEquals(preparedImage, image)) preparedImage.Dispose();
        using var deskewedImage = deskewResult.Image;
        var tablesRecognizeResult = _tableRecognizer.RecognizeTables(deskewResult.Image, RecognizeImageSegments);
        var resultWithoutTables = RecognizeImageSegments(tablesRecognizeResult.ImageWithoutTables);

        // Free-text segments come first, followed by every cell of every table in table order; no
        // paragraph grouping is done here.
        return resultWithoutTables.Cast<ITextBlock>()
            .Concat(tablesRecognizeResult.Tables.SelectMany(x => x.Cells.Cast<ITextBlock>()))
            .ToList();
    }

    private IReadOnlyList<Segment> RecognizeImageSegments(Mat image)
    {
        var segmentsBoxes = _segmentsDetector.DetectBoxes(image, false);
        var segments = _segmentsRecognizer.RecognizeSegments(segmentsBoxes, image);

        foreach (var s in segments)
        {
            var oldText = s.Text;

            // Segment.Text is settable, so each correction is written back into the list that is
            // returned.
            s.Text = _spellCorrector.FixFragment(s.Text);

            // Only changed fragments are printed, as "old -> new".
            if(oldText != s.Text)
                Console.WriteLine($"{oldText} -> {s.Text}");
        }

        return segments;
    }

    /// <summary>
    /// Группирует фрагменты текста в блоки по параграфам с учетом геометрии.
    /// </summary>
    /// <param name="allSegments">Список фрагментов, где все блоки упорядочены по иерархии.</param>
    /// <returns>Список параграфов, где каждый параграф содержит линии, а линии - фрагменты.</returns>
    private IReadOnlyList<Paragraph> GroupByCluster(IReadOnlyList<Segment> allSegments)
    {
        // Expects segments sorted by block and then by line. A change of BlockNumber closes the
        // current line and paragraph; a change of LineNumber within a block closes only the line.
        // Example: the (block, line) pairs (1,1), (1,1), (1,2), (2,1) give paragraph one with
        // lines [s0 s1] and [s2], and paragraph two with line [s3]. A block number that shows up
        // again later starts a separate paragraph.
        var paragraphs = new List<Paragraph>();
        var currentLines = new List<Line>();
        var currentLineSegments = new List<Segment>();

        // -1 means nothing is open yet, so the first segment starts a block without flushing an
        // empty paragraph.
        int currentBlockNumber = -1;
        int currentLineNumber = -1;

        for (int i = 0; i < allSegments.Count; i++)
        {
            int blockNumber = allSegments[i].BlockNumber;
            int lineNumber = allSegments[i].LineNumber;
            var segment = allSegments[i];

            if (blockNumber != currentBlockNumber)
            {
                // Если новый блок, завершаем предыдущую линию и параграф
                if (currentBlockNumber != -1)
                {
                    // ToArray copies the buffers because the same lists are cleared and reused for
                    // the next block.
                    currentLines.Add(new Line() { Segments = currentLineSegments.ToArray() });
                    paragraphs.Add(new Paragraph() { Lines = currentLines.ToArray() });
                }
                currentLines.Clear();
                currentLineSegments.Clear();
                currentBlockNumber = blockNumber;
                currentLineNumber = lineNumber;
            }
            else if (lineNumber != currentLineNumber)
            {
                // Если новая линия, завершаем предыдущую линию
                currentLines.Add(new Line() { Segments = currentLineSegments.ToArray() });
                currentLineSegments.Clear();
                currentLineNumber = lineNumber;
            }

            currentLineSegments.Add(segment);
        }

        // Завершаем последнюю линию и параграф
        if (currentBlockNumber != -1)
        {
            // The last line and paragraph are still open after the loop; empty input leaves
            // currentBlockNumber at -1 and returns an empty list.
            currentLines.Add(new Line() { Segments = currentLineSegments.ToArray() });
            paragraphs.Add(new Paragraph() { Lines = currentLines.ToArray() });
        }

        return paragraphs;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if(_disposed) 
            return;
        
        _disposed = true;
        
        _segmentsDetector.Dispose();
        _segmentsRecognizer.Dispose();
   
        _spellCorrector.Dispose();
    }
}
