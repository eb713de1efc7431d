using Cyriren.AI.OCR.Correspondence;

namespace Cyriren.AI.OCR.Tests;

public class LetterParsingTests
{
    [Fact]
    public void LetterFieldsComeBackFromThePage()
    {
        // The body line carries a misspelling, and the last assertion expects the corrected
        // spelling in RecognizedDocument.Text.
        var path = StandIns.Draw("letter.png",
            "ООО «Ромашка»", "ИНН/КПП 7701234567/770101001", "Тел. +7(495)123-45-67", "E-mail: info@romashka.ru",
            "г. Москва, ул. Ленина, д. 5", "", "Исх. № 125 от 15.03.2024", "",
            "Генеральному директору", "ООО «Лютик»", "Петрову П.П.", "",
            "Уважаемый Петр Петрович!", "Просим рассмотреть наше предлажение", "о поставке бумаги.", "",
            "Генеральный директор", "ООО «Ромашка»", "Иванов И.И.", "",
            "Исполнитель: Сидорова А.А.", "Тел. +7(495)765-43-21", "sidorova@romashka.ru");

        var letter = Engine.BuildCorrespondenceParser().ParseDocument(path);

        Assert.NotNull(letter);
        Assert.Equal(("ООО «Ромашка»", "+7(495)123-45-67", "7701234567", "770101001", "info@romashka.ru"),
            (letter.SenderOrganization, letter.OrgPhone, letter.Inn, letter.Kpp, letter.OrgMail));
        Assert.Equal(("г. Москва, ул. Ленина, д. 5", "125", "15.03.2024"), (letter.Location, letter.SenderNumber, letter.SenderDate));
        var addressee = Assert.Single(letter.Addressee);
        Assert.Equal(("Петрову П.П.", "Генеральному директору", "ООО «Лютик»"), (addressee.Name, addressee.JobTitle, addressee.Org));
        var sender = Assert.Single(letter.Sender);
        Assert.Equal(("Иванов И.И.", "Генеральный директор", "ООО «Ромашка»"), (sender.Name, sender.JobTitle, sender.Org));
        Assert.Equal(("Сидорова А.А.", "+7(495)765-43-21", "sidorova@romashka.ru"), (letter.Executor.Name, letter.Executor.Phone, letter.Executor.Email));
        Assert.Contains("Просим рассмотреть наше предложение", letter.RecognizedDocument.Text);
    }

    [Fact]
    public void PriceListIsNoLetter()
    {
        var path = StandIns.Draw("price.png", "Прайс-лист на канцелярские товары", "Цены указаны в рублях с НДС.", "",
            "|Товар|Цена|", "|Бумага А4|250|", "|Ручка синяя|40|", "|Карандаш|15|");

        // This page has a title, a note and a price table but no addressee, signature or outgoing
        // number, and it is expected to give null.
        Assert.Null(Engine.BuildCorrespondenceParser().ParseDocument(path));
    }

    [Fact]
    public void LongTextIsCutIntoOverlappingWindows()
    {
        StandIns.Use();
        var parser = (CorrespondenceParser)Engine.BuildCorrespondenceParser();
        var words = Enumerable.Range(0, 700).Select(i => i % 2 == 0 ? "Просим" : "ответ").ToList();

        var (ids, mask, tokens, residue) = parser.PrepareInput(words);

        Assert.Equal(702, tokens.InputIds.Count);
        Assert.Equal(2, ids.Count);
        Assert.All(ids.Concat(mask), w => Assert.Equal(512, w.Count));
        // Windows are 512 long and the second one starts at token 412, so the two windows share
        // 100 tokens; the second holds the remaining 702 − 412 = 290 real tokens, which is also
        // the residue.
        Assert.Equal(tokens.InputIds.Skip(412).Take(290), ids[1].Take(290));
        Assert.Equal(290, residue);
        // The mask switches from 1 to 0 right after the 290th real token, and padded positions
        // such as index 300 hold id 1.
        Assert.Equal([1, 0], mask[1].Skip(289).Take(2));
        Assert.Equal(1, ids[1][300]);
    }
}
