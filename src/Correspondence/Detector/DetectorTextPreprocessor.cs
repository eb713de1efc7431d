using System.Text.RegularExpressions;

namespace Cyriren.AI.OCR.Correspondence.Detector {
    /// <summary>
    /// Подготовка текста для детектора корреспонденции
    /// </summary>
    static class DetectorTextPreprocessor
    {
        /// <summary>
        /// Разбить текст на слова в нижнем регистре без стоп-слов
        /// </summary>
        public static List<string> PrepareText(string text, List<string> stopwords)
        {
            // Lowercasing comes first, so stopwords must be lowercase to match. \w+ keeps digits
            // and underscores and splits on everything else.
            return Regex.Matches(text.ToLowerInvariant(), @"\w+")
                .Select(m => m.Value)
                .Where(w => !stopwords.Contains(w))
                .ToList();
        }
    }
}
