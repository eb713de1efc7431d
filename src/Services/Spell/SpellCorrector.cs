/*
 * Corrects words in a text fragment with the n-gram LangModel, which loads lazily on first use
 * together with two caches of deletion variants of every vocabulary word. For each token,
 * candidates come first from a search of single edits checked against the vocabulary or, when that
 * finds none, from a deletion-based lookup through the caches. Candidates are cut to the most
 * frequent, scored by the model over up to two neighbours on each side, and adjusted when they
 * differ from the input, and the best one replaces the token. FixFragment then rebuilds the
 * original text, keeping the separators and copying each original letter's capitalisation.
 */
namespace Cyriren.AI.OCR.Services.Spell;

internal class SpellCorrector : ISpellCorrector
{
    /// <summary>
    /// Loading waits until the first access to Value; the factory also fills deletes1 and deletes2,
    /// so both caches are empty before then.
    /// </summary>
    private Lazy<LangModel> langModel;
    private bool _disposed;

    /// <summary>
    /// After PrepareCache, deletes1 holds every vocabulary word with one letter removed, and
    /// deletes2 holds those plus every word with two letters removed.
    /// </summary>
    HashSet<string> deletes1 = new ();
    HashSet<string> deletes2 = new ();
    /// <summary>
    /// Score adjustments applied in GetCandsRawScores to candidates that differ from the input:
    /// knownWordsPenalty when the input is in the vocabulary, unkWordsPenalty when it is not.
    /// </summary>
    private int knownWordsPenalty = 20;
    private int unkWordsPenalty = 5;
    /// <summary>
    /// At most this many candidates, ranked by corpus frequency, are scored, plus the input word.
    /// </summary>
    private int maxCandsCheck = 14;
    public SpellCorrector(string modelPath)
    {
        langModel = new Lazy<LangModel>(() =>
        {
            var lm =  new LangModel();
            lm.Load(modelPath);

            PrepareCache(lm.Word2Id);
            return lm;
        });
    }

    /// <summary>
    /// Accessing Value runs the Lazy factory first, which loads the constructor's model path, so
    /// training adds onto that loaded state before Dump writes to the given path.
    /// </summary>
    public void TrainLangModel(string textPath, string alphabetPath, string modelPath)
    {
        langModel.Value.Train(textPath, alphabetPath);
        langModel.Value.Dump(modelPath);
    }

    /// <summary>
    /// Tokenizes the text twice, as is and lowercased, and relies on both giving the same sentence
    /// and word layout so the indexes line up. Candidates are computed on the lowercase sentence,
    /// which is updated in place, so later words see earlier corrections as their context.
    /// </summary>
    public string FixFragment(string text)
    {
        var origTokenizedText = langModel.Value.Tokenize(text);
        var lowerText = text.ToLower();
        var fixedTokenizedText = langModel.Value.Tokenize(lowerText);
        var origStrBldr = new List<char>();

        int origPos = 0;

        for (var sentenceInd = 0; sentenceInd < fixedTokenizedText.Count; sentenceInd++)
        {
            var sentence = fixedTokenizedText[sentenceInd];
            var origSentence = origTokenizedText[sentenceInd];
            for (var i = 0; i < sentence.Count; i++)
            {
                var origWord = origSentence[i];
                var word = sentence[i];

                var cands = GetCandsRaw(sentence, i);
                if (cands.Count > 0)
                {
                    sentence[i] = cands[0];
                }

                // Copies separators such as spaces and punctuation up to the next occurrence of
                // the original word's first character.
                while (text[origPos ] != origWord[0])
                {
                    origStrBldr.Add(text[origPos]);
                    origPos++;
                }

                // A corrected word takes its case letter by letter from the original, reusing the
                // last original letter's case when the correction is longer; original "Teh"
                // corrected to "the" becomes "The".
                var fixedWord = sentence[i];
                if (fixedWord != word)
                {
                    for (int j = 0; j < fixedWord.Length; j++)
                    {
                        var fixedChar = fixedWord[j];
                        var origChar = origWord[Math.Min(j, origWord.Length - 1)];
                        if (char.IsUpper(origChar))
                        {
                            origStrBldr.Add(char.ToUpper(fixedChar));
                        }
                        else
                        {
                            origStrBldr.Add(fixedChar);
                        }
                    }
                }
                else
                {
                    // An unchanged word is copied from the original, so its exact case is kept.
                    origStrBldr.AddRange(origWord);
                }

                // Steps past the original word even when the correction has a different length.
                origPos += origWord.Length;
            }
        }

        // Text after the last word, such as final punctuation, is appended unchanged.
        if (origPos < text.Length)
        {
            origStrBldr.AddRange(text.Substring(origPos));
        }

        return new string(origStrBldr.ToArray());
    }

