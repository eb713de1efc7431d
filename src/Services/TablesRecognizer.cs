/*
 * Finds ruled tables in a page image with OpenCV, rebuilds each as a grid of possibly merged
 * cells, lets the caller recognize text in a cropped image of the table, and assigns that text to
 * cells. RecognizeTables runs the stages in order. FindTables isolates long horizontal and
 * vertical strokes and collects their crossing points per table outline. FindLines,
 * FixIntersections, FixAngles and ExtrapolateLine turn those points into border-to-border lines,
 * and FindIntersections rebuilds the joint grid from them. PointsToTableCells straightens the grid
 * and merges cells whose shared border is absent, and CutTableOut crops the table. The input Mat
 * is shared state: every accepted table is painted white on it, and that same instance is returned
 * as the image without tables.
 */
using OpenCvSharp;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Cyriren.AI.OCR.Services;

/// <summary>
/// Keeps no state besides its options, so each call works only on the Mat and callback it is given.
/// </summary>
class TablesRecognizer : ITablesRecognizer
{
    /// <summary>
    /// Debug turns on PNG dumps of each stage, and DebugFolderPath is the folder they are written
    /// to.
    /// </summary>
    private readonly TablesRecognizerOptions _options;

    public TablesRecognizer(TablesRecognizerOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// Processes each candidate table independently and skips it when no intersections or no cells
    /// come out. recognizeSegments is called once per accepted table with a cropped Mat whose pixel
    /// coordinates match the cell rectangles; that Mat is disposed as soon as the callback returns,
    /// so the callback must not keep it. The returned ImageWithoutTables is the caller's own image,
    /// with the tables already whitened in place.
    /// </summary>
    public TablesRecognitionResult RecognizeTables(Mat image, Func<Mat, IReadOnlyList<Segment>> recognizeSegments)
    {
        var initialTables = FindTables(image);
        var tables = new List<Table>();
        // Counts every candidate, including skipped ones, so the debug file name table{n} always
        // matches the candidate's position in the FindTables result.
        var n = 0;
        foreach (var (bbox, joints) in initialTables)
        {
            n++;


            if (_options.Debug)
            {
                using var imageCopy = image.Clone();

                for (int i = 0; i < joints.Length; i++)
                {
                    var joint = joints[i];
                    Cv2.Circle(imageCopy, joint.X, joint.Y, 5, Scalar.Red, 5);
                }

                // When DebugFolderPath is null, Path.Combine with an empty string yields only the
                // file name, so the image lands in the working directory.
                Cv2.ImWrite(Path.Combine(_options.DebugFolderPath ?? "", $"table{n}_with_joints.png"), imageCopy);
            }

            // Merges joints closer than 10 px. The call also sorts the joints array in place by X,
            // and the snapping step below reads that same array.
            var filteredJoints = FilterNeighboringJoints(joints);


            // Each line runs from the first to the last joint of a group of aligned joints, so at
            // this point the lines only span the detected part of the table.
            var (verticalLines, horizontalLines) = FindLines(filteredJoints);

            if (_options.Debug)
            {
                using var imageCopy = image.Clone();
                for (int i = 0; i < filteredJoints.Length; i++)
                {
                    var joint = filteredJoints[i];
                    Cv2.Circle(imageCopy, joint.X, joint.Y, 5, Scalar.Red, 5);
                }

                for (int i = 0; i < verticalLines.Count; i++)
                {
                    var line = verticalLines[i];
                    Cv2.Line(imageCopy, line.Item1, line.Item2, Scalar.Green, 3);
                }

                for (int i = 0; i < horizontalLines.Count; i++)
                {
                    var line = horizontalLines[i];
                    Cv2.Line(imageCopy, line.Item1, line.Item2, Scalar.Blue, 3);
                }

                Cv2.ImWrite(Path.Combine(_options.DebugFolderPath ?? "", $"table{n}_with_lines.png"), imageCopy);
            }



            // Lines that cross or touch within the same family swap their second endpoints. For
            // example, the verticals (10,0)-(20,100) and (20,0)-(10,100) become (10,0)-(10,100)
            // and (20,0)-(20,100).
            verticalLines = FixIntersections(verticalLines);
            horizontalLines = FixIntersections(horizontalLines);

            // The true flag makes FixAngles swap X and Y, so vertical lines are measured by the
            // same slope rule as horizontal ones. A line that strays from the median slope may
            // come back as two lines.
            verticalLines = FixAngles(verticalLines, true);
            horizontalLines = FixAngles(horizontalLines);

            // Each line is extended to the image border so that every vertical meets every
            // horizontal. Sorting by the left endpoint orders columns left to right and rows top
            // to bottom.
            verticalLines = verticalLines.Select(line => ExtrapolateLine(line.Item1, line.Item2, image.Size()))
            .OrderBy(line => line.Item1.X) // Сортируем по X
            .ToList();

            horizontalLines = horizontalLines.Select(line => ExtrapolateLine(line.Item1, line.Item2, image.Size()))
                .OrderBy(line => line.Item1.Y) // Сортируем по Y
                .ToList();

            if (_options.Debug)
            {
                using var imageCopy = image.Clone();
                for (int i = 0; i < verticalLines.Count; i++)
                {
                    var line = verticalLines[i];
                    Cv2.Line(imageCopy, line.Item1, line.Item2, Scalar.Green, 3);
                }

                for (int i = 0; i < horizontalLines.Count; i++)
                {
                    var line = horizontalLines[i];
                    Cv2.Line(imageCopy, line.Item1, line.Item2, Scalar.Blue, 3);
                }

                Cv2.ImWrite(Path.Combine(_options.DebugFolderPath ?? "", $"table{n}_with_extrapolated_lines.png"), imageCopy);
            }

            // Produces one point per vertical and horizontal pair, for example 12 points for 4
            // verticals and 3 horizontals, including pairs that meet outside the table.
            var foundTableJoints = FindIntersections(verticalLines, horizontalLines, image.Size());

            // Обработка пересечений

            if (!foundTableJoints.Any())
            {
                // Пересечения не найдены
                continue;
            }

            // Nearly duplicate lines, such as the two halves that FixAngles makes from one line,
            // yield intersections a few pixels apart; this merges them. ToArray passes a copy, so
            // the in-place sort does not touch the list.
            foundTableJoints = FilterNeighboringJoints(foundTableJoints.ToArray()).ToList();
            for (int i = 0; i < foundTableJoints.Count; i++)
            {
                var joint = foundTableJoints[i];
                // Moves each computed intersection onto the nearest originally detected joint when
                // one lies within 10 px, so corners sit on real pixels. An intersection with no
                // joint nearby keeps its computed position.
                var closestPoint = joints
                    .Select(p => new { Point = p, Distance = EuclideanDistance(joint, p) })
                    .OrderBy(d => d.Distance)
                    .FirstOrDefault();
                if (closestPoint != null && closestPoint.Distance < 10)
                {
                    foundTableJoints[i] = closestPoint.Point;
                }
            }

            if (_options.Debug)
            {
                using var imageCopy = image.Clone();
                for (int i = 0; i < foundTableJoints.Count; i++)
                {
                    var joint = foundTableJoints[i];
                    Cv2.Circle(imageCopy, joint.X, joint.Y, 5, Scalar.Red, 5);
                }
                Cv2.ImWrite(Path.Combine(_options.DebugFolderPath ?? "", $"table{n}_with_intersections.png"), imageCopy);
            }

            // Returns two parallel lists: cell quadrilaterals in original image coordinates, and
            // their inclusive row and column spans.
            var (tableCellsPoints, cellsCoordinates) = PointsToTableCells(foundTableJoints, image);

            // Empty when the grid has fewer than two rows or two columns of joints, since then no
            // cell has four corners.
            if (!tableCellsPoints.Any())
            {
                // Ячейки не выделены
                continue;
            }

            // Besides cropping, CutTableOut fills the table's bounding rectangle with white on
            // image. Later candidates and the returned result therefore see it blanked.
            var (tableImage, cellsRects, newVerticalLines, newHorizontalLines) = CutTableOut(image, tableCellsPoints, verticalLines, horizontalLines);

            if (_options.Debug)
            {
                Cv2.ImWrite(Path.Combine(_options.DebugFolderPath ?? "", $"table{n}.png"), tableImage);
            }

            var segments = recognizeSegments(tableImage);
            // Disposed here because the crop belongs to this method and the callback has finished
            // with it.
            tableImage.Dispose();

            var table = BuildTable(cellsRects, cellsCoordinates, newVerticalLines, newHorizontalLines);
            // Cell rectangles and segment boxes are both in crop coordinates, which is what lets
            // the text be matched to cells by position.
            BindTextToCells(table, segments);

            tables.Add(table);
        }

        return new TablesRecognitionResult() { ImageWithoutTables = image, Tables = tables };
    }


    /// <summary>
    /// Returns, for each accepted outline, its bounding box and the joint centroids that fall
    /// inside it, in full-image coordinates. Outlines are tried smallest first, and each global
    /// joint can belong to at most one table.
    /// </summary>
    private List<(Rect bbox, Point[] contour)> FindTables(Mat image)
    {

        // Preprocessing

        Mat grayscale = SafeConvertToGrayscale(image);


        // Thresholding the image
        using Mat img_bin = new Mat();
        // Invert the image
        int blockSize = Math.Min(grayscale.Height, grayscale.Width) / 50;
        // Forces blockSize to be odd: an even value gains 1 and an odd value stays. For example, a
        // 1000 px short side gives 20 and then 21.
        blockSize += (blockSize + 1) % 2;
        // The grayscale is inverted first so that dark ink becomes bright foreground. With offset
        // 0, a pixel turns white when it is brighter than the Gaussian mean of its neighbourhood.
        Cv2.AdaptiveThreshold(~grayscale, img_bin, 255, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.Binary, blockSize, 0);

        using Mat horizontal = img_bin.Clone();
        using Mat vertical = img_bin.Clone();

        // Длина для определения таблицы
        int horizontal_size = horizontal.Width / 20;

        using Mat horizontalStructure = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(horizontal_size, 1));

        // Применение горизонтального шаблона
        IsolateLines(horizontal, horizontalStructure);

        // Длина для определения таблицы
        var vertical_size = vertical.Height / 50;

        // Применение вертикального шаблона
        using Mat verticalStructure = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(1, vertical_size));
        // Each mask keeps only runs at least as long as its kernel: a width/20 by 1 kernel
        // horizontally and a 1 by height/50 kernel vertically. For a 2000×3000 page, that is 100
        // px horizontal and 60 px vertical runs, which removes text strokes.
        IsolateLines(vertical, verticalStructure);

