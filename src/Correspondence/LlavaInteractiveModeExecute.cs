/*
 * Runs an interactive console session with a Qwen2.5-VL vision-language model through LLamaSharp.
 * It loads the text weights and the multimodal projector from fixed relative paths and attaches
 * one sample image to the executor. It then sends a fixed prompt that asks for a business letter's
 * entities as JSON. Generated text streams to the console. After that, each line the user types
 * becomes the next prompt on the same context, until "/exit" is entered.
 */
using LLama;
using LLama.Common;
using LLama.Sampling;

namespace Cyriren.AI.OCR.Correspondence;

public class LlavaInteractiveModeExecute
{
    public async Task Run()
    {
        // All three paths are relative, so they resolve against the process's current working
        // directory, not the assembly location.
        string multiModalProj = @"Correspondence/Weights/qwen2.5-vl/mmproj-BF16.gguf";
        string modelPath = @"Correspondence/Weights/qwen2.5-vl/Qwen2.5-VL-7B-Instruct-Q8_0.gguf";
        string imagePath = Path.Combine("Samples/sample.jpg");

        // The prompt fixes the JSON keys the model should return, and the USER/ASSISTANT layout
        // matches the "\nUSER:" anti-prompt set below.
        var prompt = @"<image>
            USER:
                You are a helpful AI assistant that recognizes key entites in incoming business letters. You need to find in given text following entities:
                'senderOrganization' - Organization that sent this letter (if organization is complex put the additional part in [] - for example Управление Механизации [ОАО 'Альфа'], it is a higher priority to take organization name from upper part of letter and the nearest to it's requisites),
                'OrgPhone' - Phone number of sender's organization,
                'inn' - INN number of sender's organization,
                'kpp': KPP number of sender's organization,
                'OrgMail' - E-mail of sender's organization,
                'location' - Full address of sender's organization,
                'senderNumber' - Mail identification number (exclude any additional words such as №, от, Исх. etc, if there is no number insert ""Не найдено"", HINT: identification number usually placed near the date of the mail sending),
                'senderDate' - Date of the mail sending,
                'addressee' - List of addressee infos, use STRICTLY the following template for each addressee info: {""Name"" - Full name of mail addressee, 
                        ""JobTitle"" - Job title is related to current addressee, 
                        ""Org"" - Current addressee organization},
                'sender' - List of sender infos, use STRICTLY the following template for each sender info: {""Name"" - Full name of mail sender, 
                        ""JobTitle"" - Job title is related to current sender, 
                        ""Org"" - Current sender organization},
                'executor' - List of letter executor infos, use STRICTLY the following template for each executor info: {""Name"" - Full name of mail executor, 
                        ""Phone"" - Phone number is related to current executor, 
                        ""Email"" - Email is related to current executor},
                When constructing the answer, use the following JSON template: 
                {
                ""senderOrganization"": str,
                ""OrgPhone"": str,
                ""inn"": str,
                ""kpp"": str,
                ""OrgMail"": str,
                ""location"": str,
                ""senderNumber"": str,
                ""senderDate"": str,
                ""addressee"": List[Dict[str, str]] = [{""Name"": str, ""JobTitle"": str, ""Org"": str}],
                ""sender"": List[Dict[str, str]] = [{""Name"": str, ""JobTitle"": str, ""Org"": str}],
                ""executor"": List[Dict[str, str]] = [{""Name"": str, ""Phone"": str, ""Email"": str}],
                }
                You must return answer as valid JSON format and don't return any additional symbols. If you don't find some entities, just insert ""Не найдено"" as this entity value.
            ASSISTANT:";

        // The whole image is read into memory up front, and a missing file throws here before any
        // model is loaded.
        var imageBytes = File.ReadAllBytes(imagePath);

        ModelParams parameters = new(modelPath);
        // 29 transformer layers are offloaded to the GPU and any remaining layers run on the CPU;
        // lower this if GPU memory runs out.
        parameters.GpuLayerCount = 29;
        using LLamaWeights model = await LLamaWeights.LoadFromFileAsync(parameters);
        // The context is built from the same parameters, so its size is the ContextSize printed
        // below.
        using var context = model.CreateContext(parameters);
        // Llava Init
        using var clipModel = await MtmdWeights.LoadFromFileAsync(multiModalProj, model, LLama.Native.MtmdContextParams.Default());
        
        // The interactive executor keeps its state in this one context across InferAsync calls, so
        // each later prompt continues the same conversation.
        var ex = new InteractiveExecutor(context, clipModel);
        // The image embedding is queued on the executor before the first inference.
        ex.Embeds.Add(clipModel.LoadMedia(imageBytes));

        Console.ForegroundColor = ConsoleColor.Yellow;
        // The 2048 printed here is a literal that must be kept equal to MaxTokens below by hand.
        Console.WriteLine("The executor has been enabled. In this example, the prompt is printed, the maximum tokens is set to {0} and the context size is {1}.", 2048, parameters.ContextSize );
        Console.WriteLine("To send an image, enter its filename in curly braces, like this {c:/image.jpg}.");

        // A temperature of 0.1 keeps sampling close to greedy, which suits strict JSON output.
        // Generation stops when the model starts a new "\nUSER:" turn or reaches 2048 tokens per
        // reply.
        var inferenceParams = new InferenceParams
        {
            SamplingPipeline = new DefaultSamplingPipeline { Temperature = 0.1f },
            AntiPrompts = new List<string> { "\nUSER:" },
            MaxTokens = 2048
        };

        // The first pass uses the fixed prompt, and each later pass uses the line just typed. The
        // exit check ignores case, so "/EXIT" also ends the loop.
        do
        {
            // Text pieces are written as soon as they are produced instead of after the full
            // reply.
            await foreach (var text in ex.InferAsync(prompt,  inferenceParams))
            {
                Console.Write(text);
            }
            Console.Write(" ");

            Console.ForegroundColor = ConsoleColor.Green;
            prompt = Console.ReadLine();
            Console.WriteLine();
        } while (prompt is null || !prompt.Equals("/exit", StringComparison.OrdinalIgnoreCase));
    }
}
