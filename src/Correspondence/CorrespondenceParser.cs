using System.Collections.Frozen;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using Cyriren.AI.OCR.Correspondence.Detector;

namespace Cyriren.AI.OCR.Correspondence;

/// <summary>
/// Parses a business letter. The first page's words feed a letter detector and the NER model, and
/// the whole document is OCR'd only once the detector accepts the page.
/// </summary>
internal class CorrespondenceParser : ICorrespondenceParser
{
    readonly IOcrServices _ocr;
    readonly IImagesLoader _imagesLoader;
    readonly Tokenizer _tokenizer;
    readonly NerProcessor _nerProcessor;

    /// <summary>
    /// Maps a model class index to a BIO tag, so the order must match the NER model's output
    /// classes. Index 0 ("O") also tags words that yielded no tokens.
    /// </summary>
    static readonly Dictionary<int, string> _nerTypesMap = new()
    {
        { 0, "O" },
        { 1, "B-ORG" },
        { 2, "I-ORG" },
        { 3, "B-JT" },
        { 4, "I-JT" },
        { 5, "B-MAIL" },
        { 6, "I-MAIL" },
        { 7, "B-SND" },
        { 8, "I-SND" },
        { 9, "B-EXR" },
        { 10, "I-EXR" },
        { 11, "B-ADR" },
        { 12, "I-ADR" },
        { 13, "B-MN" },
        { 14, "I-MN" },
        { 15, "B-PHN" },
        { 16, "I-PHN" },
        { 17, "B-DS" },
        { 18, "I-DS" },
        { 19, "B-LOC" },
        { 20, "I-LOC" },
        { 21, "B-INN" },
        { 22, "I-INN" },
        { 23, "B-KPP" },
        { 24, "I-KPP" }
    };

    /// <summary>
    /// Windows overlap by 100 tokens, so each window starts 412 tokens after the previous one.
    /// </summary>
    const int _windowSize = 512;
    const int _overlap = 100;

    readonly CorrespondenceParserConfig _config;
    readonly Lazy<NerModel> _nerModel;
    readonly CorrespondenceDetector _correspondenceDetector;

    public CorrespondenceParser(IOcrServices ocrServices, IImagesLoader imagesLoader,
        CorrespondenceParserConfig? config = null)
    {
        _ocr = ocrServices;
        _imagesLoader = imagesLoader;

        var sentencePieceStream =
            GetType().GetResourceStream("Resources/sentencepiece.bpe.model");
        _tokenizer = new Tokenizer(sentencePieceStream);

        _nerProcessor = new NerProcessor();

        _config = config ?? new CorrespondenceParserConfig();
        // Lazy, so the ONNX session is created only when a page first passes the detector.
        _nerModel = new Lazy<NerModel>(() => new NerModel(_config.NerModel));

        _correspondenceDetector = new CorrespondenceDetector();
    }

    public Correspondence? ParseDocument(byte[] documentData)
    {
        var images = _imagesLoader.GetImages(documentData);
        return InternalParseDocument(images);
    }

    public Correspondence? ParseDocument(Stream documentStream)
    {
        var images = _imagesLoader.GetImages(documentStream);
        return InternalParseDocument(images);
    }

    public Correspondence? ParseDocument(string filePath)
    {
        var images = _imagesLoader.GetImages(filePath);
        return InternalParseDocument(images);
    }

    Correspondence? InternalParseDocument(IEnumerable<Mat> images)
    {
        List<ITextBlock> words = [];

        // First throws if the loader returns no images. Only the first page is used for detection
        // and entity tagging.
        words.AddRange(_ocr.RecognizeSegments(images.First()));
        var wordsStrs = words.Select(x => x.Text).ToList();

        if (!_correspondenceDetector.CheckCorrespondence(wordsStrs))
            return null;

        var document = _ocr.RecognizeDocument(images);

        var (sampleInputIds, sampleAttentionMask, tokenizedWordsAndWordIds, lastTrimmedWindowResidue) =
            PrepareInput(wordsStrs);

        var nerModel = _nerModel.Value;
        // Every row is exactly 512 long because PrepareInput pads the last window.
        DenseTensor<long> inputIdsTensor = new DenseTensor<long>([sampleInputIds.Count(), _windowSize]);
        for (int i = 0; i < sampleInputIds.Count; i++)
        for (int j = 0; j < sampleInputIds[i].Count; j++)
            inputIdsTensor[i, j] = sampleInputIds[i][j];

        DenseTensor<long> attentionMaskTensor = new DenseTensor<long>([sampleAttentionMask.Count(), _windowSize]);
        for (int i = 0; i < sampleAttentionMask.Count; i++)
        for (int j = 0; j < sampleAttentionMask[i].Count; j++)
            attentionMaskTensor[i, j] = sampleAttentionMask[i][j];

        var logits = nerModel.ExtractNerLogits(inputIdsTensor, attentionMaskTensor);

        // Holds [window, position, 0]. The loop yields one class index per token, flattened window
        // after window.
        int[] maxLogitsIndex = new int[3];
        List<int> nerResults = new();

        for (int i = 0; i < logits.Dimensions[0]; i++)
        {
            maxLogitsIndex[0] = i;
            for (int j = 0; j < logits.Dimensions[1]; j++)
            {
                maxLogitsIndex[1] = j;
                var maxIdx = logits.Argmax(2, maxLogitsIndex);
                nerResults.Add(maxIdx);
            }
        }

        // Drops the predictions for the last window's padding. Example: 3 windows with residue 300
        // give 1536 predictions; 212 are removed, leaving 1324.
        nerResults = nerResults.Take(nerResults.Count - (_windowSize - lastTrimmedWindowResidue)).ToList();

        // Each later window repeats the previous window's last 100 tokens. Removing its first 100
        // predictions keeps the earlier window's tags for those tokens. After earlier removals,
        // window i starts at 512 + 412·(i−1), e.g. 924 for i = 2. Afterwards nerResults lines up
        // one-to-one with the token ids.
        for (int i = 1; i < sampleInputIds.Count; i++)
        {
            for (int j = 0; j < _overlap; j++)
                nerResults.RemoveAt(_windowSize + _windowSize * (i - 1) - _overlap * (i - 1));
        }

        List<string> wordNers = [];
        int currWordId = -1;
        // Only a word's first token decides its tag; its further subword tokens are skipped.
        for (int i = 0; i < tokenizedWordsAndWordIds.WordIds.Count; i++)
        {
            // A null word id marks a token outside any word; resetting lets the next word start
            // fresh.
            if (tokenizedWordsAndWordIds.WordIds[i] == null)
                currWordId = -1;
            else if (tokenizedWordsAndWordIds.WordIds[i] != currWordId)
            {
                // Example: previous word 3 and next word 6 means words 4 and 5 get "O".
                if (currWordId != tokenizedWordsAndWordIds.WordIds[i].Value - 1)
                    for (int j = currWordId + 1; j < tokenizedWordsAndWordIds.WordIds[i].Value; j++)
                        wordNers.Add(_nerTypesMap[0]);

                wordNers.Add(_nerTypesMap[nerResults[i]]); // после пропущенных слов без токенов, чтобы теги не сдвигались

                currWordId = tokenizedWordsAndWordIds.WordIds[i].Value;
            }
        }

        // Runs before postprocessing and mutates wordsStrs in place, keeping words and tags the
        // same length.
        SplitInnKpp(wordsStrs, wordNers);

        var result = _nerProcessor.PostprocessResults(wordsStrs.ToList(), wordNers);
        result.RecognizedDocument = document;

        return result;
    }

