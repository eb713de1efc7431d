namespace Cyriren.AI.OCR.FixDocuments;

/// <summary>
/// Конфигурация для класса <see cref="FixDocumentsRecognizer"/>, который служит для распознавания документов, таких как паспорта, ID карты и т. д.
/// </summary>
public record FixDocumentsRecognizerConfig
{
    /// <summary>
    /// Включает или отключает отладочный режим. Когда включен, процесс распознавания выводит дополнительную информацию для отладки.
    /// </summary>
    public bool Debug { get; init; } = true;
        
    /// <summary>
    /// Размер входных данных для модели распознавания текста. Должен соответствовать входному размеру, с которым модель работает напрямую.
    /// </summary>
    public int[] RecognitionModelInputShape { get; init; } = [32, 256];
}
