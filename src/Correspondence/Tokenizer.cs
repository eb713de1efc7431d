/*
 * Converts a list of words into model input ids with a SentencePiece model. Known ids are shifted
 * up by one, and unknown pieces are mapped to 3. The sequence is wrapped in the <s> and </s> ids,
 * and each token records the index of the word it came from, so per-token output can be mapped
 * back to words. The special tokens at both ends get a null word index.
 */
using Microsoft.ML.Tokenizers;

namespace Cyriren.AI.OCR.Correspondence {
    public class TokenizationResult
    {
        public required IReadOnlyList<int> InputIds { get; init; }
        public required IReadOnlyList<int> AttentionMask { get; init; }
        public required IReadOnlyList<int?> WordIds { get; init; }
    }

    public class Tokenizer
    {
        private readonly SentencePieceTokenizer _sentencePiece;
        private const string SPieceUnderline = "▁";
        private const int PadTokenId = 1;
        /// <summary>
        /// Added to every id that SentencePiece does not report as unknown.
        /// </summary>
        private readonly int _fairseqOffset = 1;

        private readonly Dictionary<string, int> _specialTokens = new()
        {
            {"<s>", 0},
            {"<pad>", 1},
            {"</s>", 2},
            {"<unk>", 3}
        };

        public Tokenizer(System.IO.Stream modelStream)
        {
            _sentencePiece = SentencePieceTokenizer.Create(modelStream, addBeginningOfSentence: false,
                addEndOfSentence: false);
        }

        /// <summary>
        /// For example, pieces ["▁Hel", "lo", "▁world"] join to "▁Hello▁world", which becomes
        /// "Hello world" after the replacement and trim.
        /// </summary>
        public string ConvertTokensToString(IEnumerable<string> tokens)
        {
            return string.Join("", tokens)
                .Replace(SPieceUnderline, " ")
                .Trim();
        }
        
        public TokenizationResult Tokenize(IReadOnlyList<string> text)
        {
            var inputTokens = new List<int>();
            var wordIdsList = new List<int?>();

            for (var i = 0; i < text.Count; i++)
            {
                // Empty or null words produce no tokens, so their index never appears in WordIds,
                // while later words keep their original indices.
                if (string.IsNullOrEmpty(text[i]))
                    continue;

                // For example, a SentencePiece id of 5 becomes 6, and the unknown id becomes 3,
                // the id of <unk>.
                var tempTokens = _sentencePiece
                    .EncodeToIds(text[i], considerPreTokenization: true, considerNormalization: true)
                    .Select(id => id == _sentencePiece.UnknownId ? _specialTokens["<unk>"] : id + _fairseqOffset)
                    .ToList();

                inputTokens.AddRange(tempTokens);

                // Every token produced from word i is tagged with i; a word split into three
                // pieces adds i three times.
                wordIdsList.AddRange(Enumerable.Repeat<int?>(i, tempTokens.Count));
            }

            // The start and end ids are added after all the words, so WordIds gets matching nulls
            // at both ends and stays aligned with InputIds.
            inputTokens.Insert(0, _specialTokens["<s>"]);
            inputTokens.Add(_specialTokens["</s>"]);

            wordIdsList.Insert(0, null);
            wordIdsList.Add(null);

            var attentionMask = inputTokens.Select(id => id != PadTokenId ? 1 : 0).ToList();

            return new TokenizationResult
            {
                InputIds = inputTokens,
                AttentionMask = attentionMask,
                WordIds = wordIdsList
            };
        }
    }
}