    private static void SplitInnKpp(List<string> words, List<string> wordNers)
    {
        for (int i = 0; i < words.Count; i++)
        {
            // Length > 2 excludes "O", and Substring(2) drops the B-/I- prefix, so both B-INN and
            // I-INN words are split.
            if (wordNers[i].Length > 2 && wordNers[i].Substring(2) == "INN" && words[i].Contains('/'))
            {
                var ind = words[i].IndexOf('/');

                // Example: "1234/5678" becomes "1234" (INN tag kept) followed by "5678" tagged
                // B-KPP. Only the first '/' splits.
                words.Insert(i + 1, words[i].Substring(ind + 1));
                words[i] = words[i].Substring(0, ind);

                wordNers.Insert(i + 1, "B-KPP");

                // Skips the inserted KPP word.
                i++;
            }
        }
    }

    public (List<List<int>> sampleInputIds, List<List<int>> sampleAttentionMask, TokenizationResult
            tokenizedWordsAndWordIds,
            int lastTrimmedWindowResidue)
        PrepareInput(List<string> inputWords, int windowSize = _windowSize,
            int overlap = _overlap)
    {
        // Trimming applies only to this copy; the caller's list keeps its words unchanged.
        inputWords = inputWords.Select(word => word.Trim()).ToList();

        var tokenized = _tokenizer.Tokenize(inputWords);

        List<List<int>> sampleInputIds = new();
        List<List<int>> sampleAttentionMask = new();

        int sliceStartToken = 0;
        int slideAmount = windowSize - overlap;
        int length = tokenized.InputIds.Count;
        int lastTrimmedWindowResidue = 0;
        // The strict '>' sends an exact remaining windowSize into the residue branch. The residue
        // is therefore 1..windowSize whenever there are tokens, and 0 when there are none.
        // Example: 1000 tokens give windows at 0 and 412, then a residue of 176 from 824, padded
        // by 336.
        while (length - sliceStartToken > windowSize)
        {
            sampleInputIds.Add(tokenized.InputIds.GetRange(sliceStartToken, windowSize).ToList());
            sampleAttentionMask.Add(tokenized.AttentionMask.GetRange(sliceStartToken, windowSize).ToList());
            sliceStartToken += slideAmount;
        }

        if (length - sliceStartToken > 0)
        {
            lastTrimmedWindowResidue = length - sliceStartToken;
            // Padding uses id 1 with mask 0, so the model ignores those positions.
            var residueInputIds = PadList(tokenized.InputIds.Skip(sliceStartToken).ToList(), windowSize, 1);
            var residueAttentionMask = PadList(tokenized.AttentionMask.Skip(sliceStartToken).ToList(), windowSize, 0);

            sampleInputIds.Add(residueInputIds);
            sampleAttentionMask.Add(residueAttentionMask);
        }


        return (sampleInputIds, sampleAttentionMask, tokenized, lastTrimmedWindowResidue);


        // Copies the list. A list already longer than the target is returned unshortened.
        static List<int> PadList(List<int> list, int targetLength, int padValue)
        {
            var res = new List<int>(list);

            while (res.Count < targetLength)
            {
                res.Add(padValue);
            }

            return res;
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // The parser disposes the injected OCR service, so that service can't be reused
        // afterwards.
        _ocr.Dispose();
        // Checking IsValueCreated avoids loading the model just to dispose it.
        if (_nerModel.IsValueCreated)
            _nerModel.Value.Dispose();
    }
}
