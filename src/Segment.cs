namespace Cyriren.AI.OCR;

/// <summary>
/// Фрагмент текста,
/// класс фрагмента содержит в себе фрагмент текста
/// и его размеры
/// </summary>
public class Segment : ITextBlock
{
    /// <summary>
    /// Левая координата фрагмента
    /// </summary>
    public int Left { get; init; }

    /// <summary>
    /// Верхняя координата фрагмента
    /// </summary>
    public int Top { get; init; }

    /// <summary>
    /// Правая координата фрагмента
    /// </summary>
    public int Right { get; init; }

    /// <summary>
    /// Нижняя координата фрагмента
    /// </summary>
    public int Bottom { get; init; }
    
    /// <summary>
    /// Текст фрагмента
    /// </summary>
    public required string Text { get; set; }

    /// <summary>
    /// Номер группы,
    /// в которой находиться фрагмент
    /// </summary>
    public int BlockNumber { get; init; }

    /// <summary>
    /// Номер строки,
    /// в которой находиться фрагмент
    /// </summary>
    public int LineNumber { get; init; }

    /// <summary>
    /// Номер слова,
    /// в котором находиться фрагмент
    /// </summary>
    public int WordNumber { get; init; }

    /// <inheritdoc/>
    public override string ToString() => $"[Block:{BlockNumber};Line:{LineNumber}] {Text}";
}
