using System.Text;

namespace Cyriren.AI.OCR;

/// <summary>
/// Результат работы OCR
/// </summary>
public class Document
{
    /// <summary>
    /// Текст документа
    /// </summary>
    public string Text
    {
        // Every page, including the last, is followed by an underscore separator line; with no
        // pages the result is an empty string.
        get
        {
            var text = new StringBuilder();
            foreach (var page in Pages)
            {
                text.Append(page.Text);
                text.AppendLine("__________________________________________________________");
            }
        
            return text.ToString();
        }
    }

    /// <inheritdoc/>
    public override string ToString() => Text;

    /// <summary>
    /// Страницы документа
    /// </summary>
    public IReadOnlyList<Page> Pages { get; init; } = Array.Empty<Page>();
}
