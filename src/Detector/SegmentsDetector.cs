using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Cyriren.AI.OCR.Services;

namespace Cyriren.AI.OCR.Detector;
//подготовка  модели машинного обучения
internal class SegmentsDetector : ISegmentsDetector, IDisposable
{
    private readonly SegmentsDetectorConfig _modelConfig;
    private readonly Lazy<InferenceSession> _session;

    private bool _disposed;

    public SegmentsDetector(SegmentsDetectorConfig modelConfig)
    {
        _modelConfig = modelConfig;

        _session = new Lazy<InferenceSession>(() => new InferenceSession(_modelConfig.Path));
    }
    //блок обработки изображения средствами библиотек машинного обучения - определение границ текста 
    public int[][] DetectBoxes(Mat image, bool debug = false)
    {
        var (detectorInput, normalizer) = PrepareImageForDetection(image, _modelConfig.InputShape, debug);

        using var onnxValueOfInput = OrtValue.CreateTensorValueFromMemory(
            OrtMemoryInfo.DefaultInstance,
            detectorInput.Buffer,
            [1, 3, _modelConfig.InputShape[0], _modelConfig.InputShape[1]]);

        var inputs = new Dictionary<string, OrtValue>
        {
            { "images", onnxValueOfInput }
        };

        using var options = new RunOptions();
        using var output = _session.Value.Run(options, inputs, _session.Value.OutputNames);

        var output0 = output[0];
        float[] floatArrayData = output0.GetTensorDataAsSpan<float>().ToArray();

	int[][] @as;
        var modelOutput = floatArrayData;
        var shape = output0.GetTensorTypeAndShape().Shape;
        _ = shape[0];
        int n1 = (int)shape[2];
        int n2 = (int)shape[1];
        bool flag = n1 < n2;

        if (flag)
        {
            n1 = (int)shape[1];
            n2 = (int)shape[2];
        }

        var output1D = new float[n1, n2];

        for (var index1 = 0; index1 < n1; ++index1)
        {
            for (var index2 = 0; index2 < n2; ++index2)
            {
                if (flag)
                {
                    output1D[index1, index2] = modelOutput[index1 * n2 + index2];
                }
                else
                {
                    output1D[index1, index2] = modelOutput[index2 * n1 + index1];
                }
            }
        }

        var q = output1D;
        var num2 = normalizer;
        var hashSet = new HashSet<int>();
        var elementList = new List<Element>(n1);

        for (int index = 0; index < n1; ++index)
        {
            if (q[index, 4] < 0.25)
            {
                hashSet.Add(index);
            }
            else
            {
                q[index, 0] = Math.Max(0.0f, q[index, 0] - q[index, 2] / 2f);
                q[index, 1] = Math.Max(0.0f, q[index, 1] - q[index, 3] / 2f);
                q[index, 0] = q[index, 0] / num2;
                q[index, 1] = q[index, 1] / num2;
                q[index, 2] = q[index, 2] / num2;
                q[index, 3] = q[index, 3] / num2;
                q[index, 2] = Math.Min(image.Width, q[index, 0] + q[index, 2]);
                q[index, 3] = Math.Min(image.Height, q[index, 1] + q[index, 3]);

                elementList.Add(new Element()
                {
                    Index = index,
                    Conf = q[index, 4]
                });
            }
        }

        elementList.Sort((x, y) => y.Conf.CompareTo(x.Conf));
        float num3 = 0.25f;

        for (int index1 = 0; index1 < elementList.Count - 1; ++index1)
        {
            int index2 = elementList[index1].Index;
            float num4 = q[index2, 0];
            float num5 = q[index2, 2];
            float num6 = q[index2, 1];
            float num7 = q[index2, 3];
            float num8 = (num5 - num4) * (num7 - num6);

            for (int index3 = index1 + 1; index3 < elementList.Count; ++index3)
            {
                int index4 = elementList[index3].Index;
                float num9 = q[index4, 0];
                float num10 = q[index4, 2];
                float num11 = q[index4, 1];
                float num12 = q[index4, 3];
                float num13 = Math.Max(num4, num9);
                float num14 = Math.Max(num6, num11);
                float num15 = Math.Min(num5, num10);
                float num16 = Math.Min(num7, num12);

                if (num15 > num13 && num16 > num14)
                {
                    float num17 = (num10 - num9) * (num12 - num11);
                    float num18 = (num15 - num13) * (num16 - num14);

                    if (num18 / (num8 + num17 - num18) > num3)
                    {
                        elementList.RemoveAt(index3);
                        hashSet.Add(index4);
                        --index3;
                    }
                }
            }
        }

        var intArrayArray = new int[n1 - hashSet.Count][];
        int resultIndex = 0;

        for (int index1 = 0; index1 < n1; ++index1)
        {
            if (!hashSet.Contains(index1))
            {
                intArrayArray[resultIndex] = new int[8];
                intArrayArray[resultIndex][0] = (int)q[index1, 0];
                intArrayArray[resultIndex][1] = (int)q[index1, 1];
                intArrayArray[resultIndex][2] = (int)q[index1, 2] - (int)q[index1, 0];
                intArrayArray[resultIndex][3] = (int)q[index1, 3] - (int)q[index1, 1];
                intArrayArray[resultIndex][7] = Argmax(q, index1, 4, n2 - 1);
                ++resultIndex;
            }
        }

        new BoxesSorter().OrderBoxes(intArrayArray);
        @as = intArrayArray;
        Array.Sort(@as, (r1, r2) =>
        {
            var comp = r1[4].CompareTo(r2[4]);

            if (comp != 0)
            {
                return comp;
            }

            comp = r1[5].CompareTo(r2[5]);

            if (comp != 0)
            {
                return comp;
            }

            return r1[6].CompareTo(r2[6]);
        });

        if (debug)
        {
            using var mat = image.Clone();

            for (int index = 0; index < @as.Length; ++index)
            {
                Cv2.Rectangle(mat, new Rect(@as[index][0], @as[index][1], @as[index][2], @as[index][3]), Scalar.Red, 2);
            }

            mat.SaveToDebugFolder("with_boxes");
        }

        return @as;
    }

