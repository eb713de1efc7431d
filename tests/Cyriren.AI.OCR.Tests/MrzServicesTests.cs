/*
 * Feeds DecodeUniversalMrz a set of page values with the rus_passport template and checks which
 * fields the machine-readable lines override. Page keeps the printed name, the dates and the first
 * MRZ line fixed and varies only the second line. A single altered digit there decides whether the
 * number and the name come out.
 */
using Cyriren.AI.OCR.FixDocuments.Mrz;

namespace Cyriren.AI.OCR.Tests;

public class MrzServicesTests
{
    private static Dictionary<string, string> Page(string mrz2) => new()
    {
        ["last_name"] = "ИВАНОВ", ["dob"] = "15.05.1980", ["issue_date"] = "20.06.2005",
        ["mrz1"] = "PNRUSIVANOV<<IVAN<IVANOVI3<<<<<<<<<<<<<<<<<<", ["mrz2"] = mrz2,
    };

    [Fact]
    public void ValidRussianMrzGivesTheFields()
    {
        var props = MrzServices.DecodeUniversalMrz(Page("4501234568RUS8005159M<<<<<<<9050620772001<70"), "rus_passport");

        Assert.Equal("ИВАНОВ", props["last_name"]);
        Assert.Equal("ИВАН", props["first_name"]);
        Assert.Equal("ИВАНОВИЧ", props["patronymic"]);
        Assert.Equal("М", props["sex"]);
        Assert.Equal("4509123456", props["doc_number"]);
        Assert.Equal("772-001", props["issuer_code"]);
        // The birth date only has to parse, while issue_date is expected in ISO yyyy-MM-dd form
        // even though the page gave 20.06.2005.
        Assert.True(DateOnly.TryParse(props["dob"], out var dob));
        Assert.Equal(new DateOnly(1980, 5, 15), dob);
        Assert.Equal("2005-06-20", props["issue_date"]);
    }

    [Fact]
    public void FieldsWhoseCheckDigitFailsKeepThePageValues()
    {
        // номер испорчен (5 вместо 4), дата рождения и дополнительные данные целы
        var props = MrzServices.DecodeUniversalMrz(Page("4501235568RUS8005159M<<<<<<<9050620772001<70"), "rus_passport");

        Assert.False(props.ContainsKey("doc_number"));
        Assert.False(props.ContainsKey("first_name"));
        // When the number's check fails, first_name and doc_number are both absent, yet dob is
        // still rewritten from 15.05.1980 to ISO form and issuer_code still comes out.
        Assert.Equal("1980-05-15", props["dob"]);
        Assert.Equal("772-001", props["issuer_code"]);
    }
}