        // Создание маски
        using Mat mask = new Mat();
        // Saturating 8-bit addition makes the mask the union of both line sets, so its outer
        // contours trace whole table frames.
        Cv2.Add(horizontal, vertical, mask);

        // Предполагаемые грани таблиц
        Cv2.FindContours(mask, out OpenCvSharp.Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

        using Mat intersections = new Mat();
        // The AND keeps only pixels where a horizontal and a vertical stroke overlap, leaving one
        // small blob at each line crossing.
        Cv2.BitwiseAnd(horizontal, vertical, intersections);

        // Найти точки соединения всех таблиц
        Cv2.FindContours(intersections, out OpenCvSharp.Point[][] tableContours, out _, RetrievalModes.CComp, ContourApproximationModes.ApproxSimple);

        // Takes the integer mean of the contour's retained vertices, not an area centroid. With
        // ApproxSimple, a 4×4 blob keeps the corners (0,0),(3,0),(3,3),(0,3), whose sums of 6
        // divided by 4 give (1,1).
        var centroids = tableContours.Select(contour =>
        {
            int sumX = 0, sumY = 0;
            for (int i = 0; i < contour.Length; i++)
            {
                sumX += contour[i].X;
                sumY += contour[i].Y;
            }
            sumX /= contour.Length;
            sumY /= contour.Length;
            return new Point(sumX, sumY);
        }).ToList();

        List<(Rect bbox, Point[] contour)> tables = new List<(Rect bbox, Point[] contour)>();
        var areas = contours.Select(x => Cv2.ContourArea(x, oriented: false)).ToArray();
        // Array.Sort with a key array reorders contours by ascending area. Nested or smaller
        // outlines are therefore examined first and claim their joints before an enclosing outline
        // can.
        Array.Sort(areas, contours);

        foreach (var contour in contours)
        {
            // SelectTable's centroids come from the cropped mask; here they are matched against
            // the global centroids computed over the whole mask.
            var result = SelectTable(contour, intersections);
            var bbox = result.Item1;

            if (bbox != null)
            {
                var centers = result.Item2.ToList();
                for (int i = 0; i < centers.Count; i++)
                {
                    bool matched = false;
                    // Проверяем, данная точка пересечения есть в списке точек пересечения всей таблицы.
                    for (int j = 0; j < centroids.Count; j++)
                    {
                        // A local centroid within 5 px of a global one is replaced by it. The
                        // global one is then removed, so no later outline can reuse that joint.
                        if (EuclideanDistance(centers[i], centroids[j]) < 5)
                        {
                            centers[i] = centroids[j];
                            centroids.RemoveAt(j);
                            matched = true;
                            break;
                        }
                    }
                    if (!matched)
                    {
                        // A centroid with no global match is dropped, and i steps back so the
                        // element that shifted into slot i is examined too.
                        centers.RemoveAt(i);
                        i--;
                    }
                }

                // An outline whose joints were all claimed by earlier outlines produces no table.
                if (centers.Count > 0)
                {
                    tables.Add((bbox.Value, centers.ToArray()));
                }

            }
        }

        // Only a Mat created by SafeConvertToGrayscale is disposed; a single-channel input is
        // returned as the same instance and must stay alive.
        if (!ReferenceEquals(grayscale, image)) grayscale.Dispose();
        return tables;
    }

    /// <summary>
    /// Converts 3-channel BGR and 4-channel BGRA to one channel. Any other channel count returns
    /// the same instance, so callers must compare references before disposing the result.
    /// </summary>
    private Mat SafeConvertToGrayscale(Mat image)
    {
        if (image.Channels() == 3)
        {
            Mat grayscaleImage = new Mat();
            Cv2.CvtColor(image, grayscaleImage, ColorConversionCodes.BGR2GRAY);
            return grayscaleImage;
        }
        else if (image.Channels() == 4)
        {
            Mat grayscaleImage = new Mat();
            Cv2.CvtColor(image, grayscaleImage, ColorConversionCodes.BGRA2GRAY);
            return grayscaleImage;
        }
        // Если изображение уже одноканальное, возвращаем как есть
        return image;
    }


    /// <summary>
    /// Erosion followed by dilation with the same kernel, a morphological opening, done in place.
    /// Bright runs shorter than the kernel vanish and longer ones are restored to about their
    /// original extent.
    /// </summary>
    private void IsolateLines(Mat image, Mat structure)
    {
        // Применить эрозию и дилатацию для изоляции линий
        Cv2.Erode(image, image, structure, iterations: 1);

        Cv2.Dilate(image, image, structure, iterations: 1);
    }

    /// <summary>
    /// Returns (null, null) for a rejected outline. Otherwise it returns the outline's bounding box
    /// and the centroid of every crossing blob inside that box, shifted into full-image
    /// coordinates.
    /// </summary>
    private (Rect? bbox, OpenCvSharp.Point[] tablePoints) SelectTable(OpenCvSharp.Point[] contour, Mat intersectionsMask)
    {
        double area = Cv2.ContourArea(contour, oriented: false);

        double hullArea = Cv2.ContourArea(Cv2.ConvexHull(contour));

        // The ratio of area to convex hull area rejects strongly concave shapes. A degenerate
        // contour with zero hull area gives 0/0, which is NaN; the comparison is then false, and
        // the size check below rejects it.
        if (area / hullArea < 0.5)
        {
            // Неправильная фигура
            return (null, null);
        }

        if (area < 50)
        {
            // Слишком маленькая фигура
            return (null, null);
        }

        // A tolerance of 3 px smooths jagged edges before the bounding rectangle is taken.
        var polygon = Cv2.ApproxPolyDP(contour, epsilon: 3, closed: true);

        // Ограничивающий таблицу прямоугольник
        Rect bbox = Cv2.BoundingRect(polygon);

        using Mat searchArea = new Mat(intersectionsMask, bbox);

        // The Mat built from a Rect is a view into the intersections mask, so the contours found
        // here are relative to the box's top-left corner.
        Cv2.FindContours(searchArea, out OpenCvSharp.Point[][] contours, out _, RetrievalModes.CComp, ContourApproximationModes.ApproxSimple);
        // Fewer than 6 crossing blobs inside the box is taken as not being a table.
        if (contours.Length < 6)
        {
            // Ячейки (внутренние сгустки) не найдены
            return (null, null);
        }

        // Рассчёт центроиды каждой ячейки
        OpenCvSharp.Point[] centroids = new OpenCvSharp.Point[contours.Length];
        for (int i = 0; i < contours.Length; i++)
        {
            int sumX = 0, sumY = 0;
            for (int j = 0; j < contours[i].Length; j++)
            {
                sumX += contours[i][j].X;
                sumY += contours[i][j].Y;
            }
            // Учитываем смещение bbox
            sumX = sumX / contours[i].Length + bbox.X;
            sumY = sumY / contours[i].Length + bbox.Y;
            centroids[i] = new OpenCvSharp.Point(sumX, sumY);
        }

        return (bbox, centroids);
    }


