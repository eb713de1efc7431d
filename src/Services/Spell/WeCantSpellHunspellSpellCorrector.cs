/*
 * Spell corrector backed by the WeCantSpell.Hunspell library. The dictionary and affix files load
 * lazily on first use. A fragment that passes Check is returned unchanged; otherwise the first
 * suggestion replaces it, and when there are no suggestions the fragment is kept.
 */
using WeCantSpell.Hunspell;

namespace Cyriren.AI.OCR.Services.Spell;

internal class WeCantSpellHunspellSpellCorrector : ISpellCorrector
{
    private readonly Lazy<WordList> _wordList;
    private bool _disposed;

    public WeCantSpellHunspellSpellCorrector()
    {
        _wordList = new Lazy<WordList>(BuildDictionary);
    }

    public string FixFragment(string fragment)
    {
        var wordList = _wordList.Value;
        if (wordList.Check(fragment))
        {
            return fragment;
        }

        var suggestions = wordList.Suggest(fragment, new QueryOptions
        {
            MaxSuggestions = 2
        });

        return suggestions.FirstOrDefault() ?? fragment;
    }

    private WordList BuildDictionary()
    {
        // These paths are relative, so they resolve against the process working directory.
        var dictionaryPath = Path.Combine("Services", "Spell", "Weights", "ru_RU.dic");
        var affixPath = Path.Combine("Services", "Spell", "Weights", "ru_RU.aff");

        return WordList.CreateFromFiles(dictionaryPath, affixPath);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
    }
}
