/*
 * Puts OCR word boxes into reading order and labels each word with its paragraph, line and word
 * position. Each box is an int array read as x, y, width, height, and slots 4 to 6 receive those
 * labels. Boxes are first grouped into lines by vertical overlap and sorted left to right. Lines
 * are then split wherever the horizontal gap reaches half the median box width. The pieces are
 * grouped into paragraphs by closeness, and paragraphs that mostly sit inside others are merged.
 * The class keeps no state, so each call works only on the array it is given.
 */
using System.Runtime.InteropServices;

namespace Cyriren.AI.OCR.Services;
using System;
using System.Collections.Generic;
using System.Linq;

internal class BoxesSorter
{
    /// <summary>
    /// Order holds original box indices in reading order, and MetaData runs parallel to it with
    /// (paragraph, line, word) for each entry; the same triple is also written into the caller's
    /// boxes.
    /// </summary>
    public (List<int> Order, List<(int Paragraph, int Line, int WordInLine)> MetaData) OrderBoxes(int[][] boxes)
    {
        // The helpers index element 0 of their lists and take Min or Max over them, so they all
        // rely on this guard making sure there is at least one box.
        if (boxes.Length == 0)
        {
            return (new(), new());
        }

        // Group words into lines
        var lines = GroupBoxesIntoLines(boxes);

        // Sort words in each line
        lines = lines.Select(line => line
            .OrderBy(i => boxes[i][0])
            .ToList()).ToList();

        // Get the median width of a box to set the words spacing threshold
        var width_thr = CalculateMedian(boxes.Select(b => b[2]).ToList());
        // Get the median height of a box to set the lines proximity threshold
        var y_dist_thr = CalculateMedian(boxes.Select(b => b[3]).ToList());

        // Split lines into sub-lines. If distance between two words is less than width_thr / 2 - words are in the same line
        lines = SplitLines(lines, boxes, width_thr / 2);

        // Group lines as paragraphs
        var paragraphs = GroupLinesIntoParagraphs(lines, boxes, y_dist_thr);
        // Sort lines in each paragraphs
        paragraphs = paragraphs.Select(plines => plines
            .Select((_, idx) => plines[ReadingOrderSort(plines.Select(lb => lb.Item1).ToList())[idx]])
            .ToList()).ToList();

        // Get paragraphs boxes
        List<int[]> parag_boxes = paragraphs.Select(p => BoxesUnion(p.Select(lb => lb.Item1).ToList())).ToList();

        // Order paragraphs top to bottom, enumerate
        var parag_order = Enumerable.Range(0, parag_boxes.Count).OrderBy(i => parag_boxes[i][1]).ToList();
        // Paragraphs are first ordered by top edge; ReadingOrderSort then works on that sequence
        // and reorders side-by-side paragraphs that share vertical extent.
        paragraphs = parag_order.Select(i => paragraphs[i]).ToList();
        parag_boxes = parag_order.Select(i => parag_boxes[i]).ToList();
        var sort_ids = ReadingOrderSort(parag_boxes);
        paragraphs = sort_ids.Select(idx => paragraphs[idx]).ToList();

        // Sort words
        var sortedIds = new List<int>();
        var metaData = new List<(int, int, int)>();
        // Numbering restarts per paragraph and per line, so a word's index is its position within
        // its own line.
        for (int par_idx = 0; par_idx < paragraphs.Count; par_idx++) {
            for (int line_idx = 0; line_idx < paragraphs[par_idx].Count; line_idx++) {
                var lineWords = paragraphs[par_idx][line_idx].Item2;
                for (int word_idx = 0; word_idx < lineWords.Count; word_idx++) {
                    sortedIds.Add(lineWords[word_idx]);
                    metaData.Add((par_idx, line_idx, word_idx));
                    // This writes into the caller's arrays, so every box needs at least seven
                    // elements.
                    boxes[lineWords[word_idx]][4] = par_idx;
                    boxes[lineWords[word_idx]][5] = line_idx;
                    boxes[lineWords[word_idx]][6] = word_idx;
                }
            }
        }
        return (sortedIds, metaData);
    }

    /// <summary>
    /// Returns the shared vertical span divided by the combined span; for y 10..30 and y 20..40
    /// that is 10 / 30 ≈ 0.33.
    /// </summary>
    private float CalcYOverlap(int[] box1, int[] box2)
    {
        // Calculates YAxis overlap ratio:
        // y_overlap = Intersection[min(box1.y2, box2.y2) - max(box1.y1, box2.y1)] / Union[max(box1.y2, box2.y2) - min(box1.y1, box2.y1)]
        float box1Y1 = box1[1];
        float box1Y2 = box1[1] + box1[3];
        float box2Y1 = box2[1];
        float box2Y2 = box2[1] + box2[3];

        float intersection = Math.Max(0, Math.Min(box1Y2, box2Y2) - Math.Max(box1Y1, box2Y1));
        float union = Math.Max(box1Y2, box2Y2) - Math.Min(box1Y1, box2Y1);

        return intersection / union;
    }

