/*
 * Turns each document into a vector of counts, one per vocabulary entry in vocabulary order, after
 * running it and the stopword list through the shared text preprocessor.
 */
namespace Cyriren.AI.OCR.Correspondence.Detector {
    class BagOfWords(int maxFeatures, List<string> vocabulary = null, List<string> stopwords = null)
    {
        private int _maxFeatures = maxFeatures;
        private List<string> _vocabulary = vocabulary ?? [];
        private readonly List<string> _stopwords = stopwords ?? [];

        public List<List<int>> EncodeCorpus(List<string> corpus)
        {
            var data = new List<List<int>>();
            foreach (var doc in corpus)
            {
                var tokens = DetectorTextPreprocessor.PrepareText(doc, this._stopwords);
                // Counting per vocabulary entry keeps every vector exactly as long as the
                // vocabulary and drops tokens outside it. For example, vocabulary [a, b] and
                // tokens [b, b, c] give [0, 2].
                var counts = this._vocabulary
                    .Select(v => tokens.Count(t => t == v))
                    .ToList();
                data.Add(counts);
            }

            return data;
        }
    }
}