    /// <summary>
    /// Returns candidates best first. Edits2, with its default lastLevel, checks single edits only;
    /// the cache-based Edits runs only when Edits2 finds nothing, and idMode records which of them
    /// was used. When both find nothing the list is empty and FixFragment keeps the word.
    /// </summary>
    public List<(string, double)> GetCandsRawScores(List<string> sentence, int pos)
    {
        List<(string, double)> candidatesWithScores = new List<(string, double)>();

        var word = sentence[pos];

        var candidates = Edits2(word);
        var idMode = true;
        var wordInDict = false;
        if (candidates.Count == 0)
        {
            candidates = Edits(word);
            idMode = false;
        }

        if (candidates.Count == 0)
        {
            return candidatesWithScores;
        }

        // The input word always joins the candidates, so it can win on its own score.
        var wordInLangModel = langModel.Value.GetWord(word);
        if (!string.IsNullOrEmpty(wordInLangModel))
        {
            word = wordInLangModel;
            candidates.Add(wordInLangModel);
            wordInDict = true;
        }
        else
        {
            candidates.Add(word);
        }

        // Duplicates from different edit paths collapse here, before the frequency filter.
        var uniqueCands = new HashSet<string>(candidates);
        uniqueCands = FilterCandsByFreq(uniqueCands, word);

        foreach (var cand in uniqueCands)
        {
            // Context for scoring is the candidate plus up to two words on each side; for pos 3 in
            // a 7-word sentence it keeps indexes 1 to 5.
            var wordSentence = new List<string>();
            for (var i = 0; i < sentence.Count; i++)
            {
                if (i == pos)
                {
                    wordSentence.Add(cand);
                }
                else if ((i < pos && i + 2 >= pos) || (i > pos && i <= pos + 2))
                {
                    wordSentence.Add(sentence[i]);
                }
            }

            var score = langModel.Value.Score(wordSentence);
            var candidateWithScore = (cand, score);
            // Only candidates other than the input are adjusted; scores are sums of log
            // probabilities, so subtracting lowers them, and multiplying a negative score by 50
            // lowers it much further.
            if (candidateWithScore.Item1 != word)
            {
                if (wordInDict)
                {
                    if (idMode)
                    {
                        candidateWithScore.Item2 -= knownWordsPenalty;
                    }
                    else
                    {
                        candidateWithScore.Item2 *= 50;
                    }
                }
                else
                {
                    candidateWithScore.Item2 -= unkWordsPenalty;
                }
            }

            candidatesWithScores.Add(candidateWithScore);
        }

        candidatesWithScores = candidatesWithScores.OrderByDescending(x => x.Item2).ToList();

        return candidatesWithScores;
    }

    /// <summary>
    /// Drops the scores and keeps the best-first order.
    /// </summary>
    public List<string> GetCandsRaw(List<string> sentence, int pos)
    {
        var result = new List<string>();
        foreach (var candidateWithScore in GetCandsRawScores(sentence, pos))
        {
            result.Add(candidateWithScore.Item1);
        }

        return result;
    }

