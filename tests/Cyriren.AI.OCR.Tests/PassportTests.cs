/*
 * Runs the fixed-document recognizer on passport photos drawn by StandIns.DrawPassport and checks
 * the PassportRu it returns. It also tests two lower-level steps: photo localization and the
 * splitting of a long text segment. Ivanov supplies a consistent set of printed fields and MRZ
 * lines and leaves only the printed number to each test, so a test can set the printed number and
 * the MRZ apart and see which source wins. Inputs arrive as a path, a byte array and a stream,
 * covering each Recognize overload.
 */
using System.Globalization;
using Cyriren.AI.OCR.FixDocuments;
using OpenCvSharp;

namespace Cyriren.AI.OCR.Tests;

public class PassportTests
{
    static Dictionary<string, string> Ivanov(string printedNumber) => new()
    {
        ["last_name"] = "ИВАНОВ", ["first_name"] = "ИВАН", ["patronymic"] = "ИВАНОВИЧ", ["sex"] = "МУЖ.",
        ["dob"] = "15.05.1980", ["issuer"] = "ОВД РАЙОНА АРБАТ", ["issue_date"] = "20.06.2005", ["issuer_code"] = "772-001",
        ["doc_number_sp"] = printedNumber,
        ["mrz1"] = "PNRUSIVANOV<<IVAN<IVANOVI3<<<<<<<<<<<<<<<<<<", ["mrz2"] = "4501234568RUS8005159M<<<<<<<9050620772001<70",
    };

    [Fact]
    public void PassportPhotoGivesThePassportFields()
    {
        using var recognizer = Engine.BuildFixDocumentsRecognizer();

        // The printed number, which here matches the MRZ, is kept as written in Properties under
        // doc_number_sp, while Series and Number hold its two parts.
        var passport = Assert.IsType<PassportRu>(Assert.Single(recognizer.Recognize(StandIns.DrawPassport("ivanov.png", Ivanov("4509123456")))));

        Assert.Equal(("ИВАНОВ", "ИВАН", "ИВАНОВИЧ", Gender.Male), (passport.LastName, passport.FirstName, passport.MiddleName, passport.Gender));
        Assert.Equal((new DateOnly(1980, 5, 15), new DateOnly(2005, 6, 20)), (passport.BirthDate, passport.IssueDate));
        Assert.Equal(("4509", "123456", "ОВД РАЙОНА АРБАТ", "772-001"), (passport.Series, passport.Number, passport.Issuer, passport.IssuerCode));
        Assert.Equal("4509123456", passport.Properties["doc_number_sp"]);
    }

    [Fact]
    public void UpsideDownPassportIsFlippedAndReadForAnotherPerson()
    {
        // A second person with female sex and other dates shows that the values are read from the
        // page; upsideDown draws the photo inverted, and this test reads it through the byte-array
        // overload.
        var path = StandIns.DrawPassport("smirnova.png", new()
        {
            ["last_name"] = "СМИРНОВА", ["first_name"] = "АННА", ["patronymic"] = "СЕРГЕЕВНА", ["sex"] = "ЖЕН.",
            ["dob"] = "02.01.1992", ["issuer"] = "ГУ МВД РОССИИ", ["issue_date"] = "04.03.2012", ["issuer_code"] = "500-123",
            ["doc_number_sp"] = "4511654321",
            ["mrz1"] = "PNRUSSMIRNOVA<<ANNA<SERGEEVNA<<<<<<<<<<<<<<<", ["mrz2"] = "4516543213RUS9201028F<<<<<<<1120304500123<04",
        }, upsideDown: true);

        var passport = Assert.IsType<PassportRu>(Assert.Single(Engine.BuildFixDocumentsRecognizer().Recognize(File.ReadAllBytes(path))));

        Assert.Equal(("СМИРНОВА", "АННА", "СЕРГЕЕВНА", Gender.Female), (passport.LastName, passport.FirstName, passport.MiddleName, passport.Gender));
        Assert.Equal(("4511", "654321", "ГУ МВД РОССИИ", "500-123"), (passport.Series, passport.Number, passport.Issuer, passport.IssuerCode));
    }

