/*
 * Extension that returns the stored value for a key, or the supplied default when the key is
 * absent.
 */
namespace Cyriren.AI.OCR.Services.Spell;

public static class DictionaryExtensions
{
    public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
        where TKey : notnull
    {
        return dictionary.TryGetValue(key, out var value) ? value : defaultValue;
    }
}
