/*
 * Holds parser settings: the NER model settings and a debug flag.
 */
namespace Cyriren.AI.OCR.Correspondence;

public record CorrespondenceParserConfig
{
    public NerModelConfig NerModel { get; init; } = new NerModelConfig();

    public bool Debug { get; init; } = false;
}
