using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace Cyriren.AI.OCR.FixDocuments.Localizer;

/// <summary>
/// This class locates documents in the image
/// Or in other words, we restore the geometrically distorted image to its correct state (without distortions)
/// </summary>
internal class ImageLocalizer : IImageLocalizer
{
    private readonly Lazy<InferenceSession> _localizerModel;
    private readonly ImageLocalizerConfig _config;
    private bool _disposed;

    public ImageLocalizer(ImageLocalizerConfig config)
    {
        _config = config;
        // The ONNX session is created on the first Localize call; Dispose releases it only if it
        // exists.
        _localizerModel = new Lazy<InferenceSession>(() =>
        {
            return new InferenceSession(_config.ModelPath);
        });
    }

    /// <summary>
    /// Locate ID card / IP Card in input image
    /// This method performs "fixing" perspective for each card found, i.e. it does perspective shift so that
    /// card takes whole image.
    /// There could be multiple cards in one image
    /// Cards are detected with Unet network
    /// </summary>
    /// <param name="image">Image to find cards in</param>
    /// <param name="debug">If method should save intermediate files for visual debugging</param>
    /// <returns>
    /// Image with only card inside if such card was found in input image
    /// If no card was found - same image as input
    /// </returns>
    public Mat[] Localize(Mat image, bool debug = false)
    {
        // shape[0] is used as width and shape[1] as height.
        int[] shape = _config.InputShape;

        (var contours, var maskBig) = LocateDocumentWithUNet(image, _localizerModel.Value, new Size(shape[0], shape[1]), debug);
        if (maskBig == null || contours == null)
        {
            // The input Mat itself is returned, not a copy.
            return [image];
        }

        var outputMats = new List<Mat>();
        foreach (var contour in contours)
        {
            using Mat mask = FilterMaskContour(maskBig, contour);
            // With isFoldable false, FixPerspective always returns the min-area-rectangle crop.
            Mat fixedPerspectiveImage = FixPerspective(
                image,
                mask,
                contour,
                false
            );

            if (debug)
            {
                using var grayMask = new Mat();
                Cv2.CvtColor(maskBig * 255, grayMask, ColorConversionCodes.GRAY2BGR);
                grayMask.SaveToDebugFolder("localized");
            }

            outputMats.Add(fixedPerspectiveImage);
        }

        maskBig.Dispose();
        return outputMats.ToArray();
    }

    /// <summary>
    /// Keeps only mask pixels inside this contour, so other documents do not count in
    /// FixPerspective. The caller owns the returned Mat.
    /// </summary>
    private static Mat FilterMaskContour(Mat mask, Point[] contour)
    {
        if (mask is null)
        {
            return null;
        }

        using var onlyContourMask = new Mat(mask.Size(), mask.Type(), Scalar.Black);
        Cv2.FillPoly(
            onlyContourMask,
            [contour],
            new Scalar(255, 255, 255),
            LineTypes.Link8
        );

        var newMask = new Mat();
        Cv2.BitwiseAnd(mask, onlyContourMask, newMask);
        return newMask;
    }

    /// <summary>
    /// Locate ID/IP document with UNet NN
    /// </summary>
    /// <param name="img">Image to locate documents in</param>
    /// <param name="model">An instance of NN session inference</param>
    /// <param name="inputShape">NN model input shape</param>
    /// <param name="debug">If method should save intermediate files for visual debugging</param>
    /// <returns>
    /// List of contours found - each for each document
    /// Or NULL if no documents were found
    /// Mask with all documents in image <br />
    /// Mask is 2-d matrix where zero pixel == not document pixel; non-zero == document pixel
    /// Or NULL if no documents were found
    /// </returns>
    private static (List<Point[]> Contours, Mat Mask) LocateDocumentWithUNet(
        Mat img,
        InferenceSession model,
        Size inputShape,
        bool debug)
    {
        // Step 1: Resize image into UNet network input height/width
        using var resized = new Mat();
        Cv2.Resize(img, resized, inputShape, 0, 0, InterpolationFlags.Area);

        // Step 2: Convert image to tensor
        DenseTensor<float> tensorDataRgb = resized.ImageToTensorRGB(normalize: false);

        // Step 3: Prepare and define input to UNet model
        var onnxInput = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("image_data", tensorDataRgb)
        };

