/*
 * Picks, for a set of detected boxes, the stored document layout that fits them best and labels
 * each box with a field name from that layout. CategorizeDocument scales every pattern to the
 * image and scores it with ApplyPattern twice, once on the boxes as given and once on the boxes
 * rotated 180 degrees, then keeps the cheapest pattern and orientation. ApplyPattern places photo,
 * signature and stamp boxes first, then the two MRZ lines, then matches the remaining boxes to
 * text fields through LinearSumAssignment, which wraps the OR-Tools assignment solver.
 * AnyMrzDocumentApproximate is a separate path that needs only two MRZ boxes and decides
 * orientation by running a recognition model on the crops and on their rotated copies.
 */
using System.Collections.Generic;
using Microsoft.ML.OnnxRuntime;
using OpenCvSharp;
using Google.OrTools.Graph;
using System.Linq;
using System.Runtime.InteropServices;
using Cyriren.AI.OCR.FixDocuments.Mrz;

namespace Cyriren.AI.OCR.FixDocuments.Categorizer;

internal partial class FixDocumentCategorizer : IFixDocumentCategorizer
{
	/// <summary>
	/// Parsed once on first use and then shared by every call on this instance; positions are
	/// stored as fractions of the page.
	/// </summary>
	private readonly Lazy<IReadOnlyList<DocumentPattern>> _patterns;

	public FixDocumentCategorizer()
	{
		_patterns = new Lazy<IReadOnlyList<DocumentPattern>>(() => FixDocumentsPatternsParser.ParseCsv("patterns_rel.csv"));
	}

	/// <summary>
	/// Boxes are read as x, y, width and height in pixels at indices 0-3, with a detector class id
	/// at index 7. Returns null only when no pattern gives a cost below double.MaxValue, for
	/// example when the pattern list is empty.
	/// </summary>
	public CategorizedDocument CategorizeDocument(int[][] boxes, Mat image, bool debug)
	{
		var size = image.Size();
		var boxes180 = RotateBoxes180(boxes, size);
		var minCost = double.MaxValue;
		DocumentPattern? currentPattern = null;
		var result = new Dictionary<string, List<int[]>>();
		var flipNeeded = false;

		foreach (var pattern in _patterns.Value)
		{
			// Builds scaled copies rather than editing the cached fields, so the shared patterns
			// stay in relative units for later calls; for example, X = 0.1 on a 1000-pixel-wide
			// image becomes 100.
			var fields = pattern.Fields.Values
				.SelectMany(list => list.Select(x => new DocumentPatternField
				{
					Name = x.Name,
					Model = x.Model,
					ModelInfo = x.ModelInfo,
					Whitelist = x.Whitelist,
					GraphicField = x.GraphicField,
					Multirow = x.Multirow,
					Rotate = x.Rotate,
					X = x.X * image.Width,
					Y = x.Y * image.Height,
					W = x.W * image.Width,
					H = x.H * image.Height,
				}))
				.ToList();
			// Regroups the scaled copies by field name, giving ApplyPattern one list of candidate
			// positions per name.
			var categories = new Dictionary<string, List<DocumentPatternField>>();
			foreach (var field in fields)
			{
				categories.GetOrAdd(field.Name, _ => new List<DocumentPatternField>()).Add(field);
			}

			(Dictionary<string, List<int[]>> mapped, double cost) = ApplyPattern(boxes, categories);
			(Dictionary<string, List<int[]>> mapped180, double cost180) = ApplyPattern(boxes180, categories);
			var rotate = false;
			// The same scaled pattern is scored against the rotated boxes; the strict comparison
			// keeps the upright reading on a tie.
			if (cost180 < cost)
			{
				(mapped, cost) = (mapped180, cost180);
				rotate = true;
			}

			if (debug)
			{
				Console.WriteLine($"{pattern.Name} {cost}");
			}

			// Because the comparison is strict, the earliest pattern wins among equal costs.
			if (cost < minCost)
			{
				result = mapped;
				minCost = cost;
				currentPattern = pattern;
				flipNeeded = rotate;
			}
		}

		if (currentPattern == null)
		{
			return null;
		}

		if (debug)
		{
			// Drawing goes on a clone so the caller's image is left unchanged.
			using var markup = image.Clone();
			foreach (var category in result)
			{
				for (var i = 0; i < category.Value.Count; i++)
				{
					var box = category.Value[i];
					Cv2.Rectangle(markup, new Rect(box[0], box[1], box[2], box[3]), new Scalar(0, 0, 255), 2);
					Cv2.PutText(markup, category.Key, new Point(box[0], box[1]), HersheyFonts.HersheyComplex, 1.5, new Scalar(0, 100, 0));
				}
			}

			markup.SaveToDebugFolder("with_fields");
		}

		return new CategorizedDocument
		{
			Pattern = currentPattern,
			Boxes = result,
			Flip = flipNeeded,
		};
	}

