/*
 * Runs the interactive chat on a drawn sample image with console input "hello" then "/exit", and
 * requires over 100 characters of output after the image marker.
 */
using Cyriren.AI.OCR.Correspondence;

namespace Cyriren.AI.OCR.Tests;

public class ChatTests
{
    [Fact]
    public async Task ChatShowsTheSampleStreamsAnswersAndEndsOnExit()
    {
        StandIns.Draw(Path.Combine("Samples", "sample.jpg"), "ООО «Ромашка»", "Исх. № 125 от 15.03.2024");
        var output = new StringWriter();
        var (stdin, stdout) = (Console.In, Console.Out);
        Console.SetIn(new StringReader("hello\n/exit\n"));
        Console.SetOut(output);
        try
        {
            await new LlavaInteractiveModeExecute().Run();
        }
        finally
        {
            // Restored in finally so a throwing Run leaves later tests on the real console.
            Console.SetIn(stdin);
            Console.SetOut(stdout);
        }

        var answer = output.ToString().Split("{c:/image.jpg}.")[1];
        Assert.True(answer.Trim().Length > 100, answer);
    }
}
