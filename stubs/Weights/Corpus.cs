// Небольшой корпус заглушек: размеченные деловые письма ([ТЕГ слова ...]) и документы, которые письмами не являются
namespace Weights;

/// <summary>
/// Loads documents from a Corpus folder beside the executable, splitting each file on "---";
/// Letters turns "[TAG word … word]" spans into per-word BIO tags and tags every other word "O".
/// </summary>
public static class Corpus
{
    static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "Corpus");

    /// <summary>Письма: слова с тегами BIO</summary>
    public static List<List<(string Word, string Tag)>> Letters() =>
        Documents("letters.txt").Select(text =>
        {
            var words = new List<(string, string)>();
            string? entity = null;
            var first = false;
            foreach (var token in text.Split((char[])[' ', '\n'], StringSplitOptions.RemoveEmptyEntries))
            {
                if (token.StartsWith('['))
                {
                    (entity, first) = (token[1..], true);
                    continue;
                }

                words.Add((token.TrimEnd(']'), entity is null ? "O" : (first ? "B-" : "I-") + entity));
                first = false;
                if (token.EndsWith(']'))
                    entity = null;
            }

            return words;
        }).ToList();

    /// <summary>Документы, которые не являются письмами</summary>
    public static List<string> Others() => Documents("other.txt");

    static List<string> Documents(string file) =>
        File.ReadAllText(Path.Combine(Folder, file)).Split("---").Select(d => d.Trim()).ToList();
}
