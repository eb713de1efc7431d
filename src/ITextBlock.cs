namespace Cyriren.AI.OCR;

/// <summary>
/// Текстовый блок с координатами
/// </summary>
public interface ITextBlock
{
    /// <summary>
    /// Текст блока
    /// </summary>
    string Text { get; }
    /// <summary>
    /// Левая координата
    /// </summary>
    public int Left { get; }
    /// <summary>
    /// Верхняя координата
    /// </summary>
    public int Top { get; }
    /// <summary>
    /// Правая координата
    /// </summary>
    public int Right { get; }
    /// <summary>
    /// Нижняя координата
    /// </summary>
    public int Bottom { get; }
    /// <summary>
    /// Ширина
    /// </summary>
    public int Width => Right - Left;
    /// <summary>
    /// Высота
    /// </summary>
    public int Height => Bottom - Top;
}