    /// <summary>
    /// Lines belong together when they overlap horizontally by more than 40% of the narrower width
    /// and the vertical gap is below the threshold, which is the median word height.
    /// </summary>
    private bool LinesAreClose(int[] box1, int[] box2, float yDistThr)
    {
        // Calculates if one line should be added to another one's paragraph
        float b1x1 = box1[0];
        float b1y1 = box1[1];
        float b1w = box1[2];
        float b1h = box1[3];
        float b2x1 = box2[0];
        float b2y1 = box2[1];
        float b2w = box2[2];
        float b2h = box2[3];

        float b1x2 = b1x1 + b1w;
        float b1y2 = b1y1 + b1h;
        float b2x2 = b2x1 + b2w;
        float b2y2 = b2y1 + b2h;

        // This is zero when the boxes overlap vertically; otherwise it is the gap between the
        // upper box's bottom and the lower box's top.
        float yDist = Math.Max(0, Math.Max(b1y1, b2y1) - Math.Min(b1y2, b2y2));
        // For x 0..100 and x 50..80, the overlap is 30 over the narrower width 30, giving 1.0.
        float xOverlap = Math.Max(0, Math.Min(b1x2, b2x2) - Math.Max(b1x1, b2x1)) / Math.Min(b1w, b2w);

        return xOverlap > 0.4 && yDist < yDistThr;
    }

    /// <summary>
    /// Each box is compared only with the box most recently added to the current line, so a line
    /// can drift downward as it grows.
    /// </summary>
    private List<List<int>> GroupBoxesIntoLines(int[][] boxes)
    {
        // List of indexes sorted from top to bottom
        var indexesY = Enumerable.Range(0, boxes.Length)
            .OrderBy(i => boxes[i][1])
            .ToList();

        var lines = new List<List<int>> { new List<int> { indexesY[0] } };
        for (int i = 1; i < boxes.Length; i++)
        {
            // A ratio above 0.4 keeps the box in the current line; the 10..30 and 20..40 example
            // (≈0.33) would start a new line.
            if (CalcYOverlap(boxes[lines.Last().Last()], boxes[indexesY[i]]) > 0.4)
                lines.Last().Add(indexesY[i]);
            else
                lines.Add( new List<int> { indexesY[i] });
        }
        return lines;
    }

    /// <summary>
    /// Each line is kept as a pair: its union box and its word indices.
    /// </summary>
    private List<List<(int[], List<int>)>> GroupLinesIntoParagraphs(List<List<int>> lines, int[][] boxes, float eps)
    {
        // Get union for each line
        var lineBoxes = lines.Select(line => BoxesUnion(line.Select(i => boxes[i]).ToList())).ToList();

        // Sort lines by "y"
        var indexes = Enumerable.Range(0, lineBoxes.Count).OrderBy(i => lineBoxes[i][1]).ToList();
        lineBoxes = indexes.Select(i => lineBoxes[i]).ToList();
        lines = indexes.Select(i => lines[i]).ToList();

        // Group lines
        var paragraphs = new List<List<(int[], List<int>)>> { new() { (lineBoxes[0], lines[0]) } };
        foreach (var lb in lineBoxes.Skip(1))
        {
            bool added = false;
            foreach (var p in paragraphs)
            {
                if (p.Any(b => LinesAreClose(lb, b.Item1, eps)))
                {
                    // IndexOf on int arrays uses reference equality, so it finds this exact union
                    // box and returns its line.
                    p.Add((lb, lines[lineBoxes.IndexOf(lb)]));
                    added = true;
                    break;
                }
            }
            if (!added)
                paragraphs.Add(new List<(int[], List<int>)> { (lb, lines[lineBoxes.IndexOf(lb)]) });
        }

        // Break paragraphs with intersections
        List<int[]> paragraphBoxes = paragraphs.Select(p => BoxesUnion(p.Select(lb => lb.Item1).ToList())).ToList();
        // Paragraphs are sorted by ascending area, so each one is only tested against paragraphs
        // of equal or larger area.
        List<int> sortedIndexes = Enumerable.Range(0, paragraphs.Count)
            .OrderBy(i => paragraphBoxes[i][2] * paragraphBoxes[i][3]).ToList();
        var removeIndexes = new List<int>();
        for (var i = 0; i < sortedIndexes.Count; i++)
        {
            var indexi = sortedIndexes[i];
            for (int j = i + 1; j < sortedIndexes.Count; j++)
            {
                var indexj = sortedIndexes[j];
                var intersection = CalcIntersectionArea(paragraphBoxes[indexi], paragraphBoxes[indexj])
                    / (paragraphBoxes[indexi][2] * paragraphBoxes[indexi][3]);
                // If more than 80% of the smaller paragraph's area lies inside the larger one, its
                // lines are moved there and it is marked for removal.
                if (intersection > 0.8)
                {
                    if (!removeIndexes.Contains(indexi))
                        removeIndexes.Add(indexi);
                    paragraphs[indexj].AddRange(paragraphs[indexi]);
                    // The target's box is recomputed so that later checks see the enlarged
                    // paragraph.
                    paragraphBoxes[indexj] = BoxesUnion(paragraphs[indexj].Select(lb => lb.Item1).ToList());
                    break;
                }
            }
        }
        // Removing from the highest index down keeps the indices still waiting to be removed
        // valid.
        foreach (var ridx in removeIndexes.OrderByDescending(x => x))
        {
            paragraphs.RemoveAt(ridx);
            paragraphBoxes.RemoveAt(ridx);
        }

        // Sort
        paragraphs = paragraphs.Select(p => p.OrderBy(x => x.Item1[1]).ToList()).ToList();

        return paragraphs;
    }