	/// <summary>
	/// Yields the name of each group in which at least one field is marked multirow.
	/// </summary>
	private static IEnumerable<string> GetMultirowFields(Dictionary<string, List<DocumentPatternField>> fields)
	{
		foreach (var kvp in fields)
		{
			if (kvp.Value.Any(x => x.Multirow))
			{
				yield return kvp.Key;
			}
		}
	}

	/// <summary>
	/// Measures between centres, not corners; e.g. a box at (0,0,10,10) and a field at (20,0,10,10)
	/// have centres (5,5) and (25,5), giving 20.
	/// </summary>
	private static float EuclideanDistance(int[] box1, DocumentPatternField field)
	{
		var x1 = box1[0] + box1[2] / 2f;
		var y1 = box1[1] + box1[3] / 2f;
		var x2 = field.X + field.W / 2f;
		var y2 = field.Y + field.H / 2f;
		return (float)Math.Sqrt(Math.Pow(x1 - x2, 2) + Math.Pow(y1 - y2, 2));
	}

	/// <summary>
	/// A lower returned cost means a better fit. Works on copies of the box list and the field
	/// dictionary and removes entries as each stage consumes them, so later stages see only what is
	/// left.
	/// </summary>
	private static (Dictionary<string, List<int[]>>, double) ApplyPattern(int[][] boxes, Dictionary<string, List<DocumentPatternField>> fields)
	{
		var pointsMap = boxes.ToList();
		var fieldsMap = new Dictionary<string, List<DocumentPatternField>>(fields);
		var pointMapped = new Dictionary<string, List<int[]>>();
		// Maps the class id stored at box index 7 to a category name; an id outside 1-5 makes the
		// indexer throw KeyNotFoundException.
		var classMap = new Dictionary<int, string>()
		{
			[1] = "mrz",
			[2] = "photo",
			[3] = "signature",
			[4] = "stamp",
			[5] = "text",
		};
		var commonCategories = new List<string> { "photo", "signature", "stamp" };
		double cost = 0;
		foreach (var category in commonCategories)
		{
			// Each detected photo, signature or stamp that the pattern has no slot for adds 100 to
			// the cost, pushing such patterns down the ranking.
			if (!fieldsMap.ContainsKey(category))
			{
				for (var i = 0; i < pointsMap.Count; i++)
				{
					if (classMap[pointsMap[i][7]] == category)
					{
						pointsMap.RemoveAt(i);
						i--;
						cost += 100;
					}
				}

				continue;
			}

			var recPoints = pointsMap.Where(x => classMap[x[7]] == category).ToList();
			var field = fieldsMap[category];
			// The one-to-one case is scored directly by distance, without calling the solver.
			if (field.Count == 1 && recPoints.Count == 1)
			{
				cost += EuclideanDistance(recPoints[0], field[0]);
				pointsMap.Remove(recPoints[0]);
				pointMapped[category] = recPoints;
			}
			else if (field.Count > 1 || recPoints.Count > 1)
			{
				// With several slots or several boxes, the solver pairs them at the least total
				// distance. Boxes left on padding get -1 and are kept out of the result, but they
				// are still removed from the pool.
				if (recPoints.Count > 0)
				{
					var costMatrix = new float[recPoints.Count, field.Count];
					for (var i = 0; i < recPoints.Count; i++)
					{
						for (var j = 0; j < field.Count; j++)
						{
							costMatrix[i, j] = EuclideanDistance(recPoints[i], field[j]);
						}
					}

					(int[] assignments, double totalCost) = LinearSumAssignment(costMatrix);
					cost += totalCost;
					for (var i = 0; i < assignments.Length; i++)
					{
						if (assignments[i] != -1)
						{
							pointMapped.GetOrAdd(category, _ => new List<int[]>()).Add(recPoints[i]);
						}

						pointsMap.Remove(recPoints[i]);
					}
				}
			}

			fieldsMap.Remove(category);
		}

		// The pairing is used only when there are exactly two MRZ boxes and the pattern has mrz1;
		// the upper box by y becomes mrz1. In every case the MRZ boxes are then removed from the
		// pool, so they never reach the text matching.
		var mrzPoints = pointsMap.Where(x => classMap[x[7]] == "mrz").ToList();
		if (mrzPoints.Count == 2 && fieldsMap.ContainsKey("mrz1"))
		{
			mrzPoints.Sort((x, y) => x[1].CompareTo(y[1]));
			pointMapped["mrz1"] = new List<int[]> { mrzPoints[0] };
			pointMapped["mrz2"] = new List<int[]> { mrzPoints[1] };
			cost += EuclideanDistance(mrzPoints[0], fieldsMap["mrz1"][0]);
			cost += EuclideanDistance(mrzPoints[1], fieldsMap["mrz2"][0]);
		}

		// Removed even when left unfilled, so the text matching below never gets MRZ slots.
		fieldsMap.Remove("mrz1");
		fieldsMap.Remove("mrz2");

		for (var i = 0; i < mrzPoints.Count; i++)
		{
			pointsMap.Remove(mrzPoints[i]);
		}

		// Counts the boxes already placed by the earlier stages; it is used together with the
		// solver's count to normalise the cost.
		var nonMultirowMapped = pointMapped.Values.Select(x => x.Count).Sum();

		var multiRowFields = new HashSet<string>(GetMultirowFields(fields));

		var nonMultirowFields = fieldsMap
			.Where(kvp => !multiRowFields.Contains(kvp.Key))
			.Select(kvp => kvp.Key)
			.ToList();

		// Each non-multirow field gets one row and each multirow field three, so a multirow field
		// can take up to three boxes; the columns are the remaining boxes.
		var fieldsCostMatrix = new float[nonMultirowFields.Count + multiRowFields.Count * 3, pointsMap.Count];
		for (var i = 0; i < fieldsCostMatrix.GetLength(0); i++)
		{
			for (var j = 0; j < fieldsCostMatrix.GetLength(1); j++)
			{
				fieldsCostMatrix[i, j] = float.MaxValue;
			}
		}

		for (var i = 0; i < nonMultirowFields.Count; i++)
		{
			var fieldName = nonMultirowFields[i];
			for (var j = 0; j < pointsMap.Count; j++)
			{
				fieldsCostMatrix[i, j] = EuclideanDistance(pointsMap[j], fieldsMap[fieldName][0]);
			}
		}

		var multiRowsStart = 0;
		var multiRowsMap = new List<string>();
		foreach (var fieldName in multiRowFields)
		{
			// All three rows of a multirow field use that field's first position.
			var field = fieldsMap[fieldName][0];
			for (var toAdd = 0; toAdd < 3; toAdd++)
			{
				multiRowsMap.Add(fieldName);
				for (var j = 0; j < pointsMap.Count; j++)
				{
					fieldsCostMatrix[nonMultirowFields.Count + multiRowsStart, j] = EuclideanDistance(pointsMap[j], fieldsMap[fieldName][0]);
				}

				multiRowsStart += 1;
			}
		}

		(int[] pointAssignments, double fieldsCost) = LinearSumAssignment(Transpose(fieldsCostMatrix));
		// The matrix was transposed so that rows are boxes, so entry i of pointAssignments is the
		// field slot given to box i, or -1.
		var multiRowPointMapped = new Dictionary<string, List<int[]>>();
		for (var i = 0; i < pointAssignments.Length; i++)
		{
			var assignment = pointAssignments[i];
			if (assignment < 0)
			{
				continue;
			}

			// Slot indices below nonMultirowFields.Count are single-slot fields; higher indices
			// look up multiRowsMap, which holds each multirow field name once per slot.
			if (assignment < nonMultirowFields.Count)
			{
				var fieldName = nonMultirowFields[assignment];
				if (!pointMapped.ContainsKey(fieldName))
				{
					pointMapped[fieldName] = new List<int[]>();
				}

				pointMapped[fieldName].Add(pointsMap[i].ToArray());
			}
			else
			{
				var fieldName = multiRowsMap[assignment - nonMultirowFields.Count];
				if (!multiRowPointMapped.ContainsKey(fieldName))
				{
					multiRowPointMapped[fieldName] = new List<int[]>();
				}

				multiRowPointMapped[fieldName].Add(pointsMap[i].ToArray());
			}
		}

		// Sorts each multirow field's boxes from top to bottom by y, so the lines come out in
		// reading order.
		foreach (var kvp in multiRowPointMapped)
		{
			var key = kvp.Key;
			if (multiRowPointMapped.TryGetValue(key, out List<int[]> value))
			{
				multiRowPointMapped[key] = value.OrderBy(x => x[1]).ToList();
			}
		}

		// Overwrites any entry of the same name placed earlier.
		foreach (var kvp in multiRowPointMapped)
		{
			pointMapped[kvp.Key] = kvp.Value;
		}

		cost = fieldsCost + cost;
		// Max(1, ...) keeps the divisor positive when the solver placed nothing.
		var totalMapped = Math.Max(1, pointAssignments.Where(x => x >= 0).Count());

		// The cost first becomes the average per placed box. It is then divided by the share of
		// placed boxes relative to the larger of the pattern's field-name count and the box count.
		// Example: a total of 500 with 4 solver-placed boxes plus 1 earlier gives 100; if the
		// larger count is 10 the share is 0.5, so the cost is 200. This penalises patterns that
		// leave many boxes or fields unmatched.
		cost /= totalMapped + nonMultirowMapped;
		cost /= (totalMapped + nonMultirowMapped) / (double)Math.Max(fields.Count, boxes.Length);

		return (pointMapped, cost);
	}

