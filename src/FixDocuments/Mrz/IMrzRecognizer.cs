using OpenCvSharp;

namespace Cyriren.AI.OCR.FixDocuments.Mrz;

/// <summary>
/// Тип строки MRZ
/// </summary>
internal enum MrzType
{
    Type1,
    Type3,
    Upper
}

/// <summary>
/// Распознавание строк MRZ
/// </summary>
internal interface IMrzRecognizer : IDisposable
{
    /// <summary>
    /// Распознать строку MRZ в рамке <paramref name="box"/>
    /// </summary>
    string Recognize(int[] box, MrzType mrzType, Mat image, bool debug = false);
}
