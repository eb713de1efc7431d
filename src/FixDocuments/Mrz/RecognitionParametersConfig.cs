using Cyriren.AI.OCR.Recognizer;

namespace Cyriren.AI.OCR.FixDocuments.Mrz;

/// <summary>
/// Параметры распознавания
/// </summary>
internal record RecognitionParametersConfig
{
    /// <summary>
    /// Размер входа в модель
    /// </summary>
    public int[] InputShape { get; init; } = [32, 800];
        
    /// <summary>
    /// Алфавит
    /// </summary>
    /// <seealso cref="Recognizer.RecognitionParametersConfig.Alphabets"/>
    public string[] Alphabets { get; init; } = [ "0123456789<ABCDEFGHIJKLMNOPQRSTUVWXYZ" ];
}
