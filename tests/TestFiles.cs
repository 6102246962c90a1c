/*
 * Writes Word, Excel and PDF inputs with the Open XML SDK, ClosedXML and PdfPig into one temp
 * folder, made when the instance is built, and returns full paths. Dispose deletes the folder with
 * its contents.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Dalnodex.Tests;

/// <summary>
/// A temporary folder per test, with the documents, workbooks and PDFs the tests read.
/// </summary>
public sealed class TestFiles : IDisposable
{
    /// <summary>
    /// The prefix plus a generated suffix gives each instance its own folder. System.IO is spelled
    /// out because this property shadows the Directory type.
    /// </summary>
    public string Directory { get; } = System.IO.Directory.CreateTempSubdirectory("dalnodex-tests-").FullName;

    /// <summary>
    /// Only joins the name; no file or subfolder is created.
    /// </summary>
    public string PathOf(string name) => Path.Combine(Directory, name);

    public string Docx(string name, params string[] paragraphs)
    {
        var path = PathOf(name);
        using var document = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        // Each string becomes one paragraph with a single run and no page breaks.
        main.Document = new Document(new Body(paragraphs.Select(text => new Paragraph(new Run(new Text(text))))));
        main.Document.Save();
        return path;
    }

    public string Workbook(string name, string sheetName, params (string Acronym, string Definition)[] rows)
    {
        var path = PathOf(name);
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet(sheetName);
        // Rows start at A1 with no header row, and ClosedXML cells are 1-based, hence index + 1.
        for (var index = 0; index < rows.Length; index++)
        {
            sheet.Cell(index + 1, 1).Value = rows[index].Acronym;
            sheet.Cell(index + 1, 2).Value = rows[index].Definition;
        }

        workbook.SaveAs(path);
        return path;
    }

    public string Pdf(string name, params string[] pages)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in pages)
        {
            // Each string becomes its own A4 page, in Helvetica 12 at point (50, 700).
            builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText(text, 12, new PdfPoint(50, 700), font);
        }

        var path = PathOf(name);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    public void Dispose() => System.IO.Directory.Delete(Directory, recursive: true);
}
