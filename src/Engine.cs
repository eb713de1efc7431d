/*
 * Factory methods that wire concrete OCR components into three ready-to-use recognizers. Each call
 * constructs fresh instances of every component, so nothing is shared between the objects
 * returned. The optional config is passed through unchanged, including null.
 */
using Cyriren.AI.OCR.Correspondence;
using Cyriren.AI.OCR.Detector;
using Cyriren.AI.OCR.Documents;
using Cyriren.AI.OCR.FixDocuments;
using Cyriren.AI.OCR.FixDocuments.Categorizer;
using Cyriren.AI.OCR.FixDocuments.Localizer;
using Cyriren.AI.OCR.FixDocuments.Mrz;
using Cyriren.AI.OCR.Recognizer;
using Cyriren.AI.OCR.Services;
using Cyriren.AI.OCR.Services.Spell;
using System.IO;

namespace Cyriren.AI.OCR;

public static class Engine
{
    /// <summary>
    /// Spell-correction weights come from a relative path combined from Services, Spell, Weights
    /// and model_lzma; the rest of the pipeline uses default configs.
    /// </summary>
    public static ICorrespondenceParser BuildCorrespondenceParser(CorrespondenceParserConfig? config = null) =>
        new CorrespondenceParser(
            new OcrServices(
                new ImageDeskewer(),
                new TablesRecognizer(new()),
                new SegmentsDetector(new()),
                new SegmentsRecognizer(new SegmentRecognizerConfig()),
                new SpellCorrector(Path.Combine("Services", "Spell", "Weights", "model_lzma"))),
            new ImagesLoader(),
            config);
    
    /// <summary>
    /// Uses its own detector weights with a fixed 640 by 640 input, and limits segment recognition
    /// to the typewritten Ru model, unlike the other two builders, which use default detector and
    /// recognizer configs.
    /// </summary>
    public static IFixDocumentsRecognizer BuildFixDocumentsRecognizer(FixDocumentsRecognizerConfig? config = null) =>
        new FixDocumentsRecognizer(
            new SegmentsDetector(new SegmentsDetectorConfig()
            {
                Path = Path.Combine("FixDocuments", "Detector", "Weights", "detection_model_fix_docs.onnx"),
                InputShape = new[] {640, 640},
            }),
            new MrzRecognizer(new MrzRecognizerConfig()),
            new SegmentsRecognizer(new SegmentRecognizerConfig
            {
                UseOnlyTypeWrittenRuModel = true,
            }),
            new ImagesLoader(),
            new ImageLocalizer(new ImageLocalizerConfig()),
            new FixDocumentCategorizer(),
            config);
    
    /// <summary>
    /// Same pipeline as the correspondence parser, except that SkipSpellCorrector fills the
    /// spell-correction slot.
    /// </summary>
    public static IDocumentRecognizer BuildDocumentRecognizer(DocumentRecognizerConfig? config = null)
    {
        return new DocumentRecognizer(
            new OcrServices(
                new ImageDeskewer(),
                new TablesRecognizer(new()),
                new SegmentsDetector(new()),
                new SegmentsRecognizer(new SegmentRecognizerConfig()),
                new SkipSpellCorrector()),
            new ImagesLoader(),
            config);
    }
}
