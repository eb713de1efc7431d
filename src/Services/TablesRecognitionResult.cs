/*
 * Carries a required image and a list of tables, empty by default.
 */
using OpenCvSharp;

namespace Cyriren.AI.OCR.Services;

internal record TablesRecognitionResult
{
    public required Mat ImageWithoutTables { get; init; }
    public IReadOnlyList<Table> Tables { get; init; } = [];
}