    private static int Argmax(float[,] matrix, int rowIndex, int startColumn, int finishColumn)
    {
        var num1 = matrix[rowIndex, startColumn];
        var num2 = startColumn;
        for (var index = startColumn + 1; index <= finishColumn; ++index)
        {
            if (matrix[rowIndex, index] > num1)
            {
                num1 = matrix[rowIndex, index];
                num2 = index;
            }
        }
        return num2 - startColumn;
    }

    private static (DenseTensor<float> detectorInput, float normalizer) PrepareImageForDetection(Mat image, int[] size, bool debug)
    {
        var flag = Math.Min(1f, Math.Min((float)size[0] / image.Height, (float)size[1] / image.Width));

        var imageToDetect = image;

        if (flag < 1f)
        {
            imageToDetect = new Mat();
            Cv2.Resize(image, imageToDetect, new Size(0, 0), flag, flag, InterpolationFlags.Cubic);
        }

        using var mat = new Mat();

        Cv2.CopyMakeBorder(imageToDetect, mat, 0, size[0] - imageToDetect.Height, 0, size[1] - imageToDetect.Width, BorderTypes.Constant, new Scalar(114.0, 114.0, 114.0));

        if (flag < 1f)
        {
            imageToDetect.Dispose();
        }

        if (debug)
        {
            mat.SaveToDebugFolder("padded_for_detector");
        }

        return (detectorInput: mat.ImageToTensorRGB(true), normalizer: flag);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        if (_session.IsValueCreated)
        {
            _session.Value.Dispose();
        }
    }
    private struct Element
    {
        public int Index;
        public float Conf;
    }
}
