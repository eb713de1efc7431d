using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace Cyriren.AI.OCR.FixDocuments.Categorizer;

internal partial class FixDocumentCategorizer
{
	/// <summary>
	/// Подготовить фрагмент для модели распознавания MRZ: уменьшить под вход модели с сохранением пропорций,
	/// поместить в угол ("corner") или в центр, перевести в оттенки серого 0..1 по индексам каналов B, G, R
	/// </summary>
	private static float[] PreprocessImage(Mat image, int[] inputShape, string alignment, int blue, int green, int red)
	{
		// inputShape is [height, width].
		var (height, width) = (inputShape[0], inputShape[1]);
		// The scale may be above 1, so small crops are enlarged. Each side is at least 1 pixel.
		var scale = Math.Min(height / (float)image.Height, width / (float)image.Width);
		using var resized = new Mat();
		Cv2.Resize(image, resized, new Size(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))), 0, 0, InterpolationFlags.Cubic);

		// "corner" puts the crop at the top-left. Any other value centres it.
		var (top, left) = alignment == "corner" ? (0, 0) : ((height - resized.Height) / 2, (width - resized.Width) / 2);
		var result = new float[height * width];
		// Areas not covered by the crop stay at 1.0, which is white on the 0..1 gray scale.
		Array.Fill(result, 1f);
		for (var y = 0; y < resized.Height; y++)
		{
			for (var x = 0; x < resized.Width; x++)
			{
				var pixel = resized.At<Vec3b>(y, x);
				// Luma weights. The channel indices come from the caller; 0, 1, 2 suits a BGR Mat.
				result[(y + top) * width + x + left] = (pixel[red] * 0.299f + pixel[green] * 0.587f + pixel[blue] * 0.114f) / 255f;
			}
		}

		return result;
	}

	/// <summary>
	/// Прогнать пакет изображений через модель MRZ; для каждого изображения — уверенность лучшего символа
	/// на каждом шаге (0, если побеждает пустой символ)
	/// </summary>
	private static float[][] RunRecognitionModel(InferenceSession model, float[] flatInput, int batchSize)
	{
		var dims = model.InputMetadata["image_data"].Dimensions;
		// flatInput must hold batchSize × height × width floats, one channel per pixel.
		var imageData = new DenseTensor<float>(flatInput, [batchSize, dims[1], dims[2], 1]);
		// 100 positions per image, with the first component set to 1.
		var fieldData = new DenseTensor<float>([batchSize, 100, 2]);
		for (var b = 0; b < batchSize; b++)
			for (var i = 0; i < 100; i++)
				fieldData[b, i, 0] = 1f;

		using var results = model.Run([
			NamedOnnxValue.CreateFromTensor("image_data", imageData),
			NamedOnnxValue.CreateFromTensor("field_data", fieldData)
		]);
		var output = results.First().AsTensor<float>();
		var (steps, classes) = (output.Dimensions[1], output.Dimensions[2]);

		var result = new float[batchSize][];
		for (var b = 0; b < batchSize; b++)
		{
			result[b] = new float[steps];
			for (var t = 0; t < steps; t++)
			{
				var best = 0;
				for (var c = 1; c < classes; c++)
					if (output[b, t, c] > output[b, t, best])
						best = c;
				// The last class counts as blank, and a step where it wins gives 0.
				result[b][t] = best == classes - 1 ? 0 : output[b, t, best];
			}
		}

		return result;
	}
}
