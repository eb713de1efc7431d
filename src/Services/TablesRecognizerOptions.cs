/*
 * A debug flag and an optional folder path, off and null by default.
 */
namespace Cyriren.AI.OCR.Services;

internal record TablesRecognizerOptions
{
    public bool Debug { get; init; }
    public string? DebugFolderPath { get; init; }
}
