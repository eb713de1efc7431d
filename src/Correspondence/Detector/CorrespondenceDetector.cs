/*
 * Decides whether a list of words is correspondence: it joins them into one text, encodes it as
 * vocabulary counts and asks a Naive Bayes classifier for a label, and only the label "1" means
 * yes. The encoder and classifier are built together from a JSON resource, on first use, and then
 * reused. The config supplies the vocabulary, the stopwords, and the classifier's labels, priors
 * and per-class word probabilities, so no training happens here.
 */
using System.Text.Json;

namespace Cyriren.AI.OCR.Correspondence.Detector {
    class CorrespondenceDetector
    {
        private readonly Lazy<CorrespondenceDetectorModelContainer> _model;
        private readonly JsonSerializerOptions _jsonOptions;

        public CorrespondenceDetector()
        {
            // The factory runs on the first access to Value, after the constructor has finished,
            // so it can safely use _jsonOptions even though that field is assigned below. By
            // default, Lazy also ensures the factory runs only once across threads.
            _model = new Lazy<CorrespondenceDetectorModelContainer>(() => PrepareLetterClassifierPipeline("Resources/detector_config.json"));
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
        }

        public bool CheckCorrespondence(IReadOnlyList<string> words)
        {
            var text = string.Join(" ", words);
            var bow = _model.Value.Bow;
            var data = bow.EncodeCorpus([text]);
            var nbClf = _model.Value.NbClf; 
            // Predict returns one label per encoded document; exactly one text was encoded, so
            // index 0 is its label.
            var predicted = nbClf.Predict(data)[0];

            return predicted == "1";
        }
        
        private CorrespondenceDetectorModelContainer PrepareLetterClassifierPipeline(string configPath)
        {
            using var configStream = GetType().GetResourceStream(configPath);

            var config = JsonSerializer.Deserialize<CorrespondenceDetectorConfig>(configStream, _jsonOptions);

            // Deserialize returns null when the JSON is the literal null; a missing required
            // member throws during deserialization instead.
            if (config == null)
                throw new Exception("Не удалось прочитать конфигурацию детектора корреспонденции.");

            var vocab = config.Vocab;
            var stopwords = config.Stopwords;
            

            var bow = new BagOfWords(maxFeatures: config.Nb_clf.Num_features, vocabulary: vocab, stopwords: stopwords);

            var nbClf = new MultinomialNaiveBayes
            {
                NumFeatures = config.Nb_clf.Num_features,
                UniqueClasses = config.Nb_clf.Unique_classes.Select(x => x.ToString()).ToList(),
                PriorProbabilities = config.Nb_clf.Prior_probs,
                ConditionalProbabilities = config.Nb_clf.Cond_probs
            };
            
            return new CorrespondenceDetectorModelContainer() { Bow = bow, NbClf = nbClf };
        }
    }
    
    /// <summary>
    /// Mirrors the JSON config. Cond_probs must hold one row per entry of Unique_classes, in the
    /// same order, and each row must be as long as Vocab.
    /// </summary>
    class CorrespondenceDetectorConfig
    {
        public required NbConfig Nb_clf { get; init; }
        public required List<string> Stopwords { get; init; }
        public required List<string> Vocab { get; init; }
        
        internal class NbConfig
        {
            public int Num_features { get; set; }
            public required List<int> Unique_classes { get; init;}
            public required Dictionary<string, double> Prior_probs { get; init;}
            public required List<List<double>> Cond_probs { get; init;}
        }
    }
    
    /// <summary>
    /// Bundles the encoder and the classifier so that the single Lazy builds and caches both at
    /// once.
    /// </summary>
    class CorrespondenceDetectorModelContainer
    {
        public required BagOfWords Bow { get; init; }
        public required MultinomialNaiveBayes NbClf { get; init; }
    }
}