        // Step 4: Run model and work with predicted values: create image from tensor and turn 3 channel image into single channel
        using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> prediction = model.Run(onnxInput);
        // Output is indexed [0, h, w, class]. Each mask pixel gets the class index taken along
        // axis 3, so it holds small integers rather than 0..255, hence the *255 in debug images.
        Tensor<float> rawPrediction = prediction.First().AsTensor<float>();

        // Step 5: Create segmentation maks and detect segmentation contours
        var mask = new Mat(inputShape, MatType.CV_8UC1);
        Point[][] contours;
        int[] tensorIndex = [0, 0, 0, 0];
        for (int h = 0; h < inputShape.Height; h++)
        {
            tensorIndex[1] = h;
            for (int w = 0; w < inputShape.Width; w++)
            {
                tensorIndex[2] = w;
                mask.Set(h, w, (byte)rawPrediction.Argmax(3, tensorIndex)); // маска CV_8UC1: один байт на пиксель
            }
        }

        // Any non-zero pixel is foreground. List mode also returns inner contours without
        // hierarchy, and ApproxSimple can leave very few points, so contours under four points are
        // dropped below.
        Cv2.FindContours(mask, out contours, out _, RetrievalModes.List, ContourApproximationModes.ApproxSimple);

        if (debug)
        {
            // Multiple by 255 here to make mask match it's color more
            using var grayMask = new Mat();
            Cv2.CvtColor(mask * 255, grayMask, ColorConversionCodes.GRAY2BGR);
            grayMask.SaveToDebugFolder("mask");
        }

        // Step 6: Refactor found contours which area more than 0.05 of total image area
        // Filtering and refactoring
        if (contours.Length == 0 || (double)Cv2.CountNonZero(mask) / mask.Total() < 0.05)
        {
            // mask is not big enough
            mask.Dispose();
            // Under 5% non-zero means fewer than 2509 of 224 x 224 = 50176 pixels. The mask is
            // disposed because the caller receives null for both.
            return (null, null);
        }

        // Areas are compared at model-input scale, so 0.01 is about 502 px². For a 1000-pixel-high
        // source koef[0] is 0.224, and y = 112 maps back to 500.
        float imageSquare = inputShape.Height * (float)inputShape.Width;

        // Compute the ratio of the new dimensions to the old.
        float[] koef = [inputShape.Height / (float)img.Height, inputShape.Width / (float)img.Width];

        // Rescale the object positions to the original image size.
        List<Point[]> goodContours = contours[0..]
            .Where(x => x.Length >= 4 && Cv2.ContourArea(x) / imageSquare > 0.01)
            .Select(contour =>
                contour.Select(p => new Point((int)(p.X / koef[1]), (int)(p.Y / koef[0]))).ToArray()
            )
            .ToList();

        if (goodContours.Count == 0)
        {
            // no contour is big enough
            mask.Dispose();
            return (null, null);
        }

        // Size(0,0) with scale factors brings the mask back to source scale, about 1000 rows in
        // that example, matching the rescaled contours.
        Cv2.Resize(mask, mask, new Size(0, 0), 1 / koef[1], 1 / koef[0], InterpolationFlags.Cubic);

