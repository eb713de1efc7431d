/*
 * Reads one MRZ line from a box. The crop is scaled to fit InputShape (default 32×800) with its
 * aspect ratio kept, then padded to exactly that size. It is turned into an N×H×W×1 grayscale
 * float tensor and fed, with a [1, 100, 2] field tensor, to an ONNX session created on first use.
 * The output is decoded greedily: the argmax at each step, repeated indices collapsed, and indices
 * outside the alphabet dropped. Dispose releases the session only if it was created.
 */
namespace Cyriren.AI.OCR.FixDocuments.Mrz
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.ML.OnnxRuntime;
    using Microsoft.ML.OnnxRuntime.Tensors;
    using OpenCvSharp;

    internal class MrzRecognizer : IMrzRecognizer, IDisposable
    {
        private static readonly float kR = 0.001172549f,
            kG = 0.0023019607f,
            kB = 0.00044705882f;

        private readonly Lazy<InferenceSession> _recognitionModel;
        private readonly MrzRecognizerConfig _config;
        private bool _disposed;

        public MrzRecognizer(MrzRecognizerConfig config)
        {
            _config = config;

            var modelsPath = config.ModelPath;

            // No session exists until the first Recognize call, so a missing model file surfaces
            // there rather than in the constructor.
            _recognitionModel = new Lazy<InferenceSession>(() => new InferenceSession(modelsPath));
        }

        public string Recognize(int[] box, MrzType mrzType, Mat image, bool debug = false)
        {
            using var region = new Mat(image, new Rect(box[0], box[1], box[2], box[3]));
            // The clone gives a compact buffer separate from the parent image for the later pixel
            // reads.
            using var imageFragment = region.Clone();
            using var preprocessed = PrepareImageForRecognition(imageFragment, _config.Parameters.InputShape);

            var imageData = ImagesToTensorGrayscale([preprocessed]);
            var fieldData = new DenseTensor<float>([1, 100, 2]);

            // All 100 rows get 1.0 in channel 0, or in channel 1 when the type is Upper, and the
            // other channel stays zero.
            var fieldIdx = new int[3];
            if (mrzType == MrzType.Upper)
            {
                fieldIdx[2] = 1;
            }

            for (var i = 0; i < 100; i++)
            {
                fieldIdx[1] = i;
                fieldData[fieldIdx] = 1.0f;
            }

            // Inference
            using var imageInput = OrtValue.CreateTensorValueFromMemory(
                OrtMemoryInfo.DefaultInstance,
                imageData.Buffer,
                [1, _config.Parameters.InputShape[0], _config.Parameters.InputShape[1], 1] // (N x H x W x C)
            );
            // Both inputs wrap the DenseTensor buffers directly. The image shape is taken from
            // InputShape, which the preprocessing guarantees by resizing and padding.
            using var fieldInput = OrtValue.CreateTensorValueFromMemory(
                OrtMemoryInfo.DefaultInstance,
                fieldData.Buffer,
                [1, 100, 2]
            );

            var inputs = new Dictionary<string, OrtValue>
            {
                { "image_data", imageInput },
                { "field_data", fieldInput }
            };

            using var options = new RunOptions();
            using var results = _recognitionModel.Value.Run(options, inputs, _recognitionModel.Value.OutputNames);

            // The output is copied to an array so it stays usable after results is disposed.
            var tensor = results[0].GetTensorDataAsSpan<float>().ToArray().AsMemory();
            var dimensions = results[0].GetTensorTypeAndShape().Shape.Select(x => (int)x).ToArray();
            var result = new DenseTensor<float>(tensor, dimensions);
            
            var idx = new int[3];

            for (int b = 0; b < result.Dimensions[0]; b++)
            {
                idx[0] = b;
                var predictedSymbols = new List<int>();

                for (int i = 0; i < result.Dimensions[1]; i++)
                {
                    idx[1] = i;

                    // This takes the most likely class index for time step i.
                    var argmax = result.Argmax(2, idx);

                    // Remove repeated symbols
                    if (predictedSymbols.Count == 0 || predictedSymbols.Last() != argmax)
                    {
                        predictedSymbols.Add(argmax);
                    }
                }

                // Collapsing happens before filtering. For example, steps 3, 3, 40, 3 collapse to
                // 3, 40, 3, and dropping 40 (at or beyond the alphabet's 37 characters) leaves
                // "33".
                predictedSymbols = [.. predictedSymbols.Where(x => x < _config.Parameters.Alphabets[0].Length)];

                // The text of the first batch entry is returned, and an empty string only when the
                // batch dimension is zero.
                return string.Join("", predictedSymbols.Select(x => _config.Parameters.Alphabets[0][x]));
            }

            return "";
        }

        private static Mat PrepareImageForRecognition(Mat image, int[] size)
        {
            // The smaller ratio makes both sides fit. For example, a 64×1000 crop into 32×800 uses
            // min(0.5, 0.8) = 0.5, gives 32×500 and is padded right with 300 black columns.
            var resizeFactor = Math.Min(size[0] / (float)image.Height, size[1] / (float)image.Width);
            var resized = new Mat();
            Cv2.Resize(image, resized, new Size(0, 0), resizeFactor, resizeFactor, InterpolationFlags.Cubic);

            var paddedRight = resized;
            if (size[1] - resized.Width > 0)
            {
                paddedRight = new Mat();
                Cv2.CopyMakeBorder(resized, paddedRight, 0, 0, 0, size[1] - resized.Width, BorderTypes.Constant, Scalar.FromRgb(0, 0, 0));
                // Each replaced intermediate is disposed here, and the caller owns the returned
                // Mat.
                resized.Dispose();
            }

            var paddedBottom = paddedRight;
            if (size[0] - paddedRight.Height > 0)
            {
                paddedBottom = new Mat();
                Cv2.CopyMakeBorder(paddedRight, paddedBottom, 0, size[0] - paddedRight.Height, 0, 0, BorderTypes.Constant, Scalar.FromRgb(255, 255, 255));
                paddedRight.Dispose();
            }

            return paddedBottom;
        }

        private static DenseTensor<float> ImagesToTensorGrayscale(Mat[] images)
        {
            var dimensions = new int[] { images.Length, images[0].Height, images[0].Width, 1 }; // (N x H x W x C)
            var imageData = new DenseTensor<float>(dimensions);

            var idx = new int[4];

            for (int imageIdx = 0; imageIdx < images.Length; imageIdx++)
            {
                idx[0] = imageIdx;
                var image = images[imageIdx];
                var (width, height) = (image.Width, image.Height);

                unsafe
                {
                    var dataPointerPtr = image.DataPointer;
                    for (int i = 0; i < height; i++)
                    {
                        idx[1] = i;
                        for (int j = 0; j < width; j++)
                        {
                            // The index assumes 3 bytes per pixel with no row padding, in BGR
                            // order, which is why red is read at offset 2.
                            var pixelPosition = (i * width + j) * 3;
                            idx[2] = j;

                            // Transform to grayscale combining channels (kR, kG, kB also scale from [0, 255] to [0, 1])
                            var red = dataPointerPtr[pixelPosition + 2];
                            var green = dataPointerPtr[pixelPosition + 1];
                            var blue = dataPointerPtr[pixelPosition];

                            imageData[idx] = red * kR + green * kG + blue * kB;
                        }
                    }
                }
            }

            return imageData;
        }

        /// <summary>
        /// This call is idempotent, and the session is disposed only if it was ever created.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            // Dispose of managed resources.
            if (_recognitionModel.IsValueCreated)
            {
                _recognitionModel.Value.Dispose();
            }
        }
    }
}
