/*
 * Covers rules that need no model: table text output with a merged cell, reading-order sorting of
 * word boxes by BoxesSorter, and the rejection of unsupported image bytes by ImagesLoader.
 */
using Cyriren.AI.OCR.Services;

namespace Cyriren.AI.OCR.Tests;

public class OcrRulesTests
{
    [Fact]
    public void TableWithMergedHeaderIsDrawnAndWrittenRowByRow()
    {
        var table = new Table
        {
            Cells =
            [
                new Cell { FirstRow = 0, LastRow = 0, FirstColumn = 0, LastColumn = 1, Text = "Итого" },
                new Cell { FirstRow = 1, LastRow = 1, FirstColumn = 0, LastColumn = 0, Text = "аб" },
                new Cell { FirstRow = 1, LastRow = 1, FirstColumn = 1, LastColumn = 1, Text = "вгд" },
            ]
        };

        // The expected CSV begins with an empty line and puts each row on its own line, with cells
        // separated by " | ".
        Assert.Equal("\nИтого\nаб | вгд".ReplaceLineEndings(), table.ToCSVText().ReplaceLineEndings());
        // Column widths come from the unmerged row: "аб" is 2 wide and "вгд" is 3, so the header
        // spanning both is 2 + 1 + 3 = 6 wide, which is "Итого" plus one space; the top border
        // shows no joint between the spanned columns.
        Assert.Equal(string.Join(Environment.NewLine,
            "┌──────┐",
            "│Итого │",
            "├──┼───┤",
            "│аб│вгд│",
            "└──┴───┘"), table.ToAsciiText());
    }

    [Fact]
    public void BoxesSorterOrdersWordsIntoParagraphsAndLines()
    {
        // Slots 4 to 6 start at zero and OrderBoxes fills them in; the expected values show slot 4
        // as the paragraph, slot 5 as the line within the paragraph and slot 6 as the word within
        // the line.
        int[] Box(int x, int y) => [x, y, 60, 20, 0, 0, 0, 0];
        // второй абзац ниже, слова перемешаны
        var boxes = new[] { Box(80, 200), Box(80, 35), Box(10, 10), Box(10, 200), Box(80, 10), Box(10, 35) };

        var (order, _) = new BoxesSorter().OrderBoxes(boxes);

        // The order goes row by row: (10,10) then (80,10), next the line at y 35, and last the
        // paragraph at y 200.
        Assert.Equal([2, 4, 5, 1, 3, 0], order);
        Assert.Equal([1, 0, 0, 1, 0, 0], boxes.Select(b => b[4]));
        Assert.Equal([0, 1, 0, 0, 0, 1], boxes.Select(b => b[5]));
        Assert.Equal([1, 1, 0, 0, 1, 0], boxes.Select(b => b[6]));
    }

    [Fact]
    public void SmallParagraphInsideTwoOthersJoinsOnlyOne()
    {
        int[] Box(int x, int y, int w) => [x, y, w, 20, 0, 0, 0, 0];
        // два абзаца-«ступеньки», чьи рамки перекрываются; между ними одно слово
        var boxes = new[] { Box(0, 0, 400), Box(0, 30, 100), Box(0, 60, 100), Box(0, 90, 100),
            Box(300, 45, 100), Box(300, 75, 100), Box(300, 105, 100), Box(0, 135, 400), Box(170, 70, 60) };

        var (order, _) = new BoxesSorter().OrderBoxes(boxes);

        // Only checks that every index comes back exactly once, so the middle box is neither
        // dropped nor placed in both paragraphs.
        Assert.Equal(Enumerable.Range(0, boxes.Length), order.Order());
    }

    [Theory]
    [InlineData(new byte[] { 0x49, 0x49, 0x2A, 0x00, 0, 0, 0, 0 })]
    [InlineData(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 })]
    public void ImagesLoaderRefusesTiffAndUnknownFiles(byte[] data)
    {
        IImagesLoader loader = new ImagesLoader();
        Assert.Throws<NotSupportedException>(() => loader.GetImages(data));
    }
}
