// Программа заглушек: `Weights <папка>` пишет веса-заглушки; `Weights draw <текст.txt> <страница.png|jpg|pdf>` рисует страницу;
// `Weights resources src/Resources` заново обучает ресурсы библиотеки (модель SentencePiece и детектор писем)
using Weights;

if (args is ["draw", var textFile, var imageFile])
{
    using var page = StandInFont.DrawPage(File.ReadAllLines(textFile));
    Pages.Save(page, imageFile);
}
else if (args is ["resources", var resources])
{
    LetterModels.WriteResources(resources);
}
else if (args is [var folder])
{
    StandInWeights.Write(folder);
}
else
{
    Console.WriteLine("Использование: Weights <папка> | Weights draw <текст.txt> <страница.png|jpg|pdf>");
}
