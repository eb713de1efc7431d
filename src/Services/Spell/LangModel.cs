/*
 * Builds and stores a word n-gram language model. Train reads a corpus and an alphabet, splits the
 * text into sentences, maps each distinct word to a numeric string id, and counts unigrams,
 * bigrams and trigrams into one shared frequency table. Score maps a word list to ids and sums the
 * log probabilities of smoothed unigram, bigram and trigram terms. Dump writes the state as JSON
 * compressed with LZMA behind a small header, and Load reads that exact layout back, so the two
 * must stay in step.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyriren.AI.OCR.Services.Spell;

internal partial class LangModel
{
    /// <summary>
    /// Id returned for words missing from word2id, and also used by Score to pad the end of a
    /// sentence; ids made by GetWordId are counts from "0", so they never equal it.
    /// </summary>
    private string unkWordId = "-1";
    /// <summary>
    /// Additive smoothing constant that Load replaces with the JSON value stored under "k".
    /// </summary>
    private double k = 0.05;
    private Dictionary<string, string> word2id = new();
    /// <summary>
    /// Running token count that Train adds to and never resets, so a second Train call accumulates
    /// on top of the first.
    /// </summary>
    private int totalWords;
    private int vocabSize;
    private Tokenizer tokenizer = new();

    /// <summary>
    /// One table for all n-gram orders: a unigram key is one id such as "3", a bigram "3 7" and a
    /// trigram "3 7 2"; ids hold no spaces, so keys of different orders cannot collide.
    /// </summary>
    private Dictionary<string, long> freqs = new();

    public Dictionary<string, string> Word2Id
    {
        get { return word2id; }
    }

    /// <summary>
    /// The alphabet must be loaded before tokenizing, because only its characters form words;
    /// converting to ids adds any new words to word2id.
    /// </summary>
    public void Train(string textFile, string alphabetFile)
    {
        tokenizer.LoadAlphabet(alphabetFile);

        var text = File.ReadAllText(textFile, Encoding.UTF8);
        var sentences = tokenizer.Process(text);
        var idSentences = ConvertToIds(sentences);

        var wordCount = new Dictionary<string, int>();
        var bigramCount = new Dictionary<string, int>();
        var trigramCount = new Dictionary<string, int>();

        foreach (var idSentence in idSentences)
        {
            foreach (var wordId in idSentence)
            {
                wordCount[wordId] = wordCount.GetValueOrDefault(wordId, 0) + 1;
                totalWords++;
            }

            // A sentence of n words gives n-1 bigrams and n-2 trigrams; for a one-word sentence
            // both loops run zero times.
            for (int i = 0; i < idSentence.Count - 1; i++)
            {
                var bigramKey = $"{idSentence[i]} {idSentence[i + 1]}";
                bigramCount[bigramKey] = bigramCount.GetValueOrDefault(bigramKey, 0) + 1;
            }

            for (int i = 0; i < idSentence.Count - 2; i++)
            {
                var trigramKey = $"{idSentence[i]} {idSentence[i + 1]} {idSentence[i + 2]}";
                trigramCount[trigramKey] = trigramCount.GetValueOrDefault(trigramKey, 0) + 1;
            }
        }

        // vocabSize counts only the distinct words of this call, while totalWords keeps
        // accumulating.
        vocabSize = wordCount.Count;

        // Counts are copied into freqs, replacing any earlier value for the same key rather than
        // adding to it.
        foreach (var pair in wordCount)
        {
            freqs[pair.Key] = pair.Value;
        }

        foreach (var pair in bigramCount)
        {
            freqs[pair.Key] = pair.Value;
        }

        foreach (var pair in trigramCount)
        {
            freqs[pair.Key] = pair.Value;
        }
    }

    private List<List<string>> ConvertToIds(List<List<string>> sentences)
    {
        var result = new List<List<string>>();
        foreach (var sentence in sentences)
        {
            var idSentence = new List<string>();
            foreach (var word in sentence)
            {
                idSentence.Add(GetWordId(word));
            }

            result.Add(idSentence);
        }

        return result;
    }

    /// <summary>
    /// A new word gets the current dictionary size as its id, e.g. with 3 words stored the next one
    /// gets "3", so ids stay dense from "0".
    /// </summary>
    private string GetWordId(string word)
    {
        if (word2id.ContainsKey(word))
        {
            return word2id[word];
        }
        else
        {
            var wordId = word2id.Count.ToString();
            word2id[word] = wordId;
            return wordId;
        }
    }

    /// <summary>
    /// Lookup used at scoring time, so an unknown word maps to unkWordId and the vocabulary does
    /// not grow.
    /// </summary>
    internal string GetWordIdNoCreate(string word)
    {
        if (!word2id.ContainsKey(word))
        {
            return unkWordId;
        }
        else
        {
            return word2id[word];
        }
    }

    /// <summary>
    /// An empty list scores negative infinity. Two unk ids are appended so each real word starts a
    /// full trigram window: for words a b the loop scores a, (a,b), (a,b,unk), then b, (b,unk),
    /// (b,unk,unk).
    /// </summary>
    public double Score(List<string> words)
    {
        var idWords = new List<string>();
        foreach (var word in words)
        {
            var wordId = GetWordIdNoCreate(word);
            idWords.Add(wordId);
        }

        if (idWords.Count == 0)
        {
            return double.NegativeInfinity;
        }

        idWords.Add(unkWordId);
        idWords.Add(unkWordId);

        double logProb = 0.0;
        for (int i = 0; i < idWords.Count - 2; i++)
        {
            logProb += Math.Log(GetGram1Prob(idWords[i]));
            logProb += Math.Log(GetGram2Prob(idWords[i], idWords[i + 1]));
            logProb += Math.Log(GetGram3Prob(idWords[i], idWords[i + 1], idWords[i + 2]));
        }

        return logProb;
    }

    /// <summary>
    /// Add-k unigram estimate; an unseen id still gets k/(totalWords+vocabSize), so its log stays
    /// finite whenever that sum is nonzero.
    /// </summary>
    private double GetGram1Prob(string word)
    {
        return (freqs.GetValueOrDefault(word, 0) + k) / ((double)totalWords + vocabSize);
    }

    /// <summary>
    /// A bigram count above its first word's count is treated as zero. Example: word count 10,
    /// bigram 4, totalWords 1000 and k 0.05 give 4.05/1010.
    /// </summary>
    private double GetGram2Prob(string word1, string word2)
    {
        double w1Freq = freqs.GetValueOrDefault(word1, 0);
        double bigramFreq = freqs.GetValueOrDefault(word1 + " " + word2, 0);
        if (bigramFreq > w1Freq)
        {
            bigramFreq = 0;
        }

        w1Freq += totalWords;
        bigramFreq += k;

        return (bigramFreq + 0.0) / w1Freq;
    }

    /// <summary>
    /// Same scheme as the bigram case, with the trigram count over its leading bigram count plus
    /// totalWords.
    /// </summary>
    private double GetGram3Prob(string word1, string word2, string word3)
    {
        double bigramFreq = freqs.GetValueOrDefault(word1 + " " + word2, 0);
        double trigramFreq = freqs.GetValueOrDefault($"{word1} {word2} {word3}", 0);

        if (trigramFreq > bigramFreq)
        {
            trigramFreq = 0;
        }

        bigramFreq += totalWords;
        trigramFreq += k;

        return (trigramFreq + 0.0) / bigramFreq;
    }

    /// <summary>
    /// The field names here must match ModelState, including k, which ModelState maps to Smoothing;
    /// the alphabet is saved as one string of its characters.
    /// </summary>
    public void Dump(string outFile)
    {
        var modelState = new
        {
            unk_word_id = unkWordId,
            k,
            word2id,
            total_words = totalWords,
            vocab_size = vocabSize,
            tokenizer_alphabet = string.Join("", tokenizer.Alphabet),
            freqs,
        };

        var json = JsonSerializer.Serialize(modelState);
        var data = Compress(Encoding.UTF8.GetBytes(json));
        File.WriteAllBytes(outFile, data);
    }

    /// <summary>
    /// Replaces the whole model state from the file, turning the saved alphabet string back into a
    /// character set.
    /// </summary>
    public void Load(string modelFile)
    {
        var modelBytes = Decompress(File.ReadAllBytes(modelFile));
        var json = Encoding.UTF8.GetString(modelBytes);
        var modelState = JsonSerializer.Deserialize<ModelState>(json);

        unkWordId = modelState.unk_word_id;
        k = modelState.Smoothing;

        word2id = modelState.word2id;

        totalWords = modelState.total_words;
        vocabSize = modelState.vocab_size;

        tokenizer.Alphabet = new HashSet<char>(modelState.tokenizer_alphabet);
        freqs = modelState.freqs;
    }

    public List<List<string>> Tokenize(string text)
    {
        return tokenizer.Process(text);
    }

    /// <summary>
    /// Returns the word itself when it is in the vocabulary and an empty string otherwise; callers
    /// test the result with string.IsNullOrEmpty.
    /// </summary>
    public string GetWord(string word)
    {
        if (!word2id.ContainsKey(word))
        {
            return "";
        }

        return word;
    }

    public HashSet<char> GetAlphabet()
    {
        return tokenizer.Alphabet;
    }

    /// <summary>
    /// Takes an id, not a word; unkWordId and unseen ids both give 0.
    /// </summary>
    public long GetWordCount(string wordId)
    {
        return freqs.GetValueOrDefault(wordId, 0);
    }

    /// <summary>
    /// Expects the layout Compress writes: 5 LZMA property bytes, an 8-byte length in the machine's
    /// byte order, then compressed data that is decoded to exactly that length.
    /// </summary>
    private byte[] Decompress(byte[] data)
    {
        using (var inputStream = new MemoryStream(data))
        using (var outputStream = new MemoryStream())
        {
            inputStream.Position = 0;

            byte[] properties = new byte[5];
            inputStream.Read(properties, 0, 5);
            var decoder = new SevenZip.Compression.LZMA.Decoder();
            decoder.SetDecoderProperties(properties);

            byte[] sizeBytes = new byte[8];
            inputStream.Read(sizeBytes, 0, 8);
            long uncompressedSize = BitConverter.ToInt64(sizeBytes);

            decoder.Code(inputStream, outputStream, inputStream.Length - inputStream.Position, uncompressedSize, null);

            outputStream.Position = 0;
            return outputStream.ToArray();
        }
    }

    /// <summary>
    /// Writes the header that Decompress reads back, the coder properties and then the input length
    /// as a 64-bit value, followed by the LZMA stream.
    /// </summary>
    private byte[] Compress(byte[] data)
    {
        using (var inputStream = new MemoryStream(data))
        using (var outputStream = new MemoryStream())
        {
            var encoder = new SevenZip.Compression.LZMA.Encoder();
            encoder.WriteCoderProperties(outputStream);
            outputStream.Write(BitConverter.GetBytes((long)data.Length), 0, 8);

            encoder.Code(inputStream, outputStream, data.Length, -1, null);

            return outputStream.ToArray();
        }
    }

    /// <summary>
    /// Deserialization target whose property names mirror the anonymous object in Dump; only k is
    /// renamed, through JsonPropertyName.
    /// </summary>
    private class ModelState
    {
        public string unk_word_id { get; set; }
        [JsonPropertyName("k")]
        public double Smoothing { get; set; }
        public Dictionary<string, string> word2id { get; set; }
        public int total_words { get; set; }
        public int vocab_size { get; set; }
        public string tokenizer_alphabet { get; set; }
        public Dictionary<string, long> freqs { get; set; }
    }
}