    /// <summary>
    /// Mutates the given list in place and returns the same reference. Each pair i&lt;j is tested
    /// against the current state of line i, so a line already changed by an earlier swap is what
    /// later pairs see.
    /// </summary>
    private List<(OpenCvSharp.Point, OpenCvSharp.Point)> FixIntersections(List<(OpenCvSharp.Point, OpenCvSharp.Point)> lines)
    {
        int n = lines.Count;
        for (int i = 0; i < n; i++)
        {
            for (int j = i + 1; j < n; j++)
            {
                var line1 = lines[i];
                var line2 = lines[j];
                if (DoIntersect(line1, line2))
                {
                    // Меняем концы линий местами
                    lines[i] = (line1.Item1, line2.Item2);
                    lines[j] = (line2.Item1, line1.Item2);
                }
            }
        }
        return lines;
    }

    // Возвращает ориентацию упорядоченного триплета (p, q, r)
    // 0 -> линейный
    // 1 -> по часовой стрелке
    // 2 -> против часовой стрелки
    private int Orientation(OpenCvSharp.Point p, OpenCvSharp.Point q, OpenCvSharp.Point r)
    {
        // Cross product of (q-p) and (r-q), computed in long to avoid int overflow. Only its sign
        // matters, and because the value is an integer the 1e-9 test means exactly zero.
        long val = (long)(q.Y - p.Y) * (r.X - q.X) - (long)(q.X - p.X) * (r.Y - q.Y);
        if (Math.Abs(val) < 1e-9)
            return 0; // линейный
        return (val > 0) ? 1 : 2; // 1 — по часовой стрелке, 2 — против
    }

    // Проверяет, лежит ли точка q на отрезке pr
    private bool OnSegment(OpenCvSharp.Point p, OpenCvSharp.Point q, OpenCvSharp.Point r)
    {
        // Only a bounding-box test, so it identifies a point on the segment only when the caller
        // already knows the three points are collinear.
        return q.X >= Math.Min(p.X, r.X) && q.X <= Math.Max(p.X, r.X) &&
               q.Y >= Math.Min(p.Y, r.Y) && q.Y <= Math.Max(p.Y, r.Y);
    }

    // Проверка пересечения двух отрезков l1 = (p1, q1) и l2 = (p2, q2)
    private bool DoIntersect((OpenCvSharp.Point, OpenCvSharp.Point) l1, (OpenCvSharp.Point, OpenCvSharp.Point) l2)
    {
        // Touching counts as intersecting: a shared endpoint or an endpoint lying on the other
        // segment returns true through the collinear checks.
        var (p1, q1) = l1;
        var (p2, q2) = l2;

        int o1 = Orientation(p1, q1, p2);
        int o2 = Orientation(p1, q1, q2);
        int o3 = Orientation(p2, q2, p1);
        int o4 = Orientation(p2, q2, q1);

        // Общий случай пересечения внутренних точек
        if (o1 != o2 && o3 != o4)
            return true;

        // Случаи, когда точки коллинеарны
        if (o1 == 0 && OnSegment(p1, p2, q1)) return true;
        if (o2 == 0 && OnSegment(p1, q2, q1)) return true;
        if (o3 == 0 && OnSegment(p2, p1, q2)) return true;
        if (o4 == 0 && OnSegment(p2, q1, q2)) return true;

        return false;
    }


    /// <summary>
    /// Lines whose slope differs from the median by more than sigmaFactor standard deviations are
    /// replaced by two lines with the median slope, one through each original endpoint. The
    /// returned list can therefore be longer than the input, and an empty input is returned as the
    /// same list.
    /// </summary>
    private List<(OpenCvSharp.Point, OpenCvSharp.Point)> FixAngles(List<(OpenCvSharp.Point, OpenCvSharp.Point)> lines, bool vertical = false, double sigmaFactor = 1)
    {
        // Если требуется находить вертикальные линии, меняем местами x и y
        var linesProcess = vertical
            ? lines.Select(l => (new OpenCvSharp.Point(l.Item1.Y, l.Item1.X),
                                  new OpenCvSharp.Point(l.Item2.Y, l.Item2.X))).ToList()
            : lines.ToList();

        // Вычисляем коэффициент наклона для каждой линии
        var slopes = linesProcess.Select(l =>
        {
            int dx = l.Item2.X - l.Item1.X;
            return (dx != 0) ? (double)(l.Item2.Y - l.Item1.Y) / dx : 0.0;
        }).ToArray();

        // Без линий нечего выравнивать
        if (slopes.Length == 0)
            return lines;

        // Вычисляем медиану и стандартное отклонение
        double medianSlope = slopes.OrderBy(s => s).ElementAt(slopes.Length / 2);
        // The median is the upper median for an even count, because the index is Length/2. Sigma
        // is the population standard deviation, so when all slopes are equal the threshold is 0
        // and no line is split.
        double sigma = Math.Sqrt(slopes.Select(s => Math.Pow(s - slopes.Average(), 2)).Average());
        double threshold = sigmaFactor * sigma;

        var fixedLines = new List<(OpenCvSharp.Point, OpenCvSharp.Point)>();

        foreach (var (p1, p2) in linesProcess)
        {
            int dx = p2.X - p1.X;
            double slope = (dx != 0) ? (double)(p2.Y - p1.Y) / dx : 0.0;

            // Если коэффициент наклона сильно отличается от медианы, разделяем линию и выравниваем часть (конкретную половину) по медиане
            if (Math.Abs(slope - medianSlope) > threshold)
            {
                // Example with median slope 0 and the line (0,0)-(100,10): y_to is 0 and y_from is
                // 10, giving (0,0)-(100,0) and (0,10)-(100,10), two level lines through the
                // original endpoints.
                int y_to = p1.Y + (int)Math.Round(dx * medianSlope);
                int y_from = p2.Y + (int)Math.Round((p1.X - p2.X) * medianSlope);

                fixedLines.Add((p1, new OpenCvSharp.Point(p2.X, y_to)));
                fixedLines.Add((new OpenCvSharp.Point(p1.X, y_from), p2));
            }
            else
            {
                fixedLines.Add((p1, p2));
            }
        }

        // Если требуется находить вертикальные линии, меняем местами x и y обратно
        return vertical
            ? fixedLines.Select(l => (new OpenCvSharp.Point(l.Item1.Y, l.Item1.X),
                                   new OpenCvSharp.Point(l.Item2.Y, l.Item2.X))).ToList()
            : fixedLines;
    }

    /// <summary>
    /// Assigns each text segment to every cell that contains the segment's box centre, then writes
    /// each cell's text. Cells that receive nothing keep their existing Text.
    /// </summary>
    private void BindTextToCells(Table table, IReadOnlyList<Segment> segments)
    {


        var points = segments
                .Select(s => new Point2f((s.Left + s.Right) / 2f, (s.Top + s.Bottom) / 2f))
                .ToArray();

        var cellEntries = new List<Segment>[table.Cells.Count];

        for (int i = 0; i < points.Length; i++)
        {
            var p = points[i];
            for (int j = 0; j < table.Cells.Count; j++)
            {
                var cell = table.Cells[j];
                // The test is half-open, so a centre lying exactly on a shared edge belongs only
                // to the cell to its right or below.
                if (p.X < cell.Right && p.X >= cell.Left && p.Y < cell.Bottom && p.Y >= cell.Top)
                {

                    if (cellEntries[j] == null)
                    {
                        cellEntries[j] = new List<Segment>();
                    }
                    // Overlapping cells can each receive the same segment, since the loop does not
                    // stop at the first match.
                    cellEntries[j].Add(segments[i]);
                }
            }
        }

        for (int i = 0; i < table.Cells.Count; i++)
        {
            var ce = cellEntries[i];
            if (ce != null)
            {
                // Texts are joined with single spaces in the order the callback returned the
                // segments.
                table.Cells[i].Text = string.Join(" ", ce.Select(s => s.Text));
            }
        }


    }