    /// <summary>
    /// Returns a permutation of indices. Consecutive boxes whose vertical overlap with any member
    /// of the current group exceeds 0.2 share a group. Within a group, boxes are ordered by x + y.
    /// </summary>
    private List<int> ReadingOrderSort(List<int[]> boxes)
    {
        var groups = new List<List<int>> { new List<int> { 0 } };
        for (int i = 1; i < boxes.Count; i++)
        {
            if (groups.Last().Any(j => CalcYOverlap(boxes[i], boxes[j]) > 0.2))
                groups.Last().Add(i);
            else
                groups.Add(new List<int> { i });
        }
        var result = new List<int>();
        foreach (var group in groups)
        {
            if (group.Count == 1)
                result.Add(group[0]);
            else
                result.AddRange(group.OrderBy(x => boxes[x][0] + boxes[x][1]));
        }
        return result;
    }

    /// <summary>
    /// The input lines must already be sorted by x, because the gap is measured from the previous
    /// box's right edge to the next box's left edge.
    /// </summary>
    private List<List<int>> SplitLines(List<List<int>> lines, int[][] boxes, float eps)
    {
        var spacedLines = new List<List<int>>();
        foreach (var line in lines)
        {
            var spaceTmpLine = new List<int> { line[0] };
            for (int i = 1; i < line.Count; i++)
            {
                var box1 = boxes[line[i - 1]];
                var box2 = boxes[line[i]];
                var distance = box2[0] - box1[0] - box1[2];

                // With a median width of 40 the threshold is 20, so a gap of 25 starts a new
                // sub-line and a gap of 15 does not.
                if (distance >= eps)
                {
                    spacedLines.Add(spaceTmpLine);
                    spaceTmpLine = new List<int> { line[i] };
                }
                else
                {
                    spaceTmpLine.Add(line[i]);
                }
            }
            // The last piece of each line is flushed here, so every input line yields at least one
            // sub-line.
            spacedLines.Add(spaceTmpLine);
        }
        return spacedLines;
    }

    /// <summary>
    /// The list is sorted in place; callers pass fresh copies. For [3,1,4,2] the result is (3 + 2)
    /// / 2 = 2.5.
    /// </summary>
    private float CalculateMedian(List<int> arr)
    {
        arr.Sort();
        int n = arr.Count;
        int mid = n / 2;
        if (n % 2 == 1)
            return arr[mid];
        else
            return (arr[mid] + arr[mid - 1]) / 2.0f;
    }

    /// <summary>
    /// Builds the smallest box covering all inputs; (0,0,10,10) and (20,5,10,10) give (0,0,30,15).
    /// </summary>
    private int[] BoxesUnion(List<int[]> boxes)
    {
        int x1 = boxes.Min(b => b[0]);
        int y1 = boxes.Min(b => b[1]);
        int x2 = boxes.Max(b => b[0] + b[2]);
        int y2 = boxes.Max(b => b[1] + b[3]);

        return new int[] { x1, y1, x2 - x1, y2 - y1 };
    }

    private float CalcIntersectionArea(int[] box1, int[] box2)
    {
        float x1 = Math.Max(box1[0], box2[0]);
        float y1 = Math.Max(box1[1], box2[1]);
        float x2 = Math.Min(box1[0] + box1[2], box2[0] + box2[2]);
        float y2 = Math.Min(box1[1] + box1[3], box2[1] + box2[3]);

        // Boxes that only touch or do not meet give zero area.
        if (x2 <= x1 || y2 <= y1)
            return 0;

        return (x2 - x1) * (y2 - y1);
    }
}
