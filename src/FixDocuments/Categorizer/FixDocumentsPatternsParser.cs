/*
 * Loads document layouts from an embedded CSV resource and groups its rows into patterns. Each row
 * is one field. Rows sharing doctype and version form one pattern, whose foldable and vertical
 * flags come from the first such row. Patterns keep the order in which they first appear, and
 * fields are grouped under their category name.
 */
using System.Globalization;

namespace Cyriren.AI.OCR.FixDocuments.Categorizer;

internal class FixDocumentsPatternsParser
{
	/// <summary>
	/// Values may not contain commas, since lines are split on every comma with no quote handling.
	/// </summary>
	internal static IReadOnlyList<DocumentPattern> ParseCsv(string filePath)
	{
		var data = typeof(FixDocumentsPatternsParser).GetResourceStream("Resources/" + filePath);
		var patterns = new List<DocumentPattern>();
		var patternDict = new Dictionary<string, DocumentPattern>();
		using var reader = new StreamReader(data);
		var headerLine = reader.ReadLine();
		// An empty resource yields an empty list.
		if (headerLine == null) return patterns;
		string[] headers = headerLine.Split(',');
		while (!reader.EndOfStream)
		{
			string? line = reader.ReadLine();
			if (string.IsNullOrWhiteSpace(line))
			{
				continue;
			}

			string[] values = line.Split(',');
			var row = new Dictionary<string, string>();
			// Columns are matched by header position; a row with fewer values than headers throws
			// IndexOutOfRangeException, and extra values are ignored.
			for (var i = 0; i < headers.Length; i++)
			{
				row[headers[i]] = values[i];
			}

			var doctype = row["doctype"];
			var version = row["version"];
			var category = row["category"];
			var model = row["model"];
			var modelInfo = row["model_info"];
			var whitelist = row["whitelist"];
			// bool.Parse accepts True or False in any letter case and throws on anything else,
			// including 1 and 0.
			var isFoldable = bool.Parse(row["is_foldable"]);
			var graphicField = bool.Parse(row["graphic_field"]);
			var multirow = bool.Parse(row["multirow"]);
			var rotate = bool.Parse(row["rotate"]);
			// The invariant culture makes a dot the decimal separator whatever the machine locale.
			var x = float.Parse(row["x"], CultureInfo.InvariantCulture);
			var y = float.Parse(row["y"], CultureInfo.InvariantCulture);
			var w = float.Parse(row["w"], CultureInfo.InvariantCulture);
			var h = float.Parse(row["h"], CultureInfo.InvariantCulture);
			var isVertical = bool.Parse(row["vertical"]);
			string patternKey = string.Concat(doctype, "_", version);
			// Later rows of an existing pattern only add fields; their is_foldable and vertical
			// values are not applied to the pattern.
			if (!patternDict.ContainsKey(patternKey))
			{
				patternDict[patternKey] = new DocumentPattern
				{
					Name = doctype,
					Version = version,
					IsFoldable = isFoldable,
					Vertical = isVertical
				};
				patterns.Add(patternDict[patternKey]);
			}

			var field = new DocumentPatternField
			{
				Name = category,
				Model = model,
				ModelInfo = modelInfo,
				Whitelist = whitelist,
				GraphicField = graphicField,
				Multirow = multirow,
				Rotate = rotate,
				X = x,
				Y = y,
				W = w,
				H = h
			};
			patternDict[patternKey].Fields.GetOrAdd(category, _ => new List<DocumentPatternField>()).Add(field);
		}

		return patterns;
	}
}