    /// <summary>
    /// cellsRects and cellsCoordinates are parallel lists: entry i gives a cell's rectangle and its
    /// inclusive ((firstRow, lastRow), (firstColumn, lastColumn)) span.
    /// </summary>
    private Table BuildTable(List<Rect> cellsRects, List<((int, int), (int, int))> cellsCoordinates, List<(OpenCvSharp.Point, OpenCvSharp.Point)> verticalLines, List<(OpenCvSharp.Point, OpenCvSharp.Point)> horizontalLines)
    {
        var cells = new List<Cell>();
        var tLeft = int.MaxValue;
        var tRight = 0;
        var tTop = int.MaxValue;
        var tBottom = 0;

        for (int i = 0; i < cellsRects.Count; i++)
        {
            Rect cellRect = cellsRects[i];

            var (rowIdx, colIdx) = cellsCoordinates[i];

            var cell = new Cell()
            {
                Left = cellRect.Left,
                Right = cellRect.Right,
                Top = cellRect.Top,
                Bottom = cellRect.Bottom,
                FirstColumn = colIdx.Item1,
                LastColumn = colIdx.Item2,
                FirstRow = rowIdx.Item1,
                LastRow = rowIdx.Item2
            };
            cells.Add(cell);

            // The table bounds are the union of all cell rectangles. Right and Bottom start at 0,
            // which assumes non-negative coordinates.
            tLeft = Math.Min(tLeft, cellRect.Left);
            tRight = Math.Max(tRight, cellRect.Right);
            tTop = Math.Min(tTop, cellRect.Top);
            tBottom = Math.Max(tBottom, cellRect.Bottom);
        }

        // Cells are ordered row-major by their first row and column; BindTextToCells indexes this
        // ordered list.
        cells = cells.OrderBy(x => x.FirstRow).ThenBy(x => x.FirstColumn).ToList();
        var table = new Table()
        {
            Left = tLeft,
            Right = tRight,
            Top = tTop,
            Bottom = tBottom,
            Cells = cells
        };

        return table;
    }


    /// <summary>
    /// Sorts the input array in place by X, then greedily keeps each point that is not within 10 px
    /// of an earlier kept point; the result stays sorted by X. Only kept points suppress others, so
    /// for X = 0, 8, 16 on one row, 8 is dropped but 16 survives.
    /// </summary>
    private OpenCvSharp.Point[] FilterNeighboringJoints(OpenCvSharp.Point[] tableJoints)
    {
        bool[] toBeChecked = new bool[tableJoints.Length];
        for (int i = 0; i < toBeChecked.Length; i++)
        {
            toBeChecked[i] = true;
        }

        Array.Sort(tableJoints, (a, b) => a.X.CompareTo(b.X));

        for (int i = 0; i < tableJoints.Length; i++)
        {
            if (toBeChecked[i])
            {
                for (int j = i + 1; j < tableJoints.Length; j++)
                {
                    if (toBeChecked[j] && EuclideanDistance(tableJoints[i], tableJoints[j]) < 10)
                    {
                        toBeChecked[j] = false;
                    }
                }
            }
        }

        OpenCvSharp.Point[] newTableJoints = new OpenCvSharp.Point[toBeChecked.Where(x => x).Count()];

        int idx = 0;
        for (int i = 0; i < tableJoints.Length; i++)
        {
            if (toBeChecked[i])
            {
                newTableJoints[idx++] = tableJoints[i];
            }
        }

        return newTableJoints;
    }


