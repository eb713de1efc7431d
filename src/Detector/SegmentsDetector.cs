/*
 * Runs an ONNX detection model over a page image and returns text-region boxes in original-image
 * pixels. The image is shrunk to fit the configured input, padded with gray, and passed to a
 * session that is created lazily. The output is read in either layout, rows below the confidence
 * cut are dropped, coordinates are mapped back through the shrink factor, and overlaps are removed
 * greedily by IoU. The surviving boxes go to BoxesSorter and are then sorted by slots 4 to 6.
 */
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
    /// <summary>
    /// The model file is loaded on the first DetectBoxes call, and Dispose checks IsValueCreated so
    /// it never loads a model just to release it.
    /// </summary>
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
        // normalizer is the shrink factor, at most 1, that every predicted coordinate is divided
        // by later.
        var (detectorInput, normalizer) = PrepareImageForDetection(image, _modelConfig.InputShape, debug);

        // Tensor shape is [1, 3, height, width], matching the padding in PrepareImageForDetection,
        // where InputShape[0] is compared with image height.
        using var onnxValueOfInput = OrtValue.CreateTensorValueFromMemory(
            OrtMemoryInfo.DefaultInstance,
            detectorInput.Buffer,
            [1, 3, _modelConfig.InputShape[0], _modelConfig.InputShape[1]]);

        // The key must match the model's input name.
        var inputs = new Dictionary<string, OrtValue>
        {
            { "images", onnxValueOfInput }
        };

        using var options = new RunOptions();
        using var output = _session.Value.Run(options, inputs, _session.Value.OutputNames);

        var output0 = output[0];
        float[] modelOutput = output0.GetTensorDataAsSpan<float>().ToArray();

        var shape = output0.GetTensorTypeAndShape().Shape;
        int boxesCount = (int)shape[2];
        int valuesCount = (int)shape[1];
        // The model may emit [1, values, boxes] or [1, boxes, values], and the smaller dimension
        // is taken as the per-box values; for example, shape [1, 6, 100] gives 100 boxes of 6
        // values read column-wise.
        bool boxesFirst = boxesCount < valuesCount;

        if (boxesFirst)
        {
            boxesCount = (int)shape[1];
            valuesCount = (int)shape[2];
        }

        // Each row holds center x, center y, width and height, then column 4 onward, which holds
        // scores.
        var predictions = new float[boxesCount, valuesCount];

        for (var i = 0; i < boxesCount; ++i)
        {
            for (var j = 0; j < valuesCount; ++j)
            {
                if (boxesFirst)
                {
                    predictions[i, j] = modelOutput[i * valuesCount + j];
                }
                else
                {
                    predictions[i, j] = modelOutput[j * boxesCount + i];
                }
            }
        }

        var removed = new HashSet<int>();
        var candidates = new List<Candidate>(boxesCount);

        for (int index = 0; index < boxesCount; ++index)
        {
            // Only column 4 is used as confidence, and rows below 0.25 never become candidates.
            if (predictions[index, 4] < 0.25)
            {
                removed.Add(index);
            }
            else
            {
                // Center and size become left, top, right and bottom, first in padded-input pixels
                // and then in original pixels; for example, cx 100, w 40 and scale 0.5 give left
                // 160, width 80 and right 240, clamped to the image.
                predictions[index, 0] = Math.Max(0.0f, predictions[index, 0] - predictions[index, 2] / 2f);
                predictions[index, 1] = Math.Max(0.0f, predictions[index, 1] - predictions[index, 3] / 2f);
                predictions[index, 0] = predictions[index, 0] / normalizer;
                predictions[index, 1] = predictions[index, 1] / normalizer;
                predictions[index, 2] = predictions[index, 2] / normalizer;
                predictions[index, 3] = predictions[index, 3] / normalizer;
                predictions[index, 2] = Math.Min(image.Width, predictions[index, 0] + predictions[index, 2]);
                predictions[index, 3] = Math.Min(image.Height, predictions[index, 1] + predictions[index, 3]);

                candidates.Add(new Candidate()
                {
                    Index = index,
                    Conf = predictions[index, 4]
                });
            }
        }

        // Sorting by descending confidence lets each kept box suppress only weaker overlaps.
        candidates.Sort((x, y) => y.Conf.CompareTo(x.Conf));
        float iouThreshold = 0.25f;

        // Greedy suppression: a later box whose IoU with this one exceeds 0.25 is removed in
        // place, and --j revisits the index that shifted down; for example, two 10x10 boxes
        // sharing 10x5 have IoU 50/150 ≈ 0.33 and the weaker one is removed.
        for (int i = 0; i < candidates.Count - 1; ++i)
        {
            int boxIndex = candidates[i].Index;
            float left = predictions[boxIndex, 0];
            float right = predictions[boxIndex, 2];
            float top = predictions[boxIndex, 1];
            float bottom = predictions[boxIndex, 3];
            float area = (right - left) * (bottom - top);

            for (int j = i + 1; j < candidates.Count; ++j)
            {
                int otherIndex = candidates[j].Index;
                float otherLeft = predictions[otherIndex, 0];
                float otherRight = predictions[otherIndex, 2];
                float otherTop = predictions[otherIndex, 1];
                float otherBottom = predictions[otherIndex, 3];
                float intersectionLeft = Math.Max(left, otherLeft);
                float intersectionTop = Math.Max(top, otherTop);
                float intersectionRight = Math.Min(right, otherRight);
                float intersectionBottom = Math.Min(bottom, otherBottom);

                // Disjoint boxes are skipped, so the intersection area is never negative.
                if (intersectionRight > intersectionLeft && intersectionBottom > intersectionTop)
                {
                    float otherArea = (otherRight - otherLeft) * (otherBottom - otherTop);
                    float intersection = (intersectionRight - intersectionLeft) * (intersectionBottom - intersectionTop);

                    if (intersection / (area + otherArea - intersection) > iouThreshold)
                    {
                        candidates.RemoveAt(j);
                        removed.Add(otherIndex);
                        --j;
                    }
                }
            }
        }

        // removed is a set holding both low-confidence and suppressed rows once each, so the count
        // matches the rows left.
        var boxes = new int[boxesCount - removed.Count][];
        int resultIndex = 0;

        for (int i = 0; i < boxesCount; ++i)
        {
            if (!removed.Contains(i))
            {
                // Slots 0 to 3 are x, y, width and height, slots 4 to 6 stay zero here, and slot 7
                // is the class offset from column 4.
                boxes[resultIndex] = new int[8];
                boxes[resultIndex][0] = (int)predictions[i, 0];
                boxes[resultIndex][1] = (int)predictions[i, 1];
                boxes[resultIndex][2] = (int)predictions[i, 2] - (int)predictions[i, 0];
                boxes[resultIndex][3] = (int)predictions[i, 3] - (int)predictions[i, 1];
                boxes[resultIndex][7] = Argmax(predictions, i, 4, valuesCount - 1);
                ++resultIndex;
            }
        }

        new BoxesSorter().OrderBoxes(boxes);
        // Orders boxes by slot 4, then 5, then 6, after OrderBoxes has run.
        Array.Sort(boxes, (r1, r2) =>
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
            // Boxes are drawn on a clone so the caller's image is left unchanged.
            using var mat = image.Clone();

            for (int index = 0; index < boxes.Length; ++index)
            {
                Cv2.Rectangle(mat, new Rect(boxes[index][0], boxes[index][1], boxes[index][2], boxes[index][3]), Scalar.Red, 2);
            }

            mat.SaveToDebugFolder("with_boxes");
        }

        return boxes;
    }

    /// <summary>
    /// Returns the column offset from startColumn, and ties keep the earlier column; scores 0.3,
    /// 0.9, 0.9 give 1.
    /// </summary>
    private static int Argmax(float[,] matrix, int rowIndex, int startColumn, int finishColumn)
    {
        var max = matrix[rowIndex, startColumn];
        var argmax = startColumn;
        for (var index = startColumn + 1; index <= finishColumn; ++index)
        {
            if (matrix[rowIndex, index] > max)
            {
                max = matrix[rowIndex, index];
                argmax = index;
            }
        }
        return argmax - startColumn;
    }

    private static (DenseTensor<float> detectorInput, float normalizer) PrepareImageForDetection(Mat image, int[] size, bool debug)
    {
        // The scale only shrinks and never enlarges; for example, a 2048-high, 1536-wide image on
        // a 1024x1024 input gives min(0.5, 0.667) = 0.5.
        var scale = Math.Min(1f, Math.Min((float)size[0] / image.Height, (float)size[1] / image.Width));

        var imageToDetect = image;

        if (scale < 1f)
        {
            imageToDetect = new Mat();
            Cv2.Resize(image, imageToDetect, new Size(0, 0), scale, scale, InterpolationFlags.Cubic);
        }

        using var mat = new Mat();

        // Padding goes only at the bottom and right, so the origin stays put and dividing by the
        // scale alone maps coordinates back.
        Cv2.CopyMakeBorder(imageToDetect, mat, 0, size[0] - imageToDetect.Height, 0, size[1] - imageToDetect.Width, BorderTypes.Constant, new Scalar(114.0, 114.0, 114.0));

        // Only the resized copy is released, never the caller's image.
        if (scale < 1f)
        {
            imageToDetect.Dispose();
        }

        if (debug)
        {
            mat.SaveToDebugFolder("padded_for_detector");
        }

        return (detectorInput: mat.ImageToTensorRGB(true), normalizer: scale);
    }

    /// <summary>
    /// Repeated calls return early.
    /// </summary>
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
    /// <summary>
    /// Pairs a row index with its confidence, so sorting and removal never move prediction rows.
    /// </summary>
    private struct Candidate
    {
        public int Index;
        public float Conf;
    }
}
