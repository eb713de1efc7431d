/*
 * Runs a token-classification ONNX model with ONNX Runtime. One session is opened from the
 * configured path at construction, reused by every ExtractNerLogits call and released by Dispose.
 * Each call feeds input ids and an attention mask and returns the model's first output as a float
 * tensor with the shape the model reports.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Cyriren.AI.OCR.Correspondence;

internal class NerModel : IDisposable
{
    readonly InferenceSession _session;

    public NerModel(NerModelConfig modelConfig)
    {
        _session = new InferenceSession(modelConfig.Path);
    }

    /// <summary>
    /// Both inputs must be rank-2 [batch, sequence] tensors, because only their first two
    /// dimensions are passed as the shape.
    /// </summary>
    public DenseTensor<float> ExtractNerLogits(DenseTensor<long> inputIdsTensor, DenseTensor<long> attentionMaskTensor)
    {
        using OrtValue input_ids_v = OrtValue.CreateTensorValueFromMemory<long>(OrtMemoryInfo.DefaultInstance,
            inputIdsTensor.Buffer,
            [inputIdsTensor.Dimensions[0], inputIdsTensor.Dimensions[1]]);

        using OrtValue attn_mask_v = OrtValue.CreateTensorValueFromMemory<long>(OrtMemoryInfo.DefaultInstance,
            attentionMaskTensor.Buffer,
            [attentionMaskTensor.Dimensions[0], attentionMaskTensor.Dimensions[1]]);

        var container = new Dictionary<string, OrtValue>
        {
            { "input_ids", input_ids_v },
            { "attention_mask", attn_mask_v }
        };

        using var runOptions = new RunOptions();
        using var results = _session.Run(runOptions, container, _session.OutputNames);

        var raw = results[0];
        // The output is copied into a managed array because the results are disposed when the
        // method returns.
        var logits = raw.GetTensorDataAsSpan<float>().ToArray();

        long[] shapeArr = raw.GetTensorTypeAndShape().Shape;
        return new DenseTensor<float>(logits.AsMemory(), shapeArr.Select(x => (int)x).ToArray());
    }

    public void Dispose() => _session.Dispose();
}