    [Fact]
    public void DamagedPrintedNumberIsTakenFromTheMrz()
    {
        using var photo = File.OpenRead(StandIns.DrawPassport("damaged.png", Ivanov("4509999999")));

        var passport = Assert.IsType<PassportRu>(Assert.Single(Engine.BuildFixDocumentsRecognizer().Recognize(photo)));

        // The printed value 4509999999 stays in Properties, while Series and Number follow the MRZ
        // with 4509 and 123456, so the two sources are kept apart.
        Assert.Equal("4509999999", passport.Properties["doc_number_sp"]);
        Assert.Equal(("4509", "123456"), (passport.Series, passport.Number));
    }

    [Fact]
    public void PrintedDatesAreDayMonthYearUnderAnyCulture()
    {
        var fields = Ivanov("4509123456");
        fields["dob"] = "04.03.1981";
        // Because the MRZ birth date fails its check, BirthDate must come from the printed
        // 04.03.1981; a month-first en-US parse would give April 3, so expecting March 4 proves
        // that day-month-year order is used.
        fields["mrz2"] = "4501234568RUS8005150M<<<<<<<9050620772001<70"; // контрольная цифра даты рождения не сходится
        var path = StandIns.DrawPassport("dates.png", fields);
        // CurrentCulture is restored in finally, so a failing assertion does not leave en-US set
        // for later tests on this thread.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        try
        {
            var passport = Assert.IsType<PassportRu>(Assert.Single(Engine.BuildFixDocumentsRecognizer().Recognize(path)));

            Assert.Equal(new DateOnly(1981, 3, 4), passport.BirthDate);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void PhotoWithOnlySmallLightSpotsIsLocalizedAsItIs()
    {
        StandIns.Use();
        // тёмное фото с 16 светлыми пятнами: вместе больше 5% кадра, каждое меньше 1%
        using var photo = new Mat(1000, 1000, MatType.CV_8UC3, Scalar.Black);
        for (var i = 0; i < 16; i++)
            Cv2.Rectangle(photo, new Rect(90 + i % 4 * 250, 90 + i / 4 * 250, 80, 80), Scalar.White, -1);

        // Each spot is 80 × 80 = 6,400 pixels, which is 0.64% of the 1,000,000-pixel frame, and
        // the 16 spots together cover 102,400 pixels, about 10%; Localize is expected to return
        // the very same Mat as its only result.
        var localized = new FixDocuments.Localizer.ImageLocalizer(new()).Localize(photo);

        Assert.Same(photo, Assert.Single(localized));
    }

    [Fact]
    public void LongSegmentIsSplitAtWideWhiteGaps()
    {
        StandIns.Use();
        using var page = Weights.StandInFont.DrawPage(["ОТДЕЛОМ     ВНУТРЕННИХ     ДЕЛ"]);
        using var image = Mat.FromImageData(page.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
        // The cast to the concrete class is needed to reach SplitLongSegment.
        var recognizer = (FixDocumentsRecognizer)Engine.BuildFixDocumentsRecognizer();

        // Each part is expected to keep the input's second and fourth entries, 41 and 32, while
        // the cut points are checked on entries 0 and 2.
        var parts = recognizer.SplitLongSegment(image, [34, 41, 372, 32, 0, 0, 0]);

        Assert.Equal(3, parts.Count);
        Assert.All(parts, p => Assert.Equal((41, 32), (p[1], p[3])));
        // 7, 12 and 27 are the character positions where the first word ends and where the second
        // and third words start in the drawn line, with five spaces between words; each bound
        // allows one step of 12 as slack.
        Assert.True(parts[0][0] + parts[0][2] <= 40 + 7 * 12 + 12 && parts[1][0] >= 40 + 12 * 12 - 12);
        Assert.True(parts[2][0] >= 40 + 27 * 12 - 12);
    }
}
