namespace Cyriren.AI.OCR.Tests;

/// <summary>Веса-заглушки в рабочей папке теста (пишутся один раз) и страницы, нарисованные шрифтом заглушек</summary>
static class StandIns
{
    /// <summary>
    /// Lazy writes the weights once per test process, and the new current directory makes relative
    /// weight paths resolve here.
    /// </summary>
    static readonly Lazy<string> Folder = new(() =>
    {
        var folder = Directory.CreateTempSubdirectory("stand-ins").FullName;
        Weights.StandInWeights.Write(folder);
        Directory.SetCurrentDirectory(folder);
        return folder;
    });

    /// <summary>
    /// For tests that draw nothing but still need the weights in place.
    /// </summary>
    public static void Use() => _ = Folder.Value;

    /// <summary>Нарисовать страницу (png, jpg или pdf) в папке заглушек</summary>
    public static string Draw(string name, params string[] lines)
    {
        var path = Path.Combine(Folder.Value, name);
        // Names may include a subfolder, as "Samples/sample.jpg" does.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var page = Weights.StandInFont.DrawPage(lines);
        Weights.Pages.Save(page, path);
        return path;
    }

    /// <summary>Нарисовать фото паспорта (поля по шаблону rus_passport) в папке заглушек</summary>
    public static string DrawPassport(string name, Dictionary<string, string> fields, bool upsideDown = false)
    {
        var path = Path.Combine(Folder.Value, name);
        using var photo = Weights.StandInFont.DrawPassport(fields, upsideDown);
        Weights.Pages.Save(photo, path);
        return path;
    }
}
