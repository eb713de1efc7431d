using OpenCvSharp;

namespace Cyriren.AI.OCR.Services;

internal class ImageDeskewer : IImageDeskewer
{
    public DeskewResult Deskew(Mat image)
    {
        // Клонирование изображения для защиты оригинала
        var cloneImg = image.Clone();

        // Определение размера ядра на основе стороны изображения
        int num1 = Math.Min(cloneImg.Rows, cloneImg.Cols);
        int num2 = Math.Max(num1 / 200, 1);
        if (num2 % 2 == 0) num2 ++; // Гарантируем нечётность

        var mat1 = CreateCircularKernel(num2);
        var mat2 = SafeConvertToGrayscale(cloneImg); // Преобразование в оттенки серого

        // Применяем фильтр размытия (blur) для сглаживания шумов
        // Определяем размер окна размытия. Используем 0,5% от меньшей стороны изображения.
        // Минимальный размер: 1x1, для нечетных чисел для корректной работы blur
        int blurKernelSize = Math.Max((int)(num1 * 0.005) | 1, 1); // 0.005 = 5/1000
        Cv2.Blur(mat2, mat2, new Size(blurKernelSize, blurKernelSize));
        Cv2.Threshold(mat2, mat2, 0.0, 255.0, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);
        Cv2.Erode(mat2, mat2, (InputArray)mat1, new Point?(), 1, BorderTypes.Constant, new Scalar?());
        Cv2.Dilate(mat2, mat2, (InputArray)mat1, new Point?(), 2, BorderTypes.Constant, new Scalar?());
        HierarchyIndex[] hierarchIndexes;
        Cv2.FindContours((InputArray) mat2, out Point[][] contours, out hierarchIndexes, RetrievalModes.External, ContourApproximationModes.ApproxSimple, new Point?());
        var d = image.Rows * image.Cols;
        var list1 = ((IEnumerable<Point[]>) contours).Where<Point[]>((Func<Point[], bool>) (c => (double) Cv2.ContourArea((IEnumerable<Point>) c, false) < (double) d * 0.5)).ToList<Point[]>().Select<Point[], Point[]>((Func<Point[], Point[]>) (x => Cv2.ConvexHull((IEnumerable<Point>) x, false))).ToList<Point[]>();
        if (list1.Count == 0)
            return new DeskewResult()
            {
                Image = image.Clone(),
                Angle = 0.0f
            };
        var list2 = ((IEnumerable<double>) list1.Select<Point[], double>((Func<Point[], double>) (points => Cv2.ContourArea((IEnumerable<Point>) points, false))).OrderBy<double, double>((Func<double, double>) (a => a))).ToList<double>();
        var mean = list2.Average();
        var num4 = CalculateStd(list2, mean);
        var list3 = list1.Where<Point[]>((Func<Point[], bool>) (c =>
        {
            double num5 = Cv2.ContourArea((IEnumerable<Point>) c, false);
            return num5 >= mean && num5 <= mean + num4;
        })).ToList<Point[]>();
        if (list3.Count == 0)
        {
            var median = GetMedian(list2);
            list3 = list1.Where<Point[]>((Func<Point[], bool>) (c =>
            {
                double num6 = Cv2.ContourArea((IEnumerable<Point>) c, false);
                return num6 >= median && num6 <= median + num4;
            })).ToList<Point[]>();
        }
        var list4 = ((IEnumerable<float>) list3.Select<Point[], float>((Func<Point[], float>) (c => {
            RotatedRect rotatedRect = Cv2.MinAreaRect((IEnumerable<Point>) c);
            return ((rotatedRect.Size.Width < rotatedRect.Size.Height ? rotatedRect.Angle - 90f : rotatedRect.Angle) + 270f) % 180f - 90f; // угол от -90 до 90 при любом соглашении MinAreaRect
        })).OrderBy<float, float>((Func<float, float>) (a => a))).ToList<float>();
        if (list4.Count == 0)
            return new DeskewResult()
            {
                Image = image.Clone(),
                Angle = 0.0f
            };
        var angle = list4[list4.Count / 2];
        var mat3 = ImageDeskewer.CropBlankSpace(ImageDeskewer.RotateImage(image, angle));
        return new DeskewResult()
        {
            Image = mat3,
            Angle = angle
        };
    }

    private static Mat CreateCircularKernel(int n)
    {
        Mat zeros = Mat.Zeros(new Size(n, n), MatType.CV_8UC1);
        double num1 = (double)(n - 1) / 2.0;
        for (int row = 0; row < n; ++row)
        {
            for (int col = 0; col < n; ++col)
            {
                double num2 = Math.Sqrt(Math.Pow((double)col - num1, 2.0) + Math.Pow((double)row - num1, 2.0));
                if (num2 <= num1)
                    zeros.Set<byte>(row, col, (byte)1);
            }
        }
        return zeros;
    }

    private static Mat SafeConvertToGrayscale(Mat image)
    {
        if (image.Channels() == 1) return image.Clone();
        Mat mat = new Mat();
        Cv2.CvtColor(image, mat, ColorConversionCodes.BGR2GRAY);
        return mat;
    }

    private static double CalculateStd(List<double> values, double mean) =>
        Math.Sqrt(values.Average<double>((Func<double, double>) (v => Math.Pow(v - mean, 2.0))));

    private static double GetMedian(List<double> sortedValues)
    {
        var index = sortedValues.Count / 2;
        return sortedValues.Count % 2 == 1 ? sortedValues[index] : (sortedValues[index - 1] + sortedValues[index]) / 2.0;
    }

    
    private static Mat RotateImage(Mat image, float angle)
    {
        if (Math.Abs(angle) < 0.1) return image.Clone();
        // Точка вращения — центр изображения
        Point2f center = new Point2f(image.Width / 2f, image.Height / 2f);
        Mat rotationMatrix = Cv2.GetRotationMatrix2D(center, angle, 1.0);

        // Расчет размеров нового изображения для предотвращения обрезания
        double radAngle = angle * Math.PI / 180;
        double cos = Math.Abs(Math.Sin(radAngle));
        double sin = Math.Abs(Math.Cos(radAngle));
        Size newSize = new Size(
            (int)(image.Width * sin + image.Height * cos),
            (int)(image.Width * cos + image.Height * sin));

        // Корректировка матрицы поворота под смещение (добавляем перенос)
        rotationMatrix.Set<double>(0, 2, rotationMatrix.At<double>(0, 2) + (newSize.Width / 2 - center.X));
        rotationMatrix.Set<double>(1, 2, rotationMatrix.At<double>(1, 2) + (newSize.Height / 2 - center.Y));

        Mat rotated = new Mat();
        // Используем Scalar.White для заполнения, чтобы избежать черных углов
        Cv2.WarpAffine(image, rotated, rotationMatrix, newSize, InterpolationFlags.Linear, BorderTypes.Constant, Scalar.White);

        return rotated;
    }


    private static Mat CropBlankSpace(Mat image)
    {
        var gray = SafeConvertToGrayscale(image);
        var binary = new Mat();
        Cv2.Threshold(gray, binary, 1, 255, ThresholdTypes.Binary);
        var boundingRect = Cv2.BoundingRect(binary);
        return new Mat(image, boundingRect); // Возвращаем вырезанную область
    }
    
}
