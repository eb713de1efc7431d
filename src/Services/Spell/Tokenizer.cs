/*
 * Splits text into sentences of words. A word is a run of characters whose lowercase form is in
 * the alphabet, and a sentence ends at '?', '!' or '.'; all other characters act as separators.
 * Words keep their original case.
 */
using System.Text;

namespace Cyriren.AI.OCR.Services.Spell;

public class Tokenizer
{
    /// <summary>
    /// Empty until LoadAlphabet runs or a caller assigns a set; with an empty alphabet Process
    /// returns no sentences.
    /// </summary>
    public HashSet<char> Alphabet { get; set; } = [];

    public Tokenizer()
    {}

    /// <summary>
    /// Each distinct character of the trimmed file becomes a letter; line breaks are removed, but
    /// spaces inside the file would stay.
    /// </summary>
    public void LoadAlphabet(string alphabetFile)
    {
        var text = File.ReadAllText(alphabetFile, Encoding.UTF8);
        Alphabet = new HashSet<char>(text.Trim());
        Alphabet.Remove('\n');
        Alphabet.Remove('\r');
    }

    public HashSet<char> GetAlphabet()
    {
        return Alphabet;
    }

    public List<List<string>> Process(string origText)
    {
        var sentences = new List<List<string>>();
        var sentence = new List<string>();
        int? wordStart = null;

        for (int i = 0; i < origText.Length; i++)
        {
            var c = char.ToLower(origText[i]);
            if (Alphabet.Contains(c))
            {
                if (wordStart == null)
                {
                    wordStart = i;
                }
            }
            else if (wordStart != null)
            {
                var word = origText.Substring(wordStart.Value, i - wordStart.Value);
                sentence.Add(word);
                wordStart = null;
            }

            // A terminator closes a sentence only when the sentence has words, so with only
            // letters in the alphabet "a.. b" gives two sentences and no empty one.
            if (c == '?' || c == '!' || c == '.')
            {
                if (sentence.Count > 0)
                {
                    sentences.Add(sentence);
                    sentence = new List<string>();
                }
            }
        }

        // A word that runs to the end of the text is closed here.
        if (wordStart != null)
        {
            var word = origText.Substring(wordStart.Value);
            sentence.Add(word);
        }

        if (sentence.Count > 0)
        {
            sentences.Add(sentence);
        }

        return sentences;
    }
}
