namespace Cyriren.AI.OCR.Services.Spell;

/// <summary>
/// Исправление ошибок OCR
/// </summary>
internal interface ISpellCorrector : IDisposable
{
    /// <summary>
    /// Исправить фрагмент текста
    /// </summary>
    string FixFragment(string fragment);
}