	/// <summary>
	/// Swaps rows and columns into a new array; the input is not changed.
	/// </summary>
	static float[,] Transpose(float[,] matrix)
	{
		var rows = matrix.GetLength(0);
		var cols = matrix.GetLength(1);
		var transposedMatrix = new float[cols, rows];

		for (var i = 0; i < rows; i++)
		{
			for (var j = 0; j < cols; j++)
			{
				transposedMatrix[j, i] = matrix[i, j];
			}
		}

		return transposedMatrix;
	}

	/// <summary>
	/// Solves the assignment for a possibly non-square matrix by padding it to a square. Costs are
	/// scaled by 100 and truncated to long, because the solver takes integer arc costs. Padded arcs
	/// cost ten times the largest real cost, so real pairs are preferred. Returns, per row, the
	/// chosen column or -1 when the row landed on padding, plus the sum of the unscaled float costs
	/// of the real pairs.
	/// </summary>
	private static (int[], double) LinearSumAssignment(float[,] costs)
	{
		var rows = costs.GetLength(0);
		var cols = costs.GetLength(1);
		var solver = new LinearSumAssignment();
		long maxCost = 0;
		for (var i = 0; i < rows; i++)
		{
			for (var j = 0; j < cols; j++)
			{
				var v = (long)(costs[i, j] * 100);
				if (v > maxCost)
				{
					maxCost = v;
				}
			}
		}

		for (var i = 0; i < Math.Max(rows, cols); i++)
		{
			for (var j = 0; j < Math.Max(rows, cols); j++)
			{
				if (i < rows && j < cols)
				{
					var v = (long)(costs[i, j] * 100);
					solver.AddArcWithCost(i, j, v);
				}
				else
				{
					solver.AddArcWithCost(i, j, maxCost * 10);
				}
			}
		}

		var status = solver.Solve();
		if (status != Google.OrTools.Graph.LinearSumAssignment.Status.OPTIMAL)
		{
			throw new InvalidOperationException($"Не удалось найти оптимальное решение. Статус: {status}");
		}

		var assignments = new int[rows];
		for (var i = 0; i < rows; i++)
		{
			// A mate at or beyond cols is a padding column.
			if (solver.RightMate(i) >= cols)
			{
				assignments[i] = -1;
			}
			else
			{
				assignments[i] = solver.RightMate(i);
			}
		}

		double totalCost = 0;
		for (var i = 0; i < rows; i++)
		{
			if (assignments[i] != -1)
			{ // -1 means not assigned
				totalCost += costs[i, assignments[i]];
			}
		}

		return (assignments, totalCost);
	}