    /// <summary>
    /// Collects vocabulary words one deletion, adjacent swap, substitution or insertion away; i
    /// runs up to word.Length inclusive so that an insertion can also append at the end. With
    /// lastLevel false each variant is also searched again with the default true, reaching distance
    /// two. Results may repeat.
    /// </summary>
    public List<string> Edits2(string word, bool lastLevel = true)
    {
        var result = new List<string>();
        for (var i = 0; i <= word.Length; i++)
        {
            if (i < word.Length) // Deletion
            {
                var deletionWord = word.Substring(0, i) + word.Substring(i + 1);
                var deletionDictWord = langModel.Value.GetWord(deletionWord);
                if (!string.IsNullOrEmpty(deletionDictWord))
                {
                    result.Add(deletionDictWord);
                }

                if (!lastLevel)
                {
                    result.AddRange(Edits2(deletionWord));
                }
            }

            // Swaps letters i and i+1, so "abcd" at i=1 becomes "acbd".
            if (i + 1 < word.Length) // Transposition
            {
                var transpose = word.Substring(0, i) + word[i + 1] + word[i];
                if (i + 2 < word.Length)
                {
                    transpose += word.Substring(i + 2);
                }

                var dictWord = langModel.Value.GetWord(transpose);
                if (!string.IsNullOrEmpty(dictWord))
                {
                    result.Add(dictWord);
                }

                if (!lastLevel)
                {
                    result.AddRange(Edits2(transpose));
                }
            }

            if (i < word.Length) // Alteration
            {
                foreach (char letter in langModel.Value.GetAlphabet())
                {
                    var alteration = word.Substring(0, i) + letter + word.Substring(i + 1);
                    var dictWord = langModel.Value.GetWord(alteration);
                    if (!string.IsNullOrEmpty(dictWord))
                    {
                        result.Add(dictWord);
                    }

                    if (!lastLevel)
                    {
                        result.AddRange(Edits2(alteration));
                    }
                }
            }

            foreach (char letter in langModel.Value.GetAlphabet()) // Insertion
            {
                var insertion = word.Substring(0, i) + letter + word.Substring(i);
                var dictWord = langModel.Value.GetWord(insertion);
                if (!string.IsNullOrEmpty(dictWord))
                {
                    result.Add(dictWord);
                }

                if (!lastLevel)
                {
                    result.AddRange(Edits2(insertion));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Symmetric-delete lookup over every one- and two-letter deletion of the input and the input
    /// itself: a vocabulary hit is a candidate, a hit in deletes1 means one inserted letter can
    /// rebuild a vocabulary word, and a hit in deletes2 tries two insertions through Inserts2.
    /// </summary>
    public List<string> Edits(string word)
    {
        var res = new List<string>();
        var wordDeletes = GetDeletes2(word);
        wordDeletes.Add(new List<string>() { word });
        foreach (var del2 in wordDeletes)
        {
            foreach (var delWord in del2)
            {
                var dictWord = langModel.Value.GetWord(delWord);
                if (!string.IsNullOrEmpty(dictWord))
                {
                    res.Add(dictWord);
                }

                if (deletes1.Contains(delWord))
                {
                    Inserts(delWord, res);
                }
                if (deletes2.Contains(delWord))
                {
                    Inserts2(delWord, res);
                }
            }
        }

        return res;
    }

    /// <summary>
    /// Adds each vocabulary word formed by inserting one alphabet letter at any position of w, the
    /// end included.
    /// </summary>
    private void Inserts(string w, List<string> res)
    {
        for (var i = 0; i <= w.Length; i++)
        {
            foreach (char letter in langModel.Value.GetAlphabet())
            {
                var insert = w.Substring(0, i) + letter + w.Substring(i);
                var dictWord = langModel.Value.GetWord(insert);
                if (!string.IsNullOrEmpty(dictWord))
                {
                    res.Add(dictWord);
                }
            }
        }
    }

    /// <summary>
    /// Inserts one letter and, only when the result is in deletes1, searches for a second letter,
    /// so the inner search runs only on paths that can lead to a vocabulary word.
    /// </summary>
    private void Inserts2(string w, List<string> res)
    {
        for (var i = 0; i <= w.Length; i++)
        {
            foreach (char letter in langModel.Value.GetAlphabet())
            {
                var insert = w.Substring(0, i) + letter + w.Substring(i);
                if (deletes1.Contains(insert))
                {
                    Inserts(insert, res);
                }
            }
        }
    }

    /// <summary>
    /// Ranks candidates by unigram count, with unknown words counting 0, keeps the top
    /// maxCandsCheck and re-adds the input word, so at most maxCandsCheck+1 candidates are scored.
    /// </summary>
    private HashSet<string> FilterCandsByFreq(HashSet<string> uniqueCands, string word)
    {
        List<(long Count, string word)> candsWithCount = new();
        foreach (var cand in uniqueCands)
        {
            var wordId = langModel.Value.GetWordIdNoCreate(cand);
            var wordCount = langModel.Value.GetWordCount(wordId);
            candsWithCount.Add((wordCount, cand));
        }

        candsWithCount = candsWithCount.OrderByDescending(x => x.Count).ToList();

        uniqueCands = new HashSet<string>(candsWithCount.Take(maxCandsCheck).Select(x => x.word));
        uniqueCands.Add(word);
        return uniqueCands;
    }

    /// <summary>
    /// Runs once, inside the Lazy factory; cost grows with vocabulary size and with the square of
    /// word length.
    /// </summary>
    private void PrepareCache(Dictionary<string, string> word2Id)
    {
        deletes1.Clear();
        deletes2.Clear();

        foreach (var word in word2Id.Keys)
        {
            var deletes = GetDeletes2(word);
            foreach (var delete in deletes)
            {
                if (delete.Count > 0)
                {
                    deletes1.Add(delete[^1]);
                }

                foreach (var d in delete)
                {
                    deletes2.Add(d);
                }
            }
        }
    }

    /// <summary>
    /// Every string with one character removed, skipping an empty result, so a one-letter word
    /// gives an empty list; repeats stay, e.g. "aab" gives "ab", "ab", "aa".
    /// </summary>
    public static List<string> GetDeletes1(string word)
    {
        List<string> res = new List<string>();

        for (int i = 0; i < word.Length; i++)
        {
            string deletedLetter = word.Substring(0, i) + word.Substring(i + 1);
            if (!string.IsNullOrEmpty(deletedLetter))
            {
                res.Add(deletedLetter);
            }
        }

        return res;
    }

    /// <summary>
    /// Gives one list per removed position, holding the two-letter deletions and then the
    /// one-letter deletion last, where PrepareCache reads it with [^1]; "abc" at i=0 gives ["c",
    /// "b", "bc"].
    /// </summary>
    public static List<List<string>> GetDeletes2(string word)
    {
        List<List<string>> res = new List<List<string>>();

        for (int i = 0; i < word.Length; i++)
        {
            string deletedLetter = word.Substring(0, i) + word.Substring(i + 1);
            if (!string.IsNullOrEmpty(deletedLetter))
            {
                var deletes = GetDeletes1(deletedLetter);
                deletes.Add(deletedLetter);
                res.Add(deletes);
            }
        }

        return res;
    }

    /// <summary>
    /// Sets the flag only; later calls return early.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
    }

    /// <summary>
    /// Reading this forces the model to load.
    /// </summary>
    public Dictionary<string, string> Word2Id
    {
        get { return langModel.Value.Word2Id; }
    }
}
