/*
 * Builds a page's plain text: the paragraphs joined by newlines, then, when tables exist, a blank
 * line, a separator and each table drawn as an ASCII grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Cyriren.AI.OCR;

/// <summary>
/// Страница документа
/// </summary>
public class Page
{
    /// <summary>
    /// Текст страницы
    /// </summary>
    public string Text
    {
        get
        {
            var text = new StringBuilder();
            text.AppendLine(string.Join("\n", TextBlocks.Select(x => x.Text)));
            // With no tables the text is only the paragraphs plus one trailing newline.
            if (Tables.Count > 0)
            {
                text.AppendLine();
                text.AppendLine("_________________________Таблицы_________________________________");
                // The grids from ToAsciiText are separated by newlines.
                text.AppendLine(string.Join("\n", Tables.Select(x => x.ToAsciiText())));
            }

            return text.ToString();
        }
    }
    
    /// <inheritdoc/>
    public override string ToString() => Text;

    /// <summary>
    /// Набор текстовых блоков
    /// </summary>
    public IReadOnlyList<Paragraph> TextBlocks { get; init; } = Array.Empty<Paragraph>();    
    
    /// <summary>
    /// Набор таблиц
    /// </summary>
    public IReadOnlyList<Table> Tables { get; init; } = Array.Empty<Table>();
}
