using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyriren.AI.OCR;

/// <summary>
/// Строка текста, 
/// включает в себя набор фрагментов текста,
/// размером со строкой 
/// </summary>
public class Line : ITextBlock
{
    /// <summary>
    /// Набор фрагментов текста
    /// </summary>
    public IReadOnlyList<Segment> Segments { get; init; } = Array.Empty<Segment>();
    
    /// <summary>
    /// Левая координата строки
    /// </summary>
    public int Left => Segments.Select(x => x.Left).Min();

    /// <summary>
    /// Верхняя координата строки
    /// </summary>
    public int Top => Segments.Select(x => x.Top).Min();

    /// <summary>
    /// Правая координата строки
    /// </summary>
    public int Right => Segments.Select(x => x.Right).Max();

    /// <summary>
    /// Нижняя координата строки
    /// </summary>
    public int Bottom => Segments.Select(x => x.Bottom).Max();
    
    /// <inheritdoc/>
    public string Text => string.Join(" ", Segments.Select(x => x.Text));

    /// <inheritdoc/>
    public override string ToString() => Text;
}