	/// <summary>
	///     Rotates bounding boxes 180 degrees relative to the given image size.
	/// </summary>
	/// <param name="boxes">List of bounding boxes in format [x, y, width, height]</param>
	/// <param name="size">Image size (Width, Height)</param>
	/// <returns>Rotated boxes in the same format [x, y, width, height]</returns>
	private static int[][] RotateBoxes180(int[][] boxes, Size size)
	{
		var imageWidth = size.Width;
		var imageHeight = size.Height;
		// Only x and y are replaced below; width, height and any further entries such as the class
		// id are kept from the clone. Example: on a 1000x600 image, a box (100,50,200,40) becomes
		// (700,510,200,40).
		var rotatedBoxes = boxes.DeepClone();
		for (var i = 0; i < boxes.Length; i++)
		{
			var x = boxes[i][0];
			var y = boxes[i][1];
			var width = boxes[i][2];
			var height = boxes[i][3];

			var newX = imageWidth - x - width;
			var newY = imageHeight - y - height;

			rotatedBoxes[i][0] = newX;
			rotatedBoxes[i][1] = newY;
		}

		return rotatedBoxes;
	}
	/// <summary>
	/// Returns null unless exactly two boxes have class id 0 in this method's own numbering.
	/// Otherwise it returns a named tuple with mrz1 as the upper box and mrz2 as the lower box by
	/// y, taken after any rotation, and with Flip from MrzFlipCheck. Both dictionaries must hold
	/// the key mrz_recognition_model, and boxClasses is read in step with boxes.
	/// </summary>
	public static object? AnyMrzDocumentApproximate(
		Mat segment,
		List<int[]> boxes,
		List<int> boxClasses,
		Dictionary<string, Lazy<InferenceSession>> models,
		Dictionary<string, RecognitionParametersConfig> modelsParameters)
	{
		var classNames = new Dictionary<int, string>
		{
			{ 0, "mrz" },
			{ 1, "photo" },
			{ 2, "signature" },
			{ 3, "stamp" },
			{ 4, "text" }
		};

		var mrzBoxes = new List<int[]>();
		for (var i = 0; i < boxes.Count; i++)
		{
			if (classNames.TryGetValue(boxClasses[i], out var className) && className == "mrz")
			{
				mrzBoxes.Add(boxes[i]);
			}
		}
		if (mrzBoxes.Count != 2)
		{
			return null;
		}

		var flipDocument = MrzFlipCheck(
			segment,
			mrzBoxes,
			models["mrz_recognition_model"],
			modelsParameters["mrz_recognition_model"]);

		if (flipDocument)
		{
			// This overload takes height first, then width.
			var shape = new[] { segment.Height, segment.Width };
			mrzBoxes = RotateBoxes180(mrzBoxes, shape).ToList();
		}

		return (
			MrzBoxes: new Dictionary<string, List<int[]>>
			{
				["mrz1"] = new List<int[]> { mrzBoxes.OrderBy(b => b[1]).First() },
				["mrz2"] = new List<int[]> { mrzBoxes.OrderByDescending(b => b[1]).First() }
			},
			TopX: 0,
			Category: "unknown_with_mrz",
			FlipDocument: 0,
			Flip: flipDocument
		);
	}

