using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyriren.AI.OCR;

/// <summary>
/// Блок (параграф) текста,
/// включает в себя набор строк,
/// размером с блоком текста
/// </summary>
public class Paragraph : ITextBlock
{
    /// <summary>
    /// Набор строк блока
    /// </summary>
    public IReadOnlyList<Line> Lines { get; init; } = Array.Empty<Line>();
    
    /// <summary>
    /// Левая координата блока
    /// </summary>
    public int Left => Lines.Select(x => x.Left).Min();

    /// <summary>
    /// Верхняя координата блока
    /// </summary>
    public int Top => Lines.Select(x => x.Top).Min();

    /// <summary>
    /// Правая координата блока
    /// </summary>
    public int Right => Lines.Select(x => x.Right).Max();

    /// <summary>
    /// Нижняя координата блока
    /// </summary>
    public int Bottom => Lines.Select(x => x.Bottom).Max();
    
    /// <inheritdoc/>
    public string Text => string.Join("\n", Lines.Select(x => x.Text));

    /// <inheritdoc/>
    public override string ToString() => Text;
}
