/*
 * Shared helpers for feeding OpenCV images to ONNX models and reading results back, plus small
 * collection and resource utilities. PrepareToOcr normalises an image to 8-bit three-channel data,
 * which is the layout ImageToTensorRGB reads byte by byte when filling a float tensor. Argmax then
 * picks the best index along one tensor dimension. The remaining helpers stand alone.
 */
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Cyriren.AI.OCR;

internal static class ExtensionMethods
{
    /// <summary>
    /// Walks one dimension while the other entries of tensorIndices stay fixed, and leaves
    /// tensorIndices[dimensionIndex] set to the last row. The search starts from zero, so the first
    /// strictly larger value wins and all non-positive values give 0; for example [0.1, 0.7, 0.7]
    /// returns 1.
    /// </summary>
    public static int Argmax(this Tensor<float> tensor, int dimensionIndex, int[] tensorIndices)
    {
        var max = 0f;
        var argmax = 0;
        for (var row = 0; row < tensor.Dimensions[dimensionIndex]; row++)
        {
            tensorIndices[dimensionIndex] = row;
            if (tensor[tensorIndices] > max)
            {
                max = tensor[tensorIndices];
                argmax = row;
            }
        }

        return argmax;
    }

    /// <summary>
    /// Every branch returns a copy of the slice: arrays through a range, lists through
    /// List.GetRange, and anything else by copying the whole source and wrapping a segment.
    /// </summary>
    public static IEnumerable<T> GetRange<T>(this IReadOnlyList<T> source, int start, int length)
    {
        if (source is T[] arr)
            return arr[start..(start + length)];

        if (source is List<T> list)
            return list.GetRange(start, length);
        
        return new ArraySegment<T>(source.ToArray(), start, length);
    }
    
    public static Stream? GetResourceStream(this Type type, string relativeResourcePath)
    {
        if (type == null)
            throw new ArgumentNullException(nameof(type));
        
        if (string.IsNullOrWhiteSpace(relativeResourcePath))
            throw new ArgumentException("Путь к ресурсу не может быть пустым", nameof(relativeResourcePath));

        // With namespace Cyriren.AI.OCR and path Weights/a.onnx the name becomes
        // Cyriren.AI.OCR.Weights.a.onnx; a name with no matching resource yields null.
        string resourceName = type.Namespace + "." + relativeResourcePath.Replace('/', '.').Replace('\\', '.');
        
        return type.Assembly.GetManifestResourceStream(resourceName);
    }

    /// <summary>
    /// Input that is already CV_8UC3 comes back as the same object. Otherwise depth is converted
    /// first, then one or four channels become three. Other channel counts come back at 8-bit depth
    /// with their channels unchanged.
    /// </summary>
    public static Mat PrepareToOcr(this Mat input)
    {
        if (input.Type() != MatType.CV_8UC3)
        {
            var image = new Mat();

            if (input.Depth() != MatType.CV_8U)
            {
                var converted = new Mat();
                input.ConvertTo(converted, MatType.CV_8U);
                input = converted;
            }

            if (input.Channels() != 3)
            {
                if (input.Channels() == 1)
                    Cv2.CvtColor(input, image, ColorConversionCodes.GRAY2RGB);
                else if (input.Channels() == 4)
                    Cv2.CvtColor(input, image, ColorConversionCodes.RGBA2RGB);
                else
                    image = input;
                
                return image;
            }
        }

        return input;
    }

    public static DenseTensor<float> ImageToTensorRGB(this Mat image, bool colorIndexBeforeSize = true, bool normalize = true)
    {
        return ImageToTensorRGB(new[] { image }, colorIndexBeforeSize, normalize);
    }
    
    /// <summary>
    /// All images must share the first image's size and hold contiguous 8-bit three-channel pixels,
    /// since each is read by raw pointer at three bytes per pixel. Bytes are written in reverse
    /// order, so a stored pixel (10, 20, 255) fills channels 0, 1 and 2 with 1.0, 0.078 and 0.039
    /// when normalized.
    /// </summary>
    public static unsafe DenseTensor<float> ImageToTensorRGB(this Mat[] images, bool colorIndexBeforeSize = true, bool normalize = true)
    {
        var scale = normalize ? 255f : 1f;
        DenseTensor<float> result;
        if (colorIndexBeforeSize)
            result = new DenseTensor<float>([images.Length, 3, images[0].Height, images[0].Width], false);
        else
            result = new DenseTensor<float>([images.Length, images[0].Height, images[0].Width, 3], false);

        var colorIndex = colorIndexBeforeSize ? 1 : 3;
        var heightIndex = colorIndexBeforeSize ? 2 : 1;
        var widthIndex = colorIndexBeforeSize ? 3 : 2;
        var indices = new int[4];
        
        for (var n = 0; n < images.Length; n++)
        {
            indices[0] = n;
            
            var image = images[n];
            var width = image.Width;
            var height = image.Height;
            var ptr = image.DataPointer;

            for (var row = 0; row < height; row++)
            {
                indices[heightIndex] = row;
                
                for (var col = 0; col < width; col++)
                {
                    var i = (row * width + col) * 3;

                    indices[widthIndex] = col;

                    indices[colorIndex] = 0;
                    result[indices] = ptr[i + 2] / scale;

                    indices[colorIndex] = 1;
                    result[indices] = ptr[i + 1] / scale;

                    indices[colorIndex] = 2;
                    result[indices] = ptr[i] / scale;
                }
            }
        }

        return result;
    }

    public static void SaveToDebugFolder(this Mat image, string imageName, string? subFolder = null)
    {
        if (subFolder != null)
            Directory.CreateDirectory(subFolder);
        // With no subfolder the PNG lands in the current working directory.
        Cv2.ImWrite(Path.Combine(subFolder ?? "", $"{imageName}.png"), image);
    }
    
    public static VALUE GetOrAdd<KEY, VALUE>(this Dictionary<KEY, VALUE> dict, KEY key, Func<KEY, VALUE> getValue)
    {
        // ReSharper disable once NullableWarningSuppressionIsUsed // рекомендация IDE
        if (dict.TryGetValue(key, out var result))
            return result!;
        
        
        // The factory runs only on a miss, and its result is stored before it is returned.
        result = getValue(key);

        dict[key] = result;

        return result;
    }

    public static int[][] DeepClone(this int[][] array)
    {
        var result = new int[array.Length][];
        // Clones each row so edits to the copy never reach the source rows.
        for (var i = 0; i < array.Length; i++)
            result[i] = (int[])array[i].Clone();

        return result;
    }
}
