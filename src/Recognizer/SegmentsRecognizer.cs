/*
 * Recognizes text in rectangular regions of an image with ONNX Runtime models. Regions are cut
 * out, scaled and padded to the classification model's input size, and gathered into batches of up
 * to 64. A classification model returns a model index for each region, and each region is then
 * decoded on its own by the CTC typewritten model (Russian or English) or the handwritten
 * transformer model that the index selects. The strings are collected in box order and paired back
 * with their boxes as Segment objects. The four sessions are created lazily on first use and
 * shared by all later calls.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Cyriren.AI.OCR.Recognizer
{
    /// <summary>
    /// Процессор распознавания.
    /// </summary>
    internal class SegmentsRecognizer : ISegmentsRecognizer, IDisposable
    {
        private static readonly float kR = 0.001172549f;
        private static readonly float kG = 0.0023019607f;
        private static readonly float kB = 0.00044705882f;

        /// <summary>
        /// Each session is loaded from disk only when its Value is first read, so models that no
        /// classification result selects are never loaded. Lazy&lt;T&gt; built from a factory alone
        /// is thread-safe by default.
        /// </summary>
        private readonly Lazy<InferenceSession> _handWrittenRecognitionModel;
        private readonly Lazy<InferenceSession> _typeWrittenRuRecognitionModel;
        private readonly Lazy<InferenceSession> _typeWrittenEnRecognitionModel;
        private readonly Lazy<InferenceSession> _scriptClassificationModel;
        private readonly SegmentRecognizerConfig _config;
        /// <summary>
        /// Makes a second Dispose call a no-op.
        /// </summary>
        private bool _disposed;

        public SegmentsRecognizer(SegmentRecognizerConfig config)
        {
            //Для инициализации при первом запросе.
            _config = config;

            string modelsPath = _config.ModelsFolderPath;

            _handWrittenRecognitionModel = new Lazy<InferenceSession>(() =>
            {
                return new InferenceSession(Path.Combine(modelsPath, _config.HandWrittenModel.Path));
            });

            _typeWrittenRuRecognitionModel = new Lazy<InferenceSession>(() =>
            {
                return new InferenceSession(Path.Combine(modelsPath, _config.TypeWrittenRuModel.Path));
            });

            _typeWrittenEnRecognitionModel = new Lazy<InferenceSession>(() =>
            {
                return new InferenceSession(Path.Combine(modelsPath, _config.TypeWrittenEnModel.Path));
            });

            _scriptClassificationModel = new Lazy<InferenceSession>(() =>
            {
                return new InferenceSession(Path.Combine(modelsPath, _config.ClassificationModel.Path));
            });

        }


        /// <summary>
        /// Распознать текст на изображении.
        /// </summary>
        public IReadOnlyList<Segment> RecognizeSegments(int[][] boxes, Mat image, string whiteList = null)
        {
            // An empty box list returns at once, which also keeps ImagesToTensorGrayscale from
            // being handed an empty batch.
            if (boxes.Length == 0)
            {
                return Array.Empty<Segment>();
            }

            List<string> results = new List<string>();

            List<Mat> recognitionBatch = new List<Mat>();
            const int maxBatchSize = 64;


            // The loop runs one step past the last box so that the final, possibly partial, batch
            // is flushed at i == boxes.Length. For 70 boxes, the batch is flushed at i = 64 with
            // 64 images and at i = 70 with 6.
            for (int i = 0; i <= boxes.Length; i++)
            {
                if (recognitionBatch.Count == maxBatchSize || i == boxes.Length)
                {
                    // The batch is never empty here: a full batch flushes before the next box is
                    // added, and the last flush follows at least one added box.
                    var imageTensor = ImagesToTensorGrayscale(recognitionBatch.ToArray());

                    // The tensor shape comes from the classification model's InputShape, which
                    // matches the images because PrepareImageForRecognition padded them to that
                    // size.
                    using var modelInput = OrtValue.CreateTensorValueFromMemory(OrtMemoryInfo.DefaultInstance,
                        imageTensor.Buffer, [recognitionBatch.Count, 1,
                        _config.ClassificationModel.InputShape[0], _config.ClassificationModel.InputShape[1]]);

                    var inputs = new Dictionary<string, OrtValue>
                    {
                        { "images", modelInput }
                    };

                    using var runOptions = new RunOptions();
                    using var scrOutput = _scriptClassificationModel.Value.Run(runOptions, inputs, _scriptClassificationModel.Value.OutputNames);

                    var tensor = scrOutput[0].GetTensorDataAsSpan<long>();

                    // The output is copied into a managed array so it stays readable after
                    // scrOutput is disposed; it holds one long model index per image in the batch.
                    var tensorResult = new DenseTensor<long>(tensor.ToArray().AsMemory(),
                        scrOutput[0].GetTensorTypeAndShape().Shape.Select(x => (int)x).ToArray());

                    for (int j = 0; j < tensorResult.Dimensions[0]; j++)
                    {
                        int modelIndex = (int)tensorResult[j];

                        // When UseOnlyTypeWrittenRuModel is set, the Russian CTC model is used
                        // whatever index the classifier returned. Each recognizer gets a one-image
                        // list, and AddRange enumerates its iterator right away, while the batch
                        // Mat is still alive.
                        if (modelIndex == 1 || _config.UseOnlyTypeWrittenRuModel)
                        {
                            results.AddRange(CtcRecognizeBatch(_typeWrittenRuRecognitionModel.Value,
                                _config.TypeWrittenRuModel.Parameters, [recognitionBatch[j]], whiteList));
                        }
                        else if (modelIndex == 0)
                        {
                            results.AddRange(TransformerRecognizeBatch(_handWrittenRecognitionModel.Value,
                                _config.HandWrittenModel.Parameters, [recognitionBatch[j]]));
                        }
                        else if (modelIndex == 2)
                        {
                            results.AddRange(CtcRecognizeBatch(_typeWrittenEnRecognitionModel.Value,
                                _config.TypeWrittenEnModel.Parameters, [recognitionBatch[j]], whiteList));
                        }
                    }

                    // The batch images are released only after every result for them has been
                    // produced.
                    recognitionBatch.ForEach(m => m.Dispose());
                    recognitionBatch.Clear();

                    if (i == boxes.Length)
                    {
                        break;
                    }
                }



                // Box layout is left, top, width, height. The ROI Mat shares memory with image,
                // and Clone copies it into its own buffer; both are disposed at the end of each
                // loop iteration.
                using var region = new Mat(image, new Rect(boxes[i][0], boxes[i][1], boxes[i][2], boxes[i][3]));
                using var regionImage = region.Clone();

                recognitionBatch.Add(PrepareImageForRecognition(regionImage, _config.ClassificationModel.InputShape));

            }


            // results holds one string per box, in the same order as boxes.
            return ConvertToSegments(boxes, results.ToArray());
        }


        /// <summary>
        /// Scales the image to fit inside size (height, width) while keeping its aspect ratio. It
        /// then pads the right edge with black and the bottom edge with white, so every output has
        /// exactly that shape. Any intermediate Mat that is replaced is disposed.
        /// </summary>
        private static Mat PrepareImageForRecognition(Mat image, int[] size)
        {
            float h = (float)size[0] / image.Height;
            float w = (float)size[1] / image.Width;
            // The smaller ratio makes both sides fit. For a target of 32x128 and a 64x100 region,
            // h = 0.5 and w = 1.28, so coef = 0.5, giving 32x50. That is then padded with 78 black
            // columns to reach 32x128.
            float coef = Math.Min(h, w);

            var resized = new Mat();
            Cv2.Resize(image, resized, new Size(0, 0), coef, coef, InterpolationFlags.Cubic);


            var paddedRight = resized;
            if (size[1] - resized.Width > 0)
            {
                paddedRight = new Mat();
                Cv2.CopyMakeBorder(resized, paddedRight, 0, 0, 0, size[1] - resized.Width,
                    BorderTypes.Constant, new Scalar(0, 0, 0));
                resized.Dispose();
            }

            var paddedBottom = paddedRight;
            if (size[0] - paddedRight.Height > 0)
            {
                paddedBottom = new Mat();
                Cv2.CopyMakeBorder(paddedRight, paddedBottom, 0, size[0] - paddedRight.Height, 0, 0,
                    BorderTypes.Constant, new Scalar(255, 255, 255));
                paddedRight.Dispose();
            }

            return paddedBottom;
        }


        /// <summary>
        /// Builds an N x 1 x H x W float tensor, taking H and W from the first image, so all images
        /// must share one size. Each output pixel is the weighted sum of its three channel bytes.
        /// </summary>
        private static DenseTensor<float> ImagesToTensorGrayscale(Mat[] images)
        {
            var tensor = new DenseTensor<float>([images.Length, 1, images[0].Height, images[0].Width]);


            int[] coordinates = new int[4];
            coordinates[1] = 0;

            for (int n = 0; n < images.Length; n++)
            {
                coordinates[0] = n;

                var img = images[n];
                int width = img.Width;
                int height = img.Height;

                unsafe
                {
                    byte* ptr = img.DataPointer;

                    // Для изображений без прозрачности
                    for (int y = 0; y < height; y++)
                    {
                        coordinates[2] = y;

                        for (int x = 0; x < width; x++)
                        {
                            // The offset assumes three bytes per pixel and rows stored back to
                            // back with no padding.
                            int index = (y * width + x) * 3;

                            coordinates[3] = x;

                            // Формула для преобразования в grayscale
                            tensor[coordinates] = ptr[index + 2] * kR + ptr[index + 1] * kG + ptr[index] * kB;
                        }
                    }
                }
            }

            return tensor;
        }


        /// <summary>
        /// Распознавание текста.
        /// </summary>
        /// <param name="recognitionModel">Модель распознавания.</param>
        /// <param name="config">Параметры распознавания.</param>
        /// <param name="imagesBatch">Набор проверяемых изображений.</param>
        /// <param name="whiteList">Белый список символов.</param>
        private static IEnumerable<string> CtcRecognizeBatch(InferenceSession recognitionModel, RecognitionParametersConfig config,
            List<Mat> imagesBatch, string whiteList = null)
        {
            var tensor = ImagesToTensorGrayscale(imagesBatch.ToArray());

            using var modelInput = OrtValue.CreateTensorValueFromMemory(OrtMemoryInfo.DefaultInstance,
                tensor.Buffer, [imagesBatch.Count, 1, config.InputShape[0], config.InputShape[1]]);


            var inputs = new Dictionary<string, OrtValue>
            {
                { "images", modelInput }
            };

            using var runOptions = new RunOptions();
            using var results = recognitionModel.Run(runOptions, inputs, recognitionModel.OutputNames);

            var output = results[0].GetTensorDataAsSpan<float>();
            var tensorResult = new DenseTensor<float>(output.ToArray().AsMemory(), results[0].GetTensorTypeAndShape().Shape.Select(x => (int)x).ToArray());

            int[] coordinatesOutput = new int[3];

            // With a whitelist, the score of every class outside it is set to zero before argmax,
            // so only whitelisted characters or the blank can win.
            if (whiteList != null && whiteList.Length > 0)
            {
                // Class ids are alphabet positions plus one, because id 0 is the CTC blank; the
                // blank is added so it stays selectable. With alphabet "abc" and whitelist "ca",
                // the kept ids are 3, 1 and 0.
                var whiteListIndexes = whiteList.Select(x => config.Alphabets[0].IndexOf(x) + 1).ToList();
                whiteListIndexes.Add(0);

                for (int i = 0; i < tensorResult.Dimensions[0]; i++)
                {
                    coordinatesOutput[0] = i;

                    for (int j = 0; j < tensorResult.Dimensions[1]; j++)
                    {
                        coordinatesOutput[1] = j;

                        for (int h = 0; h < tensorResult.Dimensions[2]; h++)
                        {
                            if (!whiteListIndexes.Contains(h))
                            {
                                coordinatesOutput[2] = h;
                                tensorResult[coordinatesOutput] = 0;
                            }
                        }
                    }
                }
            }

            for (int i = 0; i < tensorResult.Dimensions[0]; i++)
            {
                coordinatesOutput[0] = i;

                List<int> predLabels = [];
                for (int j = 0; j < tensorResult.Dimensions[1]; j++)
                {
                    coordinatesOutput[1] = j;
                    int charId = tensorResult.Argmax(2, coordinatesOutput);

                    // Standard CTC collapse: repeated consecutive ids count once, and a blank
                    // between them keeps real repeats apart.
                    if (predLabels.Count == 0 || predLabels[^1] != charId)
                    {
                        predLabels.Add(charId);
                    }
                }

                // Drops blanks and any id outside the alphabet, then maps id k to character k - 1.
                // For example, the argmax run 0,2,2,0,2,3 collapses to 0,2,0,2,3, filters to
                // 2,2,3, and with alphabet "abc" yields "bbc".
                predLabels = predLabels.Where(x => x != 0 && x <= config.Alphabets[0].Length).ToList();

                yield return string.Join("", predLabels.Select(x => config.Alphabets[0][x - 1]));
            }
        }


        /// <summary>
        /// Распознавание текста трансформером.
        /// </summary>
        /// <param name="recognitionModel">Модель распознавания.</param>
        /// <param name="config">Параметры распознавания.</param>
        /// <param name="imagesBatch">Набор проверяемых изображений.</param>
        private static IEnumerable<string> TransformerRecognizeBatch(InferenceSession recognitionModel, RecognitionParametersConfig config, List<Mat> imagesBatch)
        {
            var tensor = ImagesToTensorGrayscale(imagesBatch.ToArray());

            using var modelInput = OrtValue.CreateTensorValueFromMemory(OrtMemoryInfo.DefaultInstance,
                tensor.Buffer, [imagesBatch.Count, 1, config.InputShape[0], config.InputShape[1]]);


            var inputs = new Dictionary<string, OrtValue>
            {
                { "images", modelInput }
            };

            using var runOptions = new RunOptions();
            using var results = recognitionModel.Run(runOptions, inputs, recognitionModel.OutputNames);

            var output = results[0].GetTensorDataAsSpan<float>();

            var tensorResult = new DenseTensor<float>(output.ToArray().AsMemory(),
                results[0].GetTensorTypeAndShape().Shape.Select(x => (int)x).ToArray());

            int[] coordinatesOutput = new int[3];

            for (int i = 0; i < tensorResult.Dimensions[0]; i++)
            {
                coordinatesOutput[0] = i;

                List<int> predLabels = [];
                for (int j = 0; j < tensorResult.Dimensions[1]; j++)
                {
                    coordinatesOutput[1] = j;
                    // Unlike the CTC path, repeats are not collapsed. Every step whose id is not a
                    // system token contributes one character, and ids index the alphabet directly,
                    // with no offset.
                    int charId = tensorResult.Argmax(2, coordinatesOutput);

                    if (!config.SystemTokensIndexes.Contains(charId))
                    {
                        predLabels.Add(charId);
                    }
                }

                string result = string.Join("", predLabels.Select(x => config.Alphabets[0][x]));
                yield return result;
            }
        }


        /// <summary>
        /// Pairs results[i] with boxes[i]. Right and Bottom are computed from width and height, so
        /// box 10, 20, 30, 15 gives Right 40 and Bottom 35. Indices 4 to 6 carry the block, line
        /// and word numbers through unchanged.
        /// </summary>
        private static List<Segment> ConvertToSegments(int[][] boxes, string[] results)
        {
            var segments = new List<Segment>();
            for (int i = 0; i < boxes.Length; i++)
            {
                var region = boxes[i];

                string recognitionText = results[i];

                var segment = new Segment()
                {
                    Left = region[0],
                    Top = region[1],
                    Right = region[2] + region[0],
                    Bottom = region[3] + region[1],
                    BlockNumber = region[4],
                    LineNumber = region[5],
                    WordNumber = region[6],
                    Text = recognitionText
                };
                segments.Add(segment);
            }

            return segments;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            // IsValueCreated is checked first so that disposing never triggers the loading of a
            // model that was never used.
            if (_handWrittenRecognitionModel.IsValueCreated)
            {
                _handWrittenRecognitionModel.Value.Dispose();
            }

            if (_typeWrittenRuRecognitionModel.IsValueCreated)
            {
                _typeWrittenRuRecognitionModel.Value.Dispose();
            }
            if (_typeWrittenEnRecognitionModel.IsValueCreated)
            {
                _typeWrittenEnRecognitionModel.Value.Dispose();
            }

            if (_scriptClassificationModel.IsValueCreated)
            {
                _scriptClassificationModel.Value.Dispose();
            }
        }
    }
}