        return (goodContours, mask);
    }

    private static Mat FixPerspective(
        Mat img,
        Mat mask,
        Point[] contour,
        bool isFoldable)
    {
        Point[] ordered_bbox = OrderPoints(Cv2.MinAreaRect(contour)
            .Points()
            .Select(p => new Point((int)p.X, (int)p.Y))
            .ToArray());
        using Mat crop = CropSegment(mask, ordered_bbox, true);

        // if bbox covers more than 95% of mask than fix perspective using it
        if (((double)(2 * Cv2.CountNonZero(crop) - Cv2.CountNonZero(mask)) / (crop.Width * crop.Height) > 0.95)
            ||
            !isFoldable)
        {
            return CropSegment(img, ordered_bbox, true);
        }

        // Snaps each rectangle corner to the nearest segmentation contour point.
        Point[] bbox = ordered_bbox
            .Select(p => contour
                .OrderBy(c => Math.Pow(c.X - p.X, 2) + Math.Pow(c.Y - p.Y, 2))
                .First()
            ).ToArray();

        // Implementation of 3-point perspective fixing for foldable documents
        (int, int)[] ids = [(0, 1), (1, 2), (2, 3), (3, 0)];
        // Each contour point joins the bbox edge with the smallest (d1+d2)/d, which is exactly 1
        // on the segment and grows off it. The score min(d1,d2)/d peaks at 0.5 at the midpoint, so
        // each edge keeps its point nearest the middle.
        var edgePoints = ids.ToDictionary(e => e, e => new List<(Point, double)>());

        // For each segmentation contour point compute edge nearness factor
        foreach (Point p in contour)
        {
            (int, int) edge = ids.Select(e => new EdgeDistance<(int, int), float>(e, (Distance(p, bbox[e.Item1]) + Distance(p, bbox[e.Item2])) / Distance(bbox[e.Item1], bbox[e.Item2]))).OrderBy(x => x.Dist).First().Edge;
            double d1 = Distance(p, bbox[edge.Item1]);
            double d2 = Distance(p, bbox[edge.Item2]);
            double d = Distance(bbox[edge.Item1], bbox[edge.Item2]);
            edgePoints[edge].Add((p, Math.Min(d1, d2) / d));
        }

        // filtered[i] is read as the point for ids[i], so with bbox in TL, BL, BR, TR order: 0
        // left, 1 bottom, 2 right, 3 top.
        Point[] filtered = edgePoints.Values
            .Select((v) =>
                v.Count <= 0 ? new Point(-1, -1) : v.OrderByDescending(x => x.Item2).First().Item1
            )
            .ToArray();

        // (-1, -1) marks an edge with no points; contour points are never negative, so it cannot
        // clash.
        if (filtered.Any(p => p.X == -1 && p.Y == -1))
        {
            // Not enough edge points to use 3-point perspective fix, rotate image and continue using 4-point perspective fix
            return CropSegment(img, ordered_bbox.Select(p => new Point(p.Y, p.X)).ToArray(), true);
        }

        // Separate 3-point contour to 2 parts: straightened and folded
        // If straightened part contain more than 98% pixels then use 3-point perspective fix
        Point[][] stBoxes = [
            [bbox[0], filtered[0], filtered[2], bbox[3]],
            [filtered[0], bbox[1], bbox[2], filtered[2]]
        ];
        // Straightened halves are top and bottom, split at filtered[0] and filtered[2]. Corners
        // stay in TL, BL, BR, TR order because CropSegment does not reorder them here.
        double stMax = stBoxes.Select(c => CropSegment(mask, c, false)).ToArray().Average(m => (double)Cv2.CountNonZero(m) / (m.Width * m.Height));

        // Folded halves are right and left, split at filtered[3] and filtered[1].
        Point[][] flBoxes = [
            [filtered[3], filtered[1], bbox[2], bbox[3]],
            [bbox[0], bbox[1], filtered[1], filtered[3]],
        ];
        double flMax = flBoxes.Select(c => CropSegment(mask, c, false)).ToArray().Average(m => (double)Cv2.CountNonZero(m) / (m.Width * m.Height));

        bool stFlag = stMax > flMax;
        double percentMax = stFlag ? stMax : flMax;
        Point[][] boxes = stFlag ? stBoxes : flBoxes;
        // Needs both a near-full split and a clear winner: 0.99 against 0.975 passes, 0.99 against
        // 0.985 does not.
        if (percentMax > 0.98 && Math.Abs(stMax - flMax) > 0.01)
        {
            Mat[] crops = boxes.Select(c => CropSegment(img, c, false)).ToArray();
            if (!stFlag)
            {
                crops = crops.Select(p =>
                {
                    Mat q = new();
                    Cv2.Rotate(p, q, RotateFlags.Rotate90Counterclockwise);
                    return q;
                }).ToArray();
            }

            // VConcat needs equal widths, so both crops get one size. Example: widths 400 and 300,
            // first height 200, gives 400 x 266.
            var size = crops[0].Width > crops[1].Width
                ? new Size(crops[0].Width, (int)(crops[0].Height * ((double)crops[0].Width / crops[1].Width)))
                : new Size((int)(crops[1].Width * ((double)crops[1].Height / crops[0].Height)), crops[1].Height);

            Cv2.Resize(crops[0], crops[0], size, 0, 0, InterpolationFlags.Linear);
            Cv2.Resize(crops[1], crops[1], size, 0, 0, InterpolationFlags.Linear);
            Mat concat = new();
            Cv2.VConcat(crops[0], crops[1], concat);
            return concat;
        }

        return CropSegment(img, bbox, true);
    }

    /// <summary>
    /// Needs exactly four points; with orderPointsFlag false they must already be TL, BL, BR, TR to
    /// match dst.
    /// </summary>
    private static Mat CropSegment(
        Mat image,
        Point[] contour,
        bool orderPointsFlag)
    {
        // Obtain a consistent order of the points and unpack them individually
        (int newW, int newH) = GetContourWH(contour);

        // Reorder box points if needed
        Point[] rect = contour;
        if (orderPointsFlag)
        {
            rect = OrderPoints(rect);
        }

        // Construct our destination points which will be used to map the screen to a top-down, "birds eye" view
        var dst = new Point2f[4]{
            new(0, 0),
            new(0, newH - 1),
            new(newW - 1, newH - 1),
            new(newW - 1, 0)
        };

        // Compute the perspective transform matrix or rectangle and then apply it
        using Mat M = Cv2.GetPerspectiveTransform(Array.ConvertAll(rect, p => new Point2f(p.X, p.Y)), dst);
        var warped = new Mat();
        Cv2.WarpPerspective(image, warped, M, new Size(newW, newH));

        // return the warped image
        return warped;
    }

    /// <summary>
    /// Width is the distance between the two topmost points, height between the two leftmost.
    /// Example: (0,0), (0,50), (100,50), (100,0) give (100, 50). Needs at least two points.
    /// </summary>
    private static (int, int) GetContourWH(Point[] contour)
    {
        if (contour == null || contour.Length == 0)
        {
            return (0, 0);
        }

        Point[] allX = contour.OrderBy(p => p.X).ToArray();
        Point[] allY = contour.OrderBy(p => p.Y).ToArray();

        var vecX = new Point(allX[1].X - allX[0].X, allX[1].Y - allX[0].Y);
        var vecY = new Point(allY[1].X - allY[0].X, allY[1].Y - allY[0].Y);

        int w = (int)Math.Sqrt((vecY.X * vecY.X) + (vecY.Y * vecY.Y));
        int h = (int)Math.Sqrt((vecX.X * vecX.X) + (vecX.Y * vecX.Y));

        return (w, h);
    }

    /// <summary>
    /// Sort the points based on their x,y coordinates.
    /// The function orders them according to the TLBR pattern (Top-Left, Bottom-Left, Bottom-Right, Top-Right)
    /// </summary>
    private static Point[] OrderPoints(Point[] pts)
    {
        if (pts.Length != 4)
        {
            throw new ArgumentException("Exactly 4 points expected");
        }

        // Separate points into left-most and right-most points
        Point[] leftMost = [.. pts.OrderBy(p => p.X)];

        // Sort left-most points by Y
        // Left-most points have indexes 0 and 1
        Point[] byY = leftMost.Take(2).OrderBy(p => p.Y).ToArray();
        Point tl = byY[0]; // Top-left point is left-most point with smallest y
        Point bl = byY[1]; // Bottom-left point is left-most point with biggest y

        // Sort right-most points by distance from top-left point, farthest first
        // Right-most points have indexes 2 and 3
        Point[] byLeftDistance = leftMost.Skip(2).OrderByDescending(p => Distance(p, tl)).ToArray();
        Point br = byLeftDistance[0];
        Point tr = byLeftDistance[1];

        // Return points order according to TLBR
        return [tl, bl, br, tr];
    }

    /// <summary>
    /// Calculates Distance between 2 points
    /// </summary>
    private static float Distance(Point p1, Point p2)
    {
        return (float)Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2));
    }

    public void Dispose()
    {
        // Repeated calls do nothing, and disposing never loads the model.
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        if (_localizerModel.IsValueCreated)
        {
            _localizerModel.Value.Dispose();
        }
    }
}
