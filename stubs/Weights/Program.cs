// Программа заглушек: `Weights <папка>` пишет веса-заглушки; `Weights draw <текст.txt> <страница.png|jpg|pdf>` рисует страницу;
// `Weights passport <поля.txt> <фото.png> [flip]` рисует паспорт (строки поле=значение, flip — вверх ногами);
// `Weights resources src/Resources` заново обучает ресурсы библиотеки (модель SentencePiece и детектор писем)
using Weights;

if (args is ["draw", var textFile, var imageFile])
{
    using var page = StandInFont.DrawPage(File.ReadAllLines(textFile));
    Pages.Save(page, imageFile);
}
else if (args is ["passport", var fieldsFile, var photoFile, ..var flip])
{
    var fields = File.ReadAllLines(fieldsFile).Where(l => l.Contains('=')).ToDictionary(l => l[..l.IndexOf('=')], l => l[(l.IndexOf('=') + 1)..]);
    using var photo = StandInFont.DrawPassport(fields, flip is ["flip"]);
    Pages.Save(photo, photoFile);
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
    Console.WriteLine("Использование: Weights <папка> | Weights draw <текст.txt> <страница.png|jpg|pdf> | " +
                      "Weights passport <поля.txt> <фото.png> [flip] | Weights resources <папка ресурсов>");
}
