/*
 * Pass-through corrector that returns every fragment unchanged and holds nothing to release.
 */
namespace Cyriren.AI.OCR.Services.Spell;

internal class SkipSpellCorrector : ISpellCorrector
{
    public string FixFragment(string fragment)
    {
        return fragment;
    }

    public void Dispose()
    {
    }
}
