namespace Cyriren.AI.OCR;

/// <summary>
/// Ячейка таблицы
/// </summary>
public class Cell : ITextBlock
{
    /// <inheritdoc/>
    public int Left { get; set; }

    /// <inheritdoc/>
    public int Top { get; set; }

    /// <inheritdoc/>
    public int Right { get; set; }

    /// <inheritdoc/>
    public int Bottom { get; set; }
    
    /// <inheritdoc/>
    public string Text { get; internal set; } = string.Empty;

    /// <summary>
    /// Индекс первой строки
    /// </summary>
    public int FirstRow { get; set; }
    
    /// <summary>
    /// Индекс первой колонки
    /// </summary>
    public int FirstColumn { get; set; }    
    
    /// <summary>
    /// Индекс последней строки
    /// </summary>
    public int LastRow { get; set; }
    
    /// <summary>
    /// Индекс последней колонки
    /// </summary>
    public int LastColumn { get; set; }

    /// <inheritdoc/>
    public override string ToString() => Text;
}