    // Метод для вычисления евклидова расстояния между двумя точками
    private double EuclideanDistance(OpenCvSharp.Point a, OpenCvSharp.Point b)
    {
        int dx = a.X - b.X;
        int dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Groups joints into vertical and horizontal lines. Each point joins the first group whose
    /// most recent point lies within 2 degrees of its direction; otherwise it starts a new group.
    /// Groups with a single point yield no line.
    /// </summary>
    private (List<(OpenCvSharp.Point, OpenCvSharp.Point)> verticalLines, List<(OpenCvSharp.Point, OpenCvSharp.Point)> horizontalLines) FindLines(OpenCvSharp.Point[] tableJoints)
    {
        // Группировка вертикальных линий
        var sortedY = tableJoints.OrderBy(p => p.Y).ToArray();

        // Needs at least one joint. RecognizeTables only reaches this with a table that kept at
        // least one joint, and filtering always keeps the first one.
        var verticalGroups = new List<List<OpenCvSharp.Point>> { new List<OpenCvSharp.Point> { sortedY[0] } };

        // Сначала группируем для вертикальных линий
        for (int i = 1; i < sortedY.Length; i++)
        {
            var pt = sortedY[i];
            bool added = false;
            foreach (var group in verticalGroups)
            {
                var (angle, _) = AngleDistance(pt, group.Last());
                // The angle is measured from vertical. A point 3 px sideways and 100 px down gives
                // about 1.7 degrees and joins; 4 px sideways gives about 2.3 degrees and does not.
                if (angle < 2)
                {
                    group.Add(pt);
                    added = true;
                    break;
                }
            }
            if (!added)
            {
                verticalGroups.Add(new List<OpenCvSharp.Point> { pt });
            }
        }

        // Сортировка по X для горизонтальных групп
        var sortedX = tableJoints.OrderBy(p => p.X).ToArray();

        var horizontalGroups = new List<List<OpenCvSharp.Point>> { new List<OpenCvSharp.Point> { sortedX[0] } };

        // Затем группируем для горизонтальных линий
        for (int i = 1; i < sortedX.Length; i++)
        {
            var pt = sortedX[i];
            bool added = false;
            foreach (var group in horizontalGroups)
            {
                // The second value is the angle from horizontal, so horizontal grouping uses the
                // same 2-degree tolerance on the other axis.
                var (_, tangent) = AngleDistance(pt, group.Last());
                if (tangent < 2)
                {
                    group.Add(pt);
                    added = true;
                    break;
                }
            }
            if (!added)
            {
                horizontalGroups.Add(new List<OpenCvSharp.Point> { pt });
            }
        }

        // Создаём точки линий для горизонтальных и вертикальных групп
        var verticalLines = verticalGroups
            .Where(group => group.Count > 1) // Фильтруем линии с более чем 1 точкой
            .Select(group => (group.OrderBy(point => point.Y).First(), group.OrderBy(point => point.Y).Last()))
            .ToList();

        // Each line runs from the group's leftmost point to its rightmost; vertical lines likewise
        // run from topmost to bottommost.
        var horizontalLines = horizontalGroups
            .Where(group => group.Count > 1) // Фильтруем линии с более чем 1 точкой
            .Select(group => (group.OrderBy(point => point.X).First(), group.OrderBy(point => point.X).Last()))
            .ToList();

        return (verticalLines, horizontalLines);
    }

    /// <summary>
    /// Returns in degrees the pair (angle from vertical, angle from horizontal) of the segment
    /// between the points; for non-degenerate segments the two add up to 90.
    /// </summary>
    private (double, double) AngleDistance(OpenCvSharp.Point point1, OpenCvSharp.Point point2)
    {
        double dx = Math.Abs(point1.X - point2.X);
        double dy = Math.Abs(point1.Y - point2.Y);

        double angle, tangent;
        // Coordinates are integers, so dx < 1 means an identical X, a perfectly vertical pair.
        if (dx < 1)
        {
            angle = 0;
            tangent = Math.PI / 2;  // 90 градусов
        }
        else if (dy < 1)
        {
            angle = Math.PI / 2;  // 90 градусов
            tangent = 0;
        }
        else
        {
            tangent = Math.Atan(dy / dx);
            angle = Math.Atan(dx / dy);
        }

        return (ToDegrees(angle), ToDegrees(tangent));
    }

    private double ToDegrees(double radians)
    {
        return radians * (180.0 / Math.PI);
    }


    /// <summary>
    /// Extends the line through p1 and p2 to the image borders and returns its endpoints ordered by
    /// X. Equal points throw ArgumentException.
    /// </summary>
    private (OpenCvSharp.Point, OpenCvSharp.Point) ExtrapolateLine(OpenCvSharp.Point p1, OpenCvSharp.Point p2, Size dsize)
    {
        int dx = p1.X - p2.X;
        int dy = p1.Y - p2.Y;

        if (dx == 0 && dy == 0)
        {
            throw new ArgumentException("Points are equal");
        }

        if (dx == 0)
        {
            // A vertical line spans the full image height at p1's X.
            return (new OpenCvSharp.Point(p1.X, 0), new OpenCvSharp.Point(p1.X, dsize.Height));
        }

        if (dy == 0)
        {
            return (new OpenCvSharp.Point(0, p1.Y), new OpenCvSharp.Point(dsize.Width, p1.Y));
        }

        // Slope and intercept of y = slope*x + intercept. The crossings with y=0 and y=Height are
        // clamped to [0, Width], and their Y values to [0, Height].
        double slope = (double)dy / dx;
        double intercept = p1.Y - p1.X * slope;

        // Example: p1 (10,20), p2 (20,30) in a 100×100 image give slope 1 and intercept 10. The X
        // at y=0 is -10, clamped to 0, and at y=100 it is 90, so the result is (0,10)-(90,100).
        int xLeft = (int)Math.Round(Math.Min(dsize.Width, Math.Max(0, -intercept / slope)));
        int xRight = (int)Math.Round(Math.Max(0, Math.Min(dsize.Width, (dsize.Height - intercept) / slope)));
        int yTop = (int)Math.Round(Math.Min(dsize.Height, Math.Max(0, slope * xLeft + intercept)));
        int yBottom = (int)Math.Round(Math.Max(0, Math.Min(dsize.Height, slope * xRight + intercept)));

        OpenCvSharp.Point start = new OpenCvSharp.Point(xLeft, yTop);
        OpenCvSharp.Point end = new OpenCvSharp.Point(xRight, yBottom);

        // With a negative slope the top crossing lies to the right, so this ordering swaps the
        // endpoints to keep the smaller X first.
        return (start.X < end.X ? start : end, start.X >= end.X ? start : end);
    }

    /// <summary>
    /// Intersects every vertical with every horizontal line. A zero slope marks either exact
    /// orientation: for verticals it means dX is 0, and for horizontals it means dy is 0.
    /// </summary>
    private List<OpenCvSharp.Point> FindIntersections(List<(OpenCvSharp.Point, OpenCvSharp.Point)> verticalLines, List<(OpenCvSharp.Point, OpenCvSharp.Point)> horizontalLines, Size dsize)
    {
        var intersections = new List<OpenCvSharp.Point>();
        foreach (var vertical in verticalLines)
        {
            var p1 = vertical.Item1;
            var p2 = vertical.Item2;

            int dY = p2.Y - p1.Y;
            int dX = p2.X - p1.X;

            // Slope 0 is also used when dX is 0, so a perfectly vertical line, which has no finite
            // slope, is handled by the vSlope == 0 branches.
            double vSlope = dY != 0 && dX != 0 ? (double)dY / dX : 0;
            double vIntercept = p1.X == 0 ? p1.Y : p1.Y - vSlope * p1.X;

            foreach (var horizontal in horizontalLines)
            {
                var p_1 = horizontal.Item1;
                var p_2 = horizontal.Item2;

                int dy = p_2.Y - p_1.Y;
                int dx = p_2.X - p_1.X;

                double hSlope = dy != 0 && dx != 0 ? (double)dy / dx : 0;
                double hIntercept = p_1.X == 0 ? p_1.Y : p_1.Y - hSlope * p_1.X; // линия проходит через (0, p_1.Y)

                // Both lines are exactly axis-aligned, so the crossing is simply the vertical's X
                // and the horizontal's Y.
                if (hSlope == 0 && vSlope == 0)
                {
                    int x = p1.X;
                    int y = p_1.Y;
                    intersections.Add(new OpenCvSharp.Point(x, y));
                }
                else if (hSlope == 0)
                {
                    // Вертикальная линия пересекается с горизонтальным
                    double x = (hIntercept - vIntercept) / vSlope;
                    // The horizontal line here is level, so its Y is the intercept, and x solves
                    // vSlope*x + vIntercept = hIntercept.
                    double y = hIntercept;
                    // Casting to int truncates toward zero rather than rounding.
                    intersections.Add(new OpenCvSharp.Point((int)x, (int)y));
                }
                else if (vSlope == 0)
                {
                    // Горизонтальная линия пересекается с вертикальным
                    int x = p1.X;
                    // The vertical line is exact, so Y is read off the horizontal line at the
                    // vertical's X.
                    double y = hSlope * x + hIntercept;
                    intersections.Add(new OpenCvSharp.Point(x, (int)y));
                }
                else
                {
                    // Найти точки пересечения
                    double x = (hIntercept - vIntercept) / (vSlope - hSlope);
                    // General case: x comes from equating the two line equations, and y from the
                    // vertical line's equation.
                    double y = vSlope * x + vIntercept;
                    intersections.Add(new OpenCvSharp.Point((int)x, (int)y));
                }
            }
        }
        return intersections;
    }

    // Логика для обхода соседних ячеек
    private IEnumerable<(int row, int col)> GetNeighbors(int row, int col, CellCandidate[,] grid, int maxRows, int maxCols)
    {
        // Yields each grid neighbour that a flood fill may enter. A step is allowed when either of
        // the two cells facing each other lacks the shared border, so a line seen on only one side
        // still lets the cells merge. Borders must contain all four keys.
        bool CheckBorders(int r1, int c1, string side) => grid[r1, c1].Borders[side];

        // Вверх: наличие линий "bottom" и "top"
        if (row > 0 && (!CheckBorders(row - 1, col, "bottom") || !CheckBorders(row, col, "top")))
            yield return (row - 1, col);
        // Вниз
        if (row < maxRows - 1 && (!CheckBorders(row, col, "bottom") || !CheckBorders(row + 1, col, "top")))
            yield return (row + 1, col);
        // Влево
        if (col > 0 && (!CheckBorders(row, col - 1, "right") || !CheckBorders(row, col, "left")))
            yield return (row, col - 1);
        // Вправо
        if (col < maxCols - 1 && (!CheckBorders(row, col, "right") || !CheckBorders(row, col + 1, "left")))
            yield return (row, col + 1);
    }



    private bool CheckForLine(OpenCvSharp.Point p1, OpenCvSharp.Point p2, Mat tableImg)
    {
        // Изображение и угол p1
        int x = Math.Max(Math.Min(p1.X, p2.X) - 2, 0);
        // The sampled box starts 2 px before the smaller corner coordinate and is at least 5 px in
        // each dimension, so even an axis-aligned edge gets a strip of thickness.
        int y = Math.Max(Math.Min(p1.Y, p2.Y) - 2, 0);

        int width = Math.Max(5, Math.Abs(p1.X - p2.X));
        int height = Math.Max(5, Math.Abs(p1.Y - p2.Y));

        // A box that would run past the image counts as no line. The 3 px frame that
        // PointsToTableCells leaves around the warped table keeps edge borders inside the image.
        if (x + width > tableImg.Width || y + height > tableImg.Height)
        {
            return false;
        }

        using var submat = new Mat(tableImg, new Rect(x, y, width, height));

        // Определение минимального пробела между p1
        if (submat.Rows < 1 || submat.Cols < 1)
        {
            return false;
        }

        int minSpacing = 0;

        // For a mostly vertical edge each row contributes its darkest pixel; for a horizontal edge
        // each column does. A line is reported when the average of these minima is below 51.
        if (width < height)
        {
            for (int row = 0; row < height; row++)
            {
                var rowMin = byte.MaxValue;
                for (int col = 0; col < width; col++)
                {
                    rowMin = Math.Min(submat.Get<byte>(row, col), rowMin);
                }
                minSpacing += rowMin;
            }

            double averageSpacing = minSpacing / (double)height;
            // In the binary image pixels are 0 or 255, so 51 means fewer than 20% of rows lack a
            // dark pixel. Over 100 rows, 19 gaps average 48.45 and count as a line, while 20 gaps
            // give 51 and do not.
            return averageSpacing < 51;
        }
        else
        {
            for (int col = 0; col < width; col++)
            {
                var colMin = byte.MaxValue;
                for (int row = 0; row < height; row++)
                {
                    colMin = Math.Min(submat.Get<byte>(row, col), colMin);
                }
                minSpacing += colMin;
            }

            double averageSpacing = minSpacing / (double)width;
            return averageSpacing < 51;
        }
    }

    /// <summary>
    /// Crops the axis-aligned bounding rectangle of all cell corners and maps the cell quads and
    /// lines into crop coordinates. It then paints that rectangle white on the input image. The
    /// returned crop is owned by the caller.
    /// </summary>
    private (Mat, List<Rect>, List<(OpenCvSharp.Point, OpenCvSharp.Point)>, List<(OpenCvSharp.Point, OpenCvSharp.Point)>) CutTableOut(
        Mat image,
        List<OpenCvSharp.Point[]> tableCells,
        List<(OpenCvSharp.Point, OpenCvSharp.Point)> verticalLines,
        List<(OpenCvSharp.Point, OpenCvSharp.Point)> horizontalLines)
    {
        // Вычисляем минимальные и максимальные значения для границ
        var minX = tableCells.SelectMany(points => points).Min(point => point.X);
        // The bounding rectangle is taken over every corner of every cell, so skewed quads are
        // fully enclosed.
        var maxX = tableCells.SelectMany(points => points).Max(point => point.X);
        var minY = tableCells.SelectMany(points => points).Min(point => point.Y);
        var maxY = tableCells.SelectMany(points => points).Max(point => point.Y);

        var topLeft = new OpenCvSharp.Point(minX, minY);
        var topRight = new OpenCvSharp.Point(maxX, minY);
        var bottomRight = new OpenCvSharp.Point(maxX, maxY);
        var bottomLeft = new OpenCvSharp.Point(minX, maxY);

        var pts1 = new Point2f[] { (Point2f)topLeft, (Point2f)topRight, (Point2f)bottomRight, (Point2f)bottomLeft };

        // pts1 is axis-aligned, so both distances equal the rectangle's width and height, and the
        // transform below is only a shift plus a scale of (size-1)/size.
        int cropWidth = (int)Math.Max(EuclideanDistance(topLeft, topRight), EuclideanDistance(bottomLeft, bottomRight));
        int cropHeight = (int)Math.Max(EuclideanDistance(topLeft, bottomLeft), EuclideanDistance(topRight, bottomRight));

        var pts2 = new Point2f[] {
            new Point2f(0, 0),
            new Point2f(cropWidth - 1, 0),
            new Point2f(cropWidth - 1, cropHeight - 1),
            new Point2f(0, cropHeight - 1)
        };

        // Вырезаем таблицу, поворачивая изображение
        using var M = Cv2.GetPerspectiveTransform(pts1, pts2);

        var transformedImage = new Mat();
        // The returned Mat is new and must be disposed by the caller; RecognizeTables does so
        // after text recognition.
        Cv2.WarpPerspective(image, transformedImage, M, new Size(cropWidth, cropHeight));

        var cellsRect = new List<Rect>();
        var newHorizontal = new List<(OpenCvSharp.Point, OpenCvSharp.Point)>();
        var newVertical = new List<(OpenCvSharp.Point, OpenCvSharp.Point)>();

        foreach (var cellBound in tableCells)
        {
            var inverseTableCell = Cv2.PerspectiveTransform(
                cellBound.Select(x => new Point2f(x.X, x.Y)).ToArray(),
                M
            ).Select(x => new Point((int)x.X, (int)x.Y)).ToArray();

            // Each cell becomes the axis-aligned bounding Rect of its transformed quad, in the
            // same coordinates as the crop.
            var rect = new Rect(
                inverseTableCell.Min(p => p.X),
                inverseTableCell.Min(p => p.Y),
                inverseTableCell.Max(p => p.X) - inverseTableCell.Min(p => p.X),
                inverseTableCell.Max(p => p.Y) - inverseTableCell.Min(p => p.Y)
            );
            cellsRect.Add(rect);
        }

        foreach (var line in verticalLines)
        {
            var line_ = Cv2.PerspectiveTransform(
                new Point2f[] { new Point2f(line.Item1.X, line.Item1.Y), new Point2f(line.Item2.X, line.Item2.Y) },
                M
            ).Select(x => new OpenCvSharp.Point((int)x.X, (int)x.Y)).ToArray();

            // Endpoint order is kept; it comes from the earlier sort by X.
            newVertical.Add((line_[0], line_[1]));
        }

        foreach (var line in horizontalLines)
        {
            var line_ = Cv2.PerspectiveTransform(
                new Point2f[] { new Point2f(line.Item1.X, line.Item1.Y), new Point2f(line.Item2.X, line.Item2.Y) },
                M
            ).Select(x => new OpenCvSharp.Point((int)x.X, (int)x.Y)).ToArray();

            newHorizontal.Add((line_[0], line_[1]));
        }

        // This mutates the caller's image; it is the only place tables are removed from the image
        // that RecognizeTables returns.
        Cv2.FillPoly(image, new[] { pts1.Select(p => new OpenCvSharp.Point((int)p.X, (int)p.Y)).ToArray() }, Scalar.White);

        return (transformedImage, cellsRect, newVertical, newHorizontal);
    }

    /// <summary>
    /// Straightens the joint grid with a perspective warp and detects which cell borders are drawn.
    /// It flood-fills across missing borders to form merged cells and maps each merged quad back to
    /// original coordinates. Needs a non-empty point list, since the Aggregate calls have no seed.
    /// </summary>
    private (List<OpenCvSharp.Point[]>, List<((int, int), (int, int))>) PointsToTableCells(List<OpenCvSharp.Point> points, Mat image)
    {
        // Corners are picked by extreme coordinate sums: top-left minimises x+y, top-right
        // maximises x-y, bottom-left maximises y-x, and bottom-right maximises x+y.
        var topLeft = points.Aggregate((min, p) => p.X + p.Y < min.X + min.Y ? p : min);

        var topRight = points.Aggregate((max, p) => p.X - p.Y > max.X - max.Y ? p : max);

        var bottomLeft = points.Aggregate((max, p) => p.Y - p.X > max.Y - max.X ? p : max);
        var bottomRight = points.Aggregate((max, p) => p.X + p.Y > max.X + max.Y ? p : max);

        // The corners are mapped 3 px inside the warped image, leaving room for the edge samples
        // taken by CheckForLine.
        int frameSize = 3;

        var croppedTablePoints = new Point2f[]
        {
            new(topLeft.X, topLeft.Y),
            new(topRight.X, topRight.Y),
            new(bottomRight.X, bottomRight.Y),
            new(bottomLeft.X, bottomLeft.Y)
        };

        // Размеры выпрямленной таблицы
        int width = Math.Max(topRight.X - topLeft.X, bottomRight.X - bottomLeft.X);
        // The warped size uses the longer of each pair of opposite edges, measured only along one
        // axis.
        int height = Math.Max(bottomLeft.Y - topLeft.Y, bottomRight.Y - topRight.Y);

        var additionalPoints = new Point2f[]
        {
             new Point2f(frameSize, frameSize),
             new Point2f(width - 1 - frameSize, frameSize),
             new Point2f(width - 1 - frameSize, height - 1 - frameSize),
             new Point2f(frameSize, height - 1 - frameSize)
        };

        // Вычисляем матрицу трансформации для перспективы
        using var M = Cv2.GetPerspectiveTransform(croppedTablePoints, additionalPoints);

        // Применяем трансформацию к точкам
        var transformedPoints = Cv2.PerspectiveTransform(points.Select(x => new Point2f(x.X, x.Y)).ToArray(), M).Select(x => new OpenCvSharp.Point((int)x.X, (int)x.Y)).ToArray();

        using var transformedImage = new Mat();
        Cv2.WarpPerspective(image, transformedImage, M, new Size(width, height));

        using var transformedGrayscale = SafeConvertToGrayscale(transformedImage);

        // Block size is derived from the original image, not the warped one, and made odd the same
        // way as in FindTables; 1000 px gives 100 and then 101.
        int blockSize = Math.Min(image.Height, image.Width) / 10;
        blockSize += (blockSize + 1) % 2;

        using var bwImage = new Mat();
        // Not inverted here, so ruled lines come out as 0 and background as 255, which is what
        // CheckForLine's darkness test expects.
        Cv2.AdaptiveThreshold(transformedGrayscale, bwImage, 255, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.Binary, blockSize, 0);

        // Returns a jagged array indexed [column][row], in which every column has the same number
        // of rows and missing joints are already filled in.
        OpenCvSharp.Point[][] groupedCells = GroupPointsByColumns(transformedPoints).ToArray();

        var cols = groupedCells.Length;
        var rows = groupedCells[0].Length;

        var grid = new OpenCvSharp.Point[rows, cols];

        for (int i = 0; i < cols; i++)
        {
            for (int j = 0; j < rows; j++)
            {
                // Transposes into a [row, column] grid so cell (r, c) has corners at (r, c)
                // through (r+1, c+1).
                grid[j, i] = groupedCells[i][j];
            }
        }

        // Количество фактических ячеек:
        var actualRows = rows - 1;
        // N rows of joints bound N-1 rows of cells. With one row or column of joints the loops
        // below make no cells, and both returned lists are empty.
        var actualCols = cols - 1;

        var cellCandidates = new CellCandidate[actualRows, actualCols];

        for (int r = 0; r < actualRows; r++)
        {
            for (int c = 0; c < actualCols; c++)
            {
                var corners = new[]
                {
                    grid[r, c],
                    grid[r, c + 1],
                    grid[r + 1, c + 1],
                    grid[r + 1, c]
                };

                // Borders are checked clockwise from the top; the bottom edge is sampled from its
                // left corner to its right.
                bool hasTop = CheckForLine(corners[0], corners[1], bwImage);
                bool hasRight = CheckForLine(corners[1], corners[2], bwImage);
                bool hasBottom = CheckForLine(corners[3], corners[2], bwImage);
                bool hasLeft = CheckForLine(corners[0], corners[3], bwImage);

                cellCandidates[r, c] = new CellCandidate
                {
                    Corners = (corners[0], corners[1], corners[2], corners[3]),
                    Borders = new Dictionary<string, bool>
                    {
                        { "top", hasTop },
                        { "right", hasRight },
                        { "bottom", hasBottom},
                        { "left", hasLeft}
                    }
                };
            }
        }

        // Depth-first flood fill over cells connected through missing borders. Each connected
        // block becomes one possibly merged cell, and blocks appear in row-major order of their
        // first cell.
        var visited = new bool[actualRows, actualCols];
        var blocks = new List<List<(int row, int col)>>();


        for (var r = 0; r < actualRows; r++)
        {
            for (var c = 0; c < actualCols; c++)
            {
                if (visited[r, c])
                    continue;

                var block = new List<(int, int)>();
                var stack = new Stack<(int, int)>();
                stack.Push((r, c));

                while (stack.Count > 0)
                {
                    var (cr, cc) = stack.Pop();
                    // A cell can be pushed more than once before it is popped; this check skips
                    // the repeats.
                    if (visited[cr, cc]) continue;
                    visited[cr, cc] = true;
                    block.Add((cr, cc));

                    // Проверяем соседей.
                    foreach (var s in GetNeighbors(cr, cc, cellCandidates, actualRows, actualCols))
                    {
                        if (!visited[s.row, s.col])
                            stack.Push(s);
                    }
                }

                blocks.Add(block);
            }
        }

        var mergedCells = new List<OpenCvSharp.Point[]>();
        var mergedCellBounds = new List<((int, int), (int, int))>();

        foreach (var block in blocks)
        {
            // A block that is not rectangular, such as an L shape, is represented by its bounding
            // span of rows and columns.
            var minRow = block.Min(c => c.row);
            var maxRow = block.Max(c => c.row);
            var minCol = block.Min(c => c.col);
            var maxCol = block.Max(c => c.col);

            mergedCellBounds.Add(((minRow, maxRow), (minCol, maxCol))); // последние строка и колонка включительно, как в Cell

            // Grid corners one past the last row and column close the block's outer edge.
            var topLeft_ = grid[minRow, minCol];
            var topRight_ = grid[minRow, maxCol + 1];
            var bottomRight_ = grid[maxRow + 1, maxCol + 1];
            var bottomLeft_ = grid[maxRow + 1, minCol];
            mergedCells.Add(new[] { topLeft_, topRight_, bottomRight_, bottomLeft_ });
        }

        // Преобразуем обратно в исходные координаты, чтобы соответствовать другим данным:
        using var inverseM = (Mat)M.Inv(DecompTypes.LU);

        var originalCells = new List<OpenCvSharp.Point[]>();
        foreach (var quad in mergedCells)
        {
            // The quads are mapped back with the inverse of M so they line up with the original
            // image; CutTableOut later maps them into crop coordinates.
            var originalQuad = Cv2.PerspectiveTransform(
                new Point2f[] {
                    new Point2f(quad[0].X, quad[0].Y),
                    new Point2f(quad[1].X, quad[1].Y),
                    new Point2f(quad[2].X, quad[2].Y),
                    new Point2f(quad[3].X, quad[3].Y)
                },
                inverseM
            ).Select(x => new OpenCvSharp.Point((int)x.X, (int)x.Y)).ToArray();

            originalCells.Add(originalQuad);
        }

        return (originalCells, mergedCellBounds);
    }

    /// <summary>
    /// Arranges points into a [column][row] grid. Rows come from clustering Y values; columns come
    /// from cutting the sorted distinct X values at their largest gaps. Each column-row slot keeps
    /// the point nearest its centres, and empty slots are interpolated. An empty input returns an
    /// empty array.
    /// </summary>
    private OpenCvSharp.Point[][] GroupPointsByColumns(OpenCvSharp.Point[] points, double epsY = 10)
    {
        if (points.Length == 0)
        {
            return Array.Empty<OpenCvSharp.Point[]>();
        }

        var rawYs = points.Select(p => (double)p.Y).ToArray();

        // Labels are row indices in top-to-bottom order, and yCenters are the matching row
        // medians.
        var (yLabels, yCenters) = ClusterValues1D(rawYs, epsY);

        int R = yCenters.Length;
        int N = points.Length;

        // Желаемое число столбцов: точек на одну строку
        int targetColumns = Math.Max(1, N / R);

        // The column count aimed for is the integer number of points per row, at least 1. For
        // example, 12 points in 3 rows target 4 columns.
        var xs = points.Select(p => (double)p.X).ToArray();


        var distinctXs = xs.Distinct().OrderBy(x => x).ToArray();
        var finalColumnGroups = new List<List<double>>();

        // When there are no more distinct X values than target columns, each distinct X becomes
        // its own column.
        if (targetColumns >= distinctXs.Length)
        {
            finalColumnGroups = distinctXs.Select(x => new List<double> { x }).ToList();
        }
        else
        {
            var diffs = new double[distinctXs.Length - 1];
            for (int i = 0; i < distinctXs.Length - 1; i++)
            {
                diffs[i] = distinctXs[i + 1] - distinctXs[i];
            }

            // Разбиваем точки одного столбца на несколько
            var bestCuts = Enumerable.Range(0, diffs.Length)
                          .OrderByDescending(i => diffs[i])
                          .Take(targetColumns - 1)
                          .OrderBy(i => i)
                          .ToList();

            // Cuts are made after the targetColumns-1 widest gaps, ties going to the lower index.
            // Example: distinct X {10,12,50,52,90} with 3 columns give gaps {2,38,2,38}, cuts
            // after indices 1 and 3, and groups {10,12}, {50,52}, {90}.
            int startIndex = 0;
            foreach (var cut in bestCuts)
            {
                var group = new List<double>();
                for (int j = startIndex; j <= cut; j++)
                {
                    group.Add(distinctXs[j]);
                }
                finalColumnGroups.Add(group);
                startIndex = cut + 1;
            }

            var lastGroup = new List<double>();
            for (int j = startIndex; j < distinctXs.Length; j++)
            {
                lastGroup.Add(distinctXs[j]);
            }
            finalColumnGroups.Add(lastGroup);
        }

        // Column centres are the plain means of their distinct X values, for example 11, 51 and
        // 90.
        var finalColCenters = finalColumnGroups.Select(cl => cl.Sum() / cl.Count).ToArray();

        int C = finalColCenters.Length;

        var assignCol = new int[points.Length];

        // Each point goes to the nearest column centre; a tie keeps the lower column index because
        // the comparison is strict.
        for (int i = 0; i < points.Length; i++)
        {
            double minDist = double.MaxValue;
            int bestIdx = 0;
            for (int c = 0; c < finalColCenters.Length; c++)
            {
                double dist = Math.Abs(xs[i] - finalColCenters[c]);
                if (dist < minDist)
                {
                    minDist = dist;
                    bestIdx = c;
                }
            }
            assignCol[i] = bestIdx;
        }

        var grid = new OpenCvSharp.Point[C][];
        for (int c = 0; c < C; c++)
        {
            grid[c] = new OpenCvSharp.Point[R];
            // Инициализируем как не принадлежащую ни одной строке.
            for (int r = 0; r < R; r++)
            {
                // int.MinValue marks an empty slot; FillMissingCells and the mean calculations
                // below test for it.
                grid[c][r] = new OpenCvSharp.Point(int.MinValue, int.MinValue);
            }
        }

        // Заполняем ячейки точками текущего типа строки.
        for (int i = 0; i < points.Length; i++)
        {
            var pt = points[i];
            int cIdx = assignCol[i];
            int rIdx = yLabels[i];

            if (grid[cIdx][rIdx].X == int.MinValue)
            {
                grid[cIdx][rIdx] = new OpenCvSharp.Point(pt.X, pt.Y);
            }
            else
            {
                int oldX = grid[cIdx][rIdx].X, oldY = grid[cIdx][rIdx].Y;
                // When two points fall into the same slot, the one with the smaller squared
                // distance to the column and row centres is kept.
                double distNew = Math.Pow(pt.X - finalColCenters[cIdx], 2) + Math.Pow(pt.Y - yCenters[rIdx], 2);
                double distOld = Math.Pow(oldX - finalColCenters[cIdx], 2) + Math.Pow(oldY - yCenters[rIdx], 2);

                if (distNew < distOld)
                {
                    grid[cIdx][rIdx] = new OpenCvSharp.Point(pt.X, pt.Y);
                }
            }
        }

        var colMeans = new double[C];
        for (int c_ = 0; c_ < C; c_++)
        {
            double sumX = 0;
            int count = 0;
            for (int r_ = 0; r_ < R; r_++)
            {
                if (grid[c_][r_].X != int.MinValue)
                {
                    sumX += grid[c_][r_].X;
                    count++;
                }
            }
            // Column and row means come from occupied slots only, falling back to the cluster
            // centre when a column or row is entirely empty.
            colMeans[c_] = (count > 0) ? (sumX / count) : finalColCenters[c_];
        }

        var rowMeans = new double[R];
        for (int r_ = 0; r_ < R; r_++)
        {
            double sumY = 0;
            int count = 0;
            for (int c_ = 0; c_ < C; c_++)
            {
                if (grid[c_][r_].Y != int.MinValue)
                {
                    sumY += grid[c_][r_].Y;
                    count++;
                }
            }
            rowMeans[r_] = (count > 0) ? (sumY / count) : yCenters[r_];
        }
        var fullGrid = FillMissingCells(grid, colMeans, rowMeans);
        return fullGrid;
    }

    /// <summary>
    /// Single-linkage clustering in one dimension: after sorting, a gap larger than eps starts a
    /// new cluster. Returns a label for each input in its original order and each cluster's median.
    /// Example with eps 10: {5,100,8,103,300} gives labels {0,1,0,1,2} and centres {6.5,101.5,300}.
    /// </summary>
    private (int[], double[]) ClusterValues1D(double[] values, double eps)
    {
        if (values.Length == 0)
        {
            return (new int[0], new double[0]);
        }

        var sortedIndices = Enumerable.Range(0, values.Length).OrderBy(i => values[i]).ToArray();
        var sortedVals = sortedIndices.Select(i => values[i]).ToArray();

        int[] tempLabels = new int[values.Length];
        int clusterId = 0;
        tempLabels[0] = 0;
        for (int i = 1; i < sortedVals.Length; i++)
        {
            // Chaining is possible: values 0, 9 and 18 form one cluster even though they span more
            // than eps.
            if (sortedVals[i] - sortedVals[i - 1] > eps)
            {
                clusterId++;
            }
            tempLabels[i] = clusterId;
        }

        var centers = new List<double>();
        for (int cid = 0; cid <= clusterId; cid++)
        {
            var groupVals = new List<double>();
            for (int i = 0; i < sortedVals.Length; i++)
            {
                if (tempLabels[i] == cid)
                {
                    groupVals.Add(sortedVals[i]);
                }
            }
            // The median of an even-sized group is the mean of its two middle values.
            double median = groupVals.Count % 2 == 0 ? (groupVals[groupVals.Count / 2 - 1] + groupVals[groupVals.Count / 2]) / 2 : groupVals[groupVals.Count / 2];
            centers.Add(median);
        }

        var newLabels = new int[tempLabels.Length];
        for (int i = 0; i < sortedIndices.Length; i++)
        {
            newLabels[sortedIndices[i]] = tempLabels[i];
        }

        // Cluster ids grow with value, so the centres are already ascending; sorting them keeps
        // each centre at the index of its label.
        return (newLabels, centers.OrderBy(c => c).ToArray());
    }

    /// <summary>
    /// Returns a deep copy of the grid in which every int.MinValue slot is replaced. Slots are
    /// filled column by column, and a slot filled earlier counts as known for later ones.
    /// </summary>
    private OpenCvSharp.Point[][] FillMissingCells(OpenCvSharp.Point[][] grid, double[] colCenters, double[] rowCenters)
    {
        int C = grid.GetLength(0); // количество столбцов
        OpenCvSharp.Point[][] filledGrid = new OpenCvSharp.Point[C][];

        // The outer copy is replaced column by column below, so no inner array is shared with the
        // input grid.
        Array.Copy(grid, filledGrid, grid.Length);

        for (int c = 0; c < C; c++)
        {
            int R = grid[c].Length;
            filledGrid[c] = new OpenCvSharp.Point[R];
            Array.Copy(grid[c], filledGrid[c], grid[c].Length);
        }

        for (int c = 0; c < C; c++)
        {
            int R = grid[c].Length;

            for (int r = 0; r < R; r++)
            {
                double? xFill = null;
                double? yFill = null;

                // X is taken from the nearest known slots to the left and right in the same row,
                // and Y from the nearest known slots above and below in the same column.
                if (filledGrid[c][r].X == int.MinValue)
                {
                    var leftX = new List<int>();
                    for (int k = c - 1; k >= 0; k--)
                    {
                        if (filledGrid[k][r].X != int.MinValue)
                        {
                            leftX.Add(k);
                            break;
                        }
                    }

                    var rightX = new List<int>();
                    for (int k = c + 1; k < C; k++)
                    {
                        if (filledGrid[k][r].X != int.MinValue)
                        {
                            rightX.Add(k);
                            break;
                        }
                    }

                    if (leftX.Count > 0 && rightX.Count > 0)
                    {
                        var left = leftX[0];
                        var right = rightX[0];

                        var xLeft = filledGrid[left][r].X;
                        var xRight = filledGrid[right][r].X;

                        // Linear interpolation by column distance. Known X 100 in column 1 and 250
                        // in column 4 give column 2 the value 150; column 3 then sees column 2 as
                        // known and gets 200.
                        var alpha = (double)(c - left) / (right - left);
                        xFill = xLeft + alpha * (xRight - xLeft);
                    }
                    else if (leftX.Count > 0)
                    {
                        xFill = filledGrid[leftX[0]][r].X;
                    }
                    else if (rightX.Count > 0)
                    {
                        xFill = filledGrid[rightX[0]][r].X;
                    }
                    else
                    {
                        // With no known slot in this row, the column's mean X from the caller is
                        // used.
                        xFill = colCenters[c];
                    }

                    var leftY = new List<int>();
                    for (int k = r - 1; k >= 0; k--)
                    {
                        if (filledGrid[c][k].Y != int.MinValue)
                        {
                            leftY.Add(k);
                            break;
                        }
                    }
                    var rightY = new List<int>();
                    for (int k = r + 1; k < R; k++)
                    {
                        if (filledGrid[c][k].Y != int.MinValue)
                        {
                            rightY.Add(k);
                            break;
                        }
                    }

                    if (leftY.Count > 0 && rightY.Count > 0)
                    {
                        int du = leftY[0];
                        int dv = rightY[0];
                        int yU = filledGrid[c][du].Y;
                        int yV = filledGrid[c][dv].Y;

                        // The same interpolation along the column, with the row's mean Y as the
                        // final fallback.
                        double alpha = (double)(r - du) / (dv - du);
                        yFill = yU + alpha * (yV - yU);

                    }
                    else if (leftY.Count > 0)
                    {
                        yFill = filledGrid[c][leftY[0]].Y;
                    }
                    else if (rightY.Count > 0)
                    {
                        yFill = filledGrid[c][rightY[0]].Y;
                    }
                    else
                    {
                        yFill = rowCenters[r];
                    }

                    // Point is a struct, so the assignment changes the array element itself; both
                    // coordinates are set together, which clears the empty marker.
                    filledGrid[c][r].X = (int)Math.Round(xFill.Value);
                    filledGrid[c][r].Y = (int)Math.Round(yFill.Value);
                }
            }
        }

        return filledGrid;
    }

    /// <summary>
    /// One grid cell in warped coordinates: its four corners and whether each border was found as a
    /// drawn line. GetNeighbors reads Borders by the keys "top", "right", "bottom" and "left".
    /// </summary>
    private class CellCandidate
    {
        /// тут углы.
        public (OpenCvSharp.Point topLeft, OpenCvSharp.Point topRight,
                OpenCvSharp.Point bottomRight, OpenCvSharp.Point bottomLeft) Corners { get; init; }

        /// Словарь с информацией о границах (например, "top" -> True и т.д.)
        public required Dictionary<string, bool> Borders { get; init; }
    }


}
