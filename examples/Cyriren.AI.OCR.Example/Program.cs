// Пример использования библиотеки: распознавание документа, разбор письма, паспорт и мультимодальный чат
using Cyriren.AI.OCR;
using Cyriren.AI.OCR.Correspondence;

// Each case matches an exact number of arguments, so an extra argument or no arguments at all
// falls through to the usage line.
switch (args)
{
    case ["document", var file]:
    {
        // The braces around the case give `using var` a scope, so the recognizer is disposed when
        // this case ends rather than at the end of the switch.
        using var recognizer = Engine.BuildDocumentRecognizer();
        var document = recognizer.RecognizeDocument(file);
        Console.WriteLine(document.Text);
        // Tables from all pages, in page order, are printed as CSV after the whole recognized
        // text.
        foreach (var table in document.Pages.SelectMany(p => p.Tables))
            Console.WriteLine(table.ToCSVText());
        break;
    }
    case ["letter", var file]:
    {
        var letter = Engine.BuildCorrespondenceParser().ParseDocument(file);
        // A null result means the file was not taken for a business letter, so the case stops
        // before any field is read.
        if (letter is null)
        {
            Console.WriteLine("Это не деловое письмо");
            break;
        }

        Console.WriteLine($"Организация-отправитель: {letter.SenderOrganization}");
        Console.WriteLine($"Телефон: {letter.OrgPhone}");
        Console.WriteLine($"ИНН: {letter.Inn}");
        Console.WriteLine($"КПП: {letter.Kpp}");
        Console.WriteLine($"E-mail: {letter.OrgMail}");
        Console.WriteLine($"Адрес: {letter.Location}");
        Console.WriteLine($"Номер: {letter.SenderNumber}");
        Console.WriteLine($"Дата: {letter.SenderDate}");
        foreach (var a in letter.Addressee)
            Console.WriteLine($"Адресат: {a.Name}; должность: {a.JobTitle}; организация: {a.Org}");
        foreach (var s in letter.Sender)
            Console.WriteLine($"Отправитель: {s.Name}; должность: {s.JobTitle}; организация: {s.Org}");
        Console.WriteLine($"Исполнитель: {letter.Executor.Name}; телефон: {letter.Executor.Phone}; e-mail: {letter.Executor.Email}");
        Console.WriteLine(letter.RecognizedDocument.Text);
        break;
    }
    case ["passport", var file]:
    {
        using var recognizer = Engine.BuildFixDocumentsRecognizer();
        // One file can yield several recognized documents. Each document prints its type, then the
        // passport fields if it is a PassportRu, then every entry of Properties.
        foreach (var document in recognizer.Recognize(file))
        {
            Console.WriteLine(document.FixDocumentType);
            if (document is PassportRu p)
                Console.WriteLine($"  {p.LastName} {p.FirstName} {p.MiddleName}, пол {p.Gender}, дата рождения {p.BirthDate}\n" +
                                  $"  серия {p.Series} номер {p.Number}, выдан {p.IssueDate} {p.Issuer}, код подразделения {p.IssuerCode}");
            foreach (var (key, value) in document.Properties)
                Console.WriteLine($"  {key}: {value}");
        }
        break;
    }
    case ["llava"]:
        // The llava mode takes no file argument, and the top-level code awaits it before leaving
        // the switch.
        await new LlavaInteractiveModeExecute().Run();
        break;
    default:
        Console.WriteLine("Использование: document FILE | letter FILE | passport FILE | llava");
        break;
}
