/*
 * Builds default settings for segment recognition: a model folder, a flag, three recognition model
 * entries and one classification model entry. Constructing SegmentRecognizerConfig fills each
 * entry with a fixed ONNX file name and, for the recognition entries, a parameter record whose
 * constructor replaces the base input shape, alphabet strings and, for the handwritten model, the
 * system token indexes.
 */
namespace Cyriren.AI.OCR.Recognizer;

public record RecognitionParametersConfig
{
    public int[] InputShape { get; init; } = [32, 256];
    public string[] Alphabets { get; init; } = [];
    /// <summary>
    /// By default, only index 0 is treated as a system token.
    /// </summary>
    public int[] SystemTokensIndexes { get; init; } = [0];
}

public record SegmentRecognizerConfig
{
    /// <summary>
    /// Path.Combine uses the platform separator, so this is "Recognizer/Weights" on Unix.
    /// </summary>
    public string ModelsFolderPath { get; init; } = Path.Combine("Recognizer", "Weights");
    public bool UseOnlyTypeWrittenRuModel { get; init; }
    /// <summary>
    /// These get-only properties can be assigned only in the constructor, so object initializers
    /// cannot replace the model entries.
    /// </summary>
    public RecognitionModelConfig TypeWrittenRuModel { get; }
    public RecognitionModelConfig TypeWrittenEnModel { get; }
    public RecognitionModelConfig HandWrittenModel { get; }
    public ClassificationModelConfig ClassificationModel { get; }

    internal record TypeWrittenEnModelParametersConfig : RecognitionParametersConfig
    {
        public TypeWrittenEnModelParametersConfig()
        {
            InputShape = [32, 256];
            Alphabets = [" !\"%()+,-./0123456789:;<=>?@[]" +
                         "abcdefghijklmnoprstuvwxyz~«»№" +
                         "         !\"%()+,-./0123456789:;<=>?@[]" +
                         "ABCDEFGHIJKLMNOPRSTUVWXYZ~«»№"];
        }
    }

    internal record TypeWrittenRuModelParametersConfig : RecognitionParametersConfig
    {
        public TypeWrittenRuModelParametersConfig()
        {
            InputShape = [32, 256];
            Alphabets = [" !\"%()+,-./0123456789:;<=>?@[]~«»абвгдежзийклмнопрстуфхцчшщъыьэюяё№" +
                         " !\"%()+,-./0123456789:;<=>?@[]~«»АБВГДЕЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯЁ№"];
        }
    }

    internal record HandWrittenModelParametersConfig : RecognitionParametersConfig
    {
        public HandWrittenModelParametersConfig()
        {
            InputShape = [32, 256];
            Alphabets = ["#" +
                        "&" +
                        "^" +
                        " !\"%(),-./" +
                        "0123456789" +
                        ":;?" +
                        "[]" +
                        "«»" +
                        "абвгдежзийклмнопрстуфхцчшщъыьэюяё" +
                        "АБВГДЕЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯЁ"];

            // The first three characters of the alphabet are "#", "&" and "^", so IndexOf("^")
            // returns 2 and this list becomes [0, 1, 2].
            SystemTokensIndexes = [0,
                                   1,
                                   Alphabets[0].IndexOf("^")];
        }
    }

    public class ClassificationModelConfig
    {
        public required string Path { get; init; }
        /// <summary>
        /// The internal setter lets code in this assembly change the shape after construction,
        /// while callers outside it can only set Path.
        /// </summary>
        internal int[] InputShape { get; set; } = [32, 256];
    }

    public SegmentRecognizerConfig()
    {
        TypeWrittenRuModel = new RecognitionModelConfig
        {
            Path = "tw1_rec_model_2204.onnx",
            Parameters = new TypeWrittenRuModelParametersConfig()
        };

        TypeWrittenEnModel = new RecognitionModelConfig
        {
            Path = "tw2_rec_model_1905.onnx",
            Parameters = new TypeWrittenEnModelParametersConfig()
        };

        HandWrittenModel = new RecognitionModelConfig
        {
            Path = "hw_rec_model_2605.onnx",
            Parameters = new HandWrittenModelParametersConfig()
        };

        ClassificationModel = new ClassificationModelConfig
        {
            Path = "script_clf_2904.onnx"
        };
    }
}
