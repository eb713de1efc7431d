/*
 * Estimates how far a page image is skewed, rotates it back and trims its margins. Deskew makes a
 * blurred, inverted Otsu binary copy, cleans it with a round kernel and finds outer contours. It
 * keeps the convex hulls of typical size and measures each hull's tilt with a minimum-area
 * rectangle. The middle of the sorted tilts drives RotateImage, whose output CropBlankSpace trims.
 * When no usable shapes are found, an unrotated copy with angle 0 is returned.
 */
using OpenCvSharp;

namespace Cyriren.AI.OCR.Services;

internal class ImageDeskewer : IImageDeskewer
{
    public DeskewResult Deskew(Mat image)
    {
        // Клонирование изображения для защиты оригинала
        using var cloneImg = image.Clone();

        // Определение размера ядра на основе стороны изображения
        int minSide = Math.Min(cloneImg.Rows, cloneImg.Cols);
        // For example, with an 800-pixel shorter side the size is 800 / 200 = 4, which is then
        // made 5.
        int kernelSize = Math.Max(minSide / 200, 1);
        if (kernelSize % 2 == 0) kernelSize ++; // Гарантируем нечётность

        using var kernel = CreateCircularKernel(kernelSize);
        using var binary = SafeConvertToGrayscale(cloneImg); // Преобразование в оттенки серого

        // Применяем фильтр размытия (blur) для сглаживания шумов
        // Определяем размер окна размытия. Используем 0,5% от меньшей стороны изображения.
        // Минимальный размер: 1x1, для нечетных чисел для корректной работы blur
        int blurKernelSize = Math.Max((int)(minSide * 0.005) | 1, 1); // 0.005 = 5/1000
        Cv2.Blur(binary, binary, new Size(blurKernelSize, blurKernelSize));
        // Otsu picks the threshold itself, and the inversion turns dark ink into white foreground
        // for contour search.
        Cv2.Threshold(binary, binary, 0.0, 255.0, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);
        Cv2.Erode(binary, binary, kernel);
        // One erosion removes specks, then two dilations merge neighbouring strokes into blobs.
        Cv2.Dilate(binary, binary, kernel, iterations: 2);
        Cv2.FindContours(binary, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        var imageArea = image.Rows * image.Cols;
        // Contours covering half the image or more, such as a page frame, are dropped.
        var hulls = contours.Where(c => Cv2.ContourArea(c) < imageArea * 0.5).Select(x => Cv2.ConvexHull(x)).ToList();
        if (hulls.Count == 0)
            return new DeskewResult()
            {
                Image = image.Clone(),
                Angle = 0.0f
            };
        var areas = hulls.Select(points => Cv2.ContourArea(points)).OrderBy(a => a).ToList();
        var mean = areas.Average();
        var std = CalculateStd(areas, mean);
        var typicalHulls = hulls.Where(c =>
        {
            double area = Cv2.ContourArea(c);
            return area >= mean && area <= mean + std;
        }).ToList();
        // For example, areas 10, 20, 30 and 100 give mean 40 and std about 35.4, so the first band
        // is empty and the median band [25, 60.4] keeps 30.
        if (typicalHulls.Count == 0)
        {
            var median = GetMedian(areas);
            typicalHulls = hulls.Where(c =>
            {
                double area = Cv2.ContourArea(c);
                return area >= median && area <= median + std;
            }).ToList();
        }
        var angles = typicalHulls.Select(c => {
            RotatedRect rotatedRect = Cv2.MinAreaRect(c);
            // For example, a tall rectangle at 30 gives 30 - 90 = -60, then (210 % 180) - 90 =
            // -60.
            return ((rotatedRect.Size.Width < rotatedRect.Size.Height ? rotatedRect.Angle - 90f : rotatedRect.Angle) + 270f) % 180f - 90f; // угол от -90 до 90 при любом соглашении MinAreaRect
        }).OrderBy(a => a).ToList();
        if (angles.Count == 0)
            return new DeskewResult()
            {
                Image = image.Clone(),
                Angle = 0.0f
            };
        // For an even count this takes the upper of the two central angles.
        var angle = angles[angles.Count / 2];
        using var rotated = RotateImage(image, angle);
        var deskewed = CropBlankSpace(rotated);
        return new DeskewResult()
        {
            Image = deskewed,
            Angle = angle
        };
    }

    /// <summary>
    /// Marks cells within the radius of the centre: for n = 5 the radius is 2 and the corners, at
    /// about 2.83, stay 0.
    /// </summary>
    private static Mat CreateCircularKernel(int n)
    {
        Mat kernel = Mat.Zeros(new Size(n, n), MatType.CV_8UC1);
        double radius = (n - 1) / 2.0;
        for (int row = 0; row < n; ++row)
        {
            for (int col = 0; col < n; ++col)
            {
                double distance = Math.Sqrt(Math.Pow(col - radius, 2.0) + Math.Pow(row - radius, 2.0));
                if (distance <= radius)
                    kernel.Set<byte>(row, col, 1);
            }
        }
        return kernel;
    }

    private static Mat SafeConvertToGrayscale(Mat image)
    {
        // A single-channel input is still copied, so the caller can blur and threshold it in place
        // without touching the source.
        if (image.Channels() == 1) return image.Clone();
        Mat mat = new Mat();
        Cv2.CvtColor(image, mat, ColorConversionCodes.BGR2GRAY);
        return mat;
    }

    /// <summary>
    /// Population standard deviation: the squared deviations are divided by the count.
    /// </summary>
    private static double CalculateStd(List<double> values, double mean) =>
        Math.Sqrt(values.Average(v => Math.Pow(v - mean, 2.0)));

    /// <summary>
    /// Expects an ascending, non-empty list.
    /// </summary>
    private static double GetMedian(List<double> sortedValues)
    {
        var index = sortedValues.Count / 2;
        return sortedValues.Count % 2 == 1 ? sortedValues[index] : (sortedValues[index - 1] + sortedValues[index]) / 2.0;
    }

    
    private static Mat RotateImage(Mat image, float angle)
    {
        // Tilts below 0.1 degree skip the warp and return a copy.
        if (Math.Abs(angle) < 0.1) return image.Clone();
        // Точка вращения — центр изображения
        Point2f center = new Point2f(image.Width / 2f, image.Height / 2f);
        using Mat rotationMatrix = Cv2.GetRotationMatrix2D(center, angle, 1.0);

        // Расчет размеров нового изображения для предотвращения обрезания
        double radAngle = angle * Math.PI / 180;
        double sin = Math.Abs(Math.Sin(radAngle));
        double cos = Math.Abs(Math.Cos(radAngle));
        // Canvas grows to hold the rotated corners: 1000 x 500 turned 90 degrees gives 500 x 1000.
        Size newSize = new Size(
            (int)(image.Width * cos + image.Height * sin),
            (int)(image.Width * sin + image.Height * cos));

        // Корректировка матрицы поворота под смещение (добавляем перенос)
        rotationMatrix.Set<double>(0, 2, rotationMatrix.At<double>(0, 2) + (newSize.Width / 2 - center.X));
        // Shifts the result so the old centre lands on the new canvas centre.
        rotationMatrix.Set<double>(1, 2, rotationMatrix.At<double>(1, 2) + (newSize.Height / 2 - center.Y));

        Mat rotated = new Mat();
        // Используем Scalar.White для заполнения, чтобы избежать черных углов
        Cv2.WarpAffine(image, rotated, rotationMatrix, newSize, InterpolationFlags.Linear, BorderTypes.Constant, Scalar.White);

        return rotated;
    }


    private static Mat CropBlankSpace(Mat image)
    {
        using var gray = SafeConvertToGrayscale(image);
        using var binary = new Mat();
        // The crop keeps the bounding box of every pixel brighter than 1, so only near-black
        // margins are trimmed.
        Cv2.Threshold(gray, binary, 1, 255, ThresholdTypes.Binary);
        var boundingRect = Cv2.BoundingRect(binary);
        return new Mat(image, boundingRect); // Возвращаем вырезанную область
    }
    
}
