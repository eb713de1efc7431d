// Шрифт заглушек OCR: DejaVu Sans Mono 20 px без сглаживания, символ на каждые 12 px, чёрным по белому.
// Этим же помощником рисуются эталоны символов для моделей-заглушек и страницы, которые им дают.
using Cyriren.AI.OCR.FixDocuments.Categorizer;
using SkiaSharp;

namespace Weights;

public static class StandInFont
{
    public const int Advance = 12, CellHeight = 24, Ascent = 19, LinePitch = 36, Margin = 40;

    /// <summary>Сторона страницы: повёрнутая выпрямителем на 4° страница ещё не шире 1024 px и не уменьшается для детектора</summary>
    public const int PageSize = 940;
    const string FontPath = "/usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf";

    static readonly SKFont Font = new(SKTypeface.FromFile(FontPath), 20)
    {
        Edging = SKFontEdging.Alias, Subpixel = false, Hinting = SKFontHinting.Normal
    };

    static readonly SKPaint Ink = new() { Color = SKColors.Black, IsAntialias = false };

    /// <summary>Написать строку: каждый символ в своей ячейке Advance, baseline — целая строка пикселей</summary>
    public static void DrawText(SKCanvas canvas, string text, int x, int baseline)
    {
        for (var i = 0; i < text.Length; i++)
            canvas.DrawText(text[i].ToString(), x + i * Advance, baseline, SKTextAlign.Left, Font, Ink);
    }

    /// <summary>Эталон символа: ячейка CellHeight x Advance, 1 — чернила</summary>
    public static float[,] Glyph(char c)
    {
        using var bitmap = new SKBitmap(Advance, CellHeight);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            DrawText(canvas, c.ToString(), 0, Ascent);
        }

        var glyph = new float[CellHeight, Advance];
        for (var y = 0; y < CellHeight; y++)
            for (var x = 0; x < Advance; x++)
                glyph[y, x] = bitmap.GetPixel(x, y).Red < 128 ? 1 : 0;
        return glyph;
    }

    /// <summary>
    /// Нарисовать страницу шириной PageSize: строка — текст с шагом LinePitch; подряд идущие строки вида
    /// "|ячейка|ячейка|" — таблица с линиями 2 px и строками высотой 48 px
    /// </summary>
    public static SKBitmap DrawPage(IReadOnlyList<string> lines)
    {
        var height = Math.Max(PageSize, Margin * 2 + lines.Sum(l => l.StartsWith('|') ? 48 : LinePitch));
        var bitmap = new SKBitmap(PageSize, height);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        var y = Margin;
        for (var i = 0; i < lines.Count; i++)
        {
            if (!lines[i].StartsWith('|'))
            {
                DrawText(canvas, lines[i], Margin, y + (LinePitch - CellHeight) / 2 + Ascent);
                y += LinePitch;
                continue;
            }

            var rows = lines.Skip(i).TakeWhile(l => l.StartsWith('|')).Select(l => l.Trim('|').Split('|')).ToList();
            var widths = Enumerable.Range(0, rows[0].Length).Select(c => rows.Max(r => r[c].Length) * Advance + 2 * Advance).ToArray();
            var line = new SKPaint { Color = SKColors.Black, StrokeWidth = 2, IsAntialias = false };
            var right = Margin + widths.Sum();
            for (var r = 0; r <= rows.Count; r++)
                canvas.DrawRect(Margin, y + r * 48, right - Margin + 2, 2, line);
            for (int c = 0, x = Margin; c <= widths.Length; x += c < widths.Length ? widths[c] : 0, c++)
                canvas.DrawRect(x, y, 2, rows.Count * 48 + 2, line);
            for (var r = 0; r < rows.Count; r++)
                for (int c = 0, x = Margin; c < widths.Length; x += widths[c], c++)
                    DrawText(canvas, rows[r][c], x + Advance, y + r * 48 + 12 + Ascent);
            y += rows.Count * 48;
            i += rows.Count - 1;
        }

        return bitmap;
    }


    /// <summary>
    /// Нарисовать фото паспорта: белая карточка 632x462 на сером фоне 896x672, поля — строками на местах шаблона
    /// rus_passport библиотеки (многострочное поле — слово на строку, поле с rotate — повёрнуто на 90°)
    /// </summary>
    public static SKBitmap DrawPassport(IReadOnlyDictionary<string, string> fields, bool upsideDown = false)
    {
        var pattern = FixDocumentsPatternsParser.ParseCsv("patterns_rel.csv").First(p => p.Name == "rus_passport");
        using var card = new SKBitmap(632, 462);
        using (var canvas = new SKCanvas(card))
        {
            canvas.Clear(SKColors.White);
            foreach (var (name, value) in fields)
            {
                var field = pattern.Fields[name][0];
                var (x, y) = ((int)Math.Round(field.X * card.Width), (int)Math.Round(field.Y * card.Height));
                if (field.Rotate)
                {
                    canvas.Save();
                    canvas.RotateDegrees(90, x, y);
                    DrawText(canvas, value, x + 6, y - (LinePitch - CellHeight) / 2 - CellHeight + Ascent);
                    canvas.Restore();
                    continue;
                }

                var rows = field.Multirow ? value.Split(' ') : [value];
                for (var r = 0; r < rows.Length; r++)
                    DrawText(canvas, rows[r], x + 6, y + r * LinePitch + (LinePitch - CellHeight) / 2 + Ascent);
            }
        }

        var photo = new SKBitmap(896, 672);
        using (var canvas = new SKCanvas(photo))
        {
            canvas.Clear(new SKColor(80, 80, 80));
            if (upsideDown)
                canvas.RotateDegrees(180, 96 + card.Width / 2f, 96 + card.Height / 2f);
            canvas.DrawBitmap(card, 96, 96);
        }

        return photo;
    }
}