	/// <summary>
	/// Decides whether the page is upside down by comparing the recognition output for each MRZ
	/// crop with the output for its 180-degree rotated copy.
	/// </summary>
	private static bool MrzFlipCheck(
		Mat image,
		List<int[]> mrzBoxes,
		Lazy<InferenceSession> mrzRecognitionModel,
		RecognitionParametersConfig modelParameters)
	{
		if (mrzBoxes.Count == 0)
			return false;
		var mrzParts = new List<Mat>();
		foreach (var box in mrzBoxes)
		{
			var x = box[0];
			var y = box[1];
			var w = box[2];
			var h = box[3];
			// Each crop is a view into image, so every box must lie inside it.
			var part = new Mat(image, new Rect(x, y, w, h));
			mrzParts.Add(part);
		}

		var flippedParts = new List<Mat>();
		foreach (var part in mrzParts)
		{
			var flipped = part.Clone();
			// FlipMode.XY flips both axes, which is a 180-degree rotation.
			Cv2.Flip(flipped, flipped, FlipMode.XY);
			flippedParts.Add(flipped);
		}

		// The batch holds all originals first, then all rotated copies in the same order, so item
		// i pairs with item i + N.
		mrzParts.AddRange(flippedParts);

		var imgInputs = new List<float[]>();
		foreach (var part in mrzParts)
		{
			var pre = PreprocessImage(part, modelParameters.InputShape, "corner", 0, 1, 2);
			imgInputs.Add(pre);
			part.Dispose();
		}

		// The preprocessed crops are concatenated into one flat buffer, with a batch size of 2N.
		var flatInput = imgInputs.SelectMany(x => x).ToArray();
		var batchSize = mrzParts.Count;

		var result = RunRecognitionModel(mrzRecognitionModel.Value, flatInput, batchSize);
		// The two halves of the output, named sums and stds here, line up with the original and
		// rotated halves of the batch.
		var halfLen = result.Length / 2;

		var sums = result.Take(halfLen).ToArray();
		var stds = result.Skip(halfLen).Take(halfLen).ToArray();
		var zeroSumIndices = new List<int>();
		for (var i = 0; i < sums.Length; i++)
		{
			if (sums[i].All(x => x == 0))
			{
				zeroSumIndices.Add(i);
			}
		}

		var zeroStdIndices = new List<int>();
		for (var i = 0; i < stds.Length; i++)
		{
			if (stds[i].All(x => x == 0))
			{
				zeroStdIndices.Add(i);
			}
		}

		// An output that is all zero in either half is removed together with its partner, so the
		// pairs stay aligned.
		var toDelIdx = new HashSet<int>();
		foreach (var idx in zeroSumIndices)
		{
			toDelIdx.Add(idx);
			toDelIdx.Add(idx + sums.Length);
		}

		foreach (var idx in zeroStdIndices)
		{
			toDelIdx.Add(idx + halfLen);
			toDelIdx.Add(idx);
		}

		var filteredResult = new List<float[]>();
		for (var i = 0; i < result.Length; i++)
		{
			if (!toDelIdx.Contains(i))
			{
				filteredResult.Add(result[i]);
			}
		}

		var stdResults = new List<float>();
		foreach (var tensor in filteredResult)
		{
			// Zeros are excluded before taking the standard deviation; an output with no non-zero
			// values scores 0.
			var values = tensor.Select((value, index) => new { value, index })
				.Where(x => x.value != 0)
				.Select(x => x.value)
				.ToArray();
			if (values.Length > 0)
			{
				var stdVal = CalculateStdDev(values);
				stdResults.Add(stdVal);
			}
			else
			{
				stdResults.Add(0);
			}
		}

		var half = stdResults.Count / 2;
		float flippedVotes = 0;
		for (var i = 0; i < half; i++)
		{
			var val1 = stdResults[i];
			var val2 = stdResults[i + half];
			// Counts the pairs in which the first-half output, from the crop as given, has the
			// larger spread.
			flippedVotes += val1 > val2 ? 1 : 0;
		}

		// Needs a strict majority: 1 vote out of 2 gives 0.5, which is false. With no pairs left,
		// the float division 0/0 is NaN and the comparison is false.
		return (flippedVotes / half) > 0.5f;
	}

	private static IEnumerable<int[]> RotateBoxes180(List<int[]> boxes, int[] shape)
	{
		var height = shape[0];
		var width = shape[1];
		foreach (var box in boxes)
		{
			var x = box[0];
			var y = box[1];
			var bw = box[2];
			var bh = box[3];
			var newX = width - x - bw;
			var newY = height - y - bh;
			yield return new[] { newX, newY, bw, bh };
		}
	}

	/// <summary>
	/// Population standard deviation, dividing by the count; e.g. the values 1 and 3 give a mean of
	/// 2 and a result of 1.
	/// </summary>
	private static float CalculateStdDev(float[] values)
	{
		if (values.Length == 0) { return 0; }
		var avg = values.Average();
		return (float)Math.Sqrt(values.Sum(v => (v - avg) * (v - avg)) / values.Length);
	}
}
