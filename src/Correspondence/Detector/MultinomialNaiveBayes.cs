/*
 * Multinomial Naive Bayes over word-count vectors. Fit estimates class priors and smoothed
 * per-class feature probabilities from labelled vectors. Predict picks, for each vector, the class
 * with the largest log prior plus count-weighted log probabilities. The properties can also be set
 * directly without Fit. In that case Predict needs PriorProbabilities keyed by every label in
 * UniqueClasses, and one ConditionalProbabilities row per class, in the same order.
 */
namespace Cyriren.AI.OCR.Correspondence.Detector {
    class MultinomialNaiveBayes
    {
        public double Alpha { get; set; } = 1.0;
        public Dictionary<string, double> PriorProbabilities { get; set; } = [];
        public int NumFeatures { get; set; }
        public List<string> UniqueClasses { get; set; } = [];
        public List<List<double>> ConditionalProbabilities { get; set; } = [];

        public void Fit(List<List<int>> X, List<string> y)
        {
            this.UniqueClasses = y.Distinct().ToList();
            // The feature count comes from the first row, so X must be non-empty and every row at
            // least this long.
            this.NumFeatures = X[0].Count;

            // Априорные вероятности классов
            foreach (var cls in this.UniqueClasses)
            {
                // For example, y = ["1", "0", "1"] gives the prior 2/3 for "1" and 1/3 for "0".
                this.PriorProbabilities[cls] = y.Count(cl => cl == cls) / (double)y.Count;
            }

            // Условные вероятности P(word | class)
            this.ConditionalProbabilities = new List<List<double>>();
            for (var i = 0; i < this.UniqueClasses.Count; i++)
            {
                var cls = this.UniqueClasses[i];
                var docsOfClass = X.Where((_, idx) => y[idx] == cls).ToList();

                var featureCounts = new double[this.NumFeatures];
                foreach (var doc in docsOfClass)
                {
                    for (var j = 0; j < this.NumFeatures; j++)
                    {
                        featureCounts[j] += doc[j];
                    }
                }

                var totalCount = featureCounts.Sum();
                var probs = new List<double>();
                for (var j = 0; j < this.NumFeatures; j++)
                {
                    // Add-alpha smoothing keeps every probability positive, so its log stays
                    // finite. For example, with counts [3, 0] and alpha 1, the probabilities are
                    // (3+1)/(3+2) = 0.8 and (0+1)/5 = 0.2.
                    var p_j = (featureCounts[j] + this.Alpha) / (totalCount + this.Alpha * this.NumFeatures);
                    probs.Add(p_j);
                }

                this.ConditionalProbabilities.Add(probs);
            }
        }

        public List<string> Predict(List<List<int>> X)
        {
            var preds = new List<string>();

            foreach (var doc in X)
            {
                var classProbs = new List<double>();

                foreach (var cls in this.UniqueClasses)
                {
                    // Summing logs instead of multiplying probabilities avoids underflow on long
                    // documents.
                    var prior = Math.Log(this.PriorProbabilities[cls]);

                    var likelihood = 0.0;
                    // Zero-count features add nothing; each present feature adds its count times
                    // the log of its probability, read from the row at the class's position in
                    // UniqueClasses.
                    for (var i = 0; i < doc.Count; i++)
                    {
                        // Источник:
                        // https://medium.com/dev-genius/naive-bayes-text-classification-from-scratch-using-python-a21e3d196722
                        if (doc[i] > 0)
                            likelihood += doc[i] * Math.Log(this.ConditionalProbabilities[this.UniqueClasses.IndexOf(cls)][i]);
                    }

                    // Источник:
                    // https://onlinelibrary.wiley.com/doi/10.1155/2022/1670134
                    classProbs.Add(prior + likelihood);
                }

                // On a tie, IndexOf returns the first maximum, so the earlier class in
                // UniqueClasses wins.
                var argmax = classProbs.IndexOf(classProbs.Max());
                preds.Add(this.UniqueClasses[argmax]);
            }

            return preds;
        }
    }
}
