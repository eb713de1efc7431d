namespace Cyriren.AI.OCR.FixDocuments;

/// <summary>
/// Пол владельца документа
/// </summary>
public enum Gender
{
    Male,
    Female
}
