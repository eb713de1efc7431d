using System.Globalization;

namespace Cyriren.AI.OCR.FixDocuments.Mrz;

/// <summary>
/// Разбор машиночитаемой зоны (MRZ) из двух строк по ICAO 9303
/// </summary>
internal static class MrzServices
{
    private const string RusMrzLetters = "ABVGDE2JZIQKLMNOPRSTUFHC34WXY9678";
    private const string RusLetters = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯ";

    /// <summary>
    /// Дополнить свойства документа данными строк <c>mrz1</c> и <c>mrz2</c>.
    /// Значение берётся из MRZ, только если сходятся его контрольные цифры, иначе остаётся распознанное на странице.
    /// </summary>
    public static Dictionary<string, string> DecodeUniversalMrz(Dictionary<string, string> props, string documentType)
    {
        var line1 = (props.GetValueOrDefault("mrz1") ?? string.Empty).Replace(" ", "");
        var line2 = (props.GetValueOrDefault("mrz2") ?? string.Empty).Replace(" ", "");
        if (line1.Length < 5 || line2.Length < 44)
        {
            return props;
        }

        var result = new Dictionary<string, string>(props);
        var rus = documentType == "rus_passport";
        var numberValid = Check(line2[..9], line2[9]);
        var optionalValid = Check(line2[28..42], line2[42]);
        var allValid = Check(line2[..10] + line2[13..20] + line2[21..43], line2[43]);

        if (allValid)
        {
            var names = line1[5..].Split("<<", 2);
            var givenNames = names.Length > 1 ? names[1].Split('<', StringSplitOptions.RemoveEmptyEntries) : [];
            result["last_name"] = ReadName(names[0], rus);
            if (givenNames.Length > 0)
                result["first_name"] = ReadName(givenNames[0], rus);
            if (givenNames.Length > 1 && rus)
                result["patronymic"] = ReadName(givenNames[1], rus);
            result["sex"] = rus ? (line2[20] == 'M' ? "М" : "Ж") : line2[20].ToString();
        }

        if (Check(line2[13..19], line2[19]))
            result["dob"] = ReadDate(line2[13..19]);

        if (rus && numberValid && optionalValid)
        {
            // серия: 3 цифры в начале и 1 цифра в дополнительных данных
            result["doc_number"] = line2[..3] + line2[28] + line2[3..9];
        }
        else if (!rus && numberValid)
        {
            result["doc_number"] = line2[..9].Replace("<", "");
        }

        if (rus && optionalValid)
        {
            result["issue_date"] = ReadDate(line2[29..35]);
            result["issuer_code"] = line2[35..38] + "-" + line2[38..41];
        }

        return result;
    }

    /// <summary>
    /// Контрольная цифра ICAO 9303: веса 7, 3, 1; '&lt;' = 0, A..Z = 10..35
    /// </summary>
    public static int CheckDigit(string value)
    {
        int[] weights = [7, 3, 1];
        var sum = 0;
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            var v = char.IsAsciiDigit(c) ? c - '0' : char.IsAsciiLetterUpper(c) ? c - 'A' + 10 : 0;
            sum += v * weights[i % 3];
        }

        return sum % 10;
    }

    private static bool Check(string value, char checkDigit) =>
        char.IsAsciiDigit(checkDigit) && CheckDigit(value) == checkDigit - '0';

    private static string ReadName(string value, bool rus) =>
        rus
            ? new string(value.Select(c => RusMrzLetters.IndexOf(c) is var i and >= 0 ? RusLetters[i] : c).ToArray())
            : value.Replace('<', ' ').Trim();

    /// <summary>
    /// YYMMDD в yyyy-MM-dd (читается DateOnly.TryParse при любой культуре); будущий год относится к прошлому веку
    /// </summary>
    private static string ReadDate(string yymmdd)
    {
        var year = int.Parse(yymmdd[..2], CultureInfo.InvariantCulture);
        year += year > DateTime.Today.Year % 100 ? 1900 : 2000;
        return $"{year}-{yymmdd[2..4]}-{yymmdd[4..6]}";
    }
}
