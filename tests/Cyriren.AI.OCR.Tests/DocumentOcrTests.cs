/*
 * Tests whole-page recognition and table detection on pages that StandIns draws from the same nine
 * lines: plain sentences around a pipe-delimited three-by-three grid. The full-document tests go
 * through Engine.BuildDocumentRecognizer. The grayscale and tilted cases call TablesRecognizer
 * directly, with a callback that returns an empty collection, so any cells they find come from the
 * drawn grid alone.
 */
using Cyriren.AI.OCR.Services;
using OpenCvSharp;

namespace Cyriren.AI.OCR.Tests;

public class DocumentOcrTests
{
    static readonly string[] PageText =
    [
        "Уважаемые коллеги!",
        "Сообщаем, что сумма по договору № 15",
        "составляет 12500 руб. (без НДС).",
        "",
        "|Товар|Кол-во|Цена|",
        "|Бумага|10|250|",
        "|Ручка синяя|25|40|",
        "",
        "Оплата до 01.03.2025, класс А.",
    ];

    [Fact]
    public void PageWordsAndTableComeBackInReadingOrder()
    {
        var path = StandIns.Draw("page.png", PageText);
        using var recognizer = Engine.BuildDocumentRecognizer();

        var page = Assert.Single(recognizer.RecognizeDocument(path).Pages);

        // The prose before and after the grid comes back as two separate blocks, with the lines
        // inside a block joined by \n, and none of the pipe rows appear among the text blocks.
        Assert.Equal(["Уважаемые коллеги!\nСообщаем, что сумма по договору № 15\nсоставляет 12500 руб. (без НДС).", "Оплата до 01.03.2025, класс А."],
            page.TextBlocks.Select(p => p.Text));
        var table = Assert.Single(page.Tables);
        Assert.Equal(["Товар", "Кол-во", "Цена", "Бумага", "10", "250", "Ручка синяя", "25", "40"], table.Cells.Select(c => c.Text));
        // Cells are expected in row-major order, and the next assertion checks that each one
        // covers exactly one row and one column.
        Assert.Equal([(0, 0), (0, 1), (0, 2), (1, 0), (1, 1), (1, 2), (2, 0), (2, 1), (2, 2)],
            table.Cells.Select(c => (c.FirstRow, c.FirstColumn)));
        Assert.All(table.Cells, c => Assert.Equal((c.FirstRow, c.FirstColumn), (c.LastRow, c.LastColumn)));
        // Each column is padded to its widest entry: "Ручка синяя" has 11 characters, so "Бумага"
        // gets 5 trailing spaces, "Кол-во" sets a width of 6 and "Цена" a width of 4.
        Assert.Contains("│Бумага     │10    │250 │", table.ToAsciiText());
    }

    [Fact]
    public void TableIsFoundOnAGrayscaleImage()
    {
        using var gray = Cv2.ImRead(StandIns.Draw("gray.png", PageText), ImreadModes.Grayscale);

        var result = new TablesRecognizer(new()).RecognizeTables(gray, _ => []);

        Assert.Equal(9, Assert.Single(result.Tables).Cells.Count);
    }

    [Fact]
    public void TiltedTableWhoseJointsLineUpNowhereIsSkipped()
    {
        using var page = Cv2.ImRead(StandIns.Draw("tilted.png", PageText));
        // Rotates the drawn page 2.7 degrees about its centre and fills the uncovered corners with
        // white; the expected result is no table at all.
        using var rotation = Cv2.GetRotationMatrix2D(new Point2f(page.Width / 2f, page.Height / 2f), 2.7, 1);
        using var tilted = new Mat();
        Cv2.WarpAffine(page, tilted, rotation, page.Size(), InterpolationFlags.Linear, BorderTypes.Constant, Scalar.White);

        Assert.Empty(new TablesRecognizer(new()).RecognizeTables(tilted, _ => []).Tables);
    }

    [Fact]
    public void BlankPageHasNoTextBlocks()
    {
        using var recognizer = Engine.BuildDocumentRecognizer();

        Assert.Empty(Assert.Single(recognizer.RecognizeDocument(StandIns.Draw("blank.png")).Pages).TextBlocks);
    }

    [Fact]
    public void PdfBytesAndJpegStreamReadAsThePng()
    {
        // The reference text comes from a PNG of the same lines, read by a separate recognizer
        // instance.
        var expected = Engine.BuildDocumentRecognizer().RecognizeDocument(StandIns.Draw("same.png", PageText)).Text;
        using var recognizer = Engine.BuildDocumentRecognizer();

        Assert.Equal(expected, recognizer.RecognizeDocument(File.ReadAllBytes(StandIns.Draw("same.pdf", PageText))).Text);
        using var jpeg = File.OpenRead(StandIns.Draw("same.jpg", PageText));
        Assert.Equal(expected, recognizer.RecognizeDocument(jpeg).Text);
    }
}
