/*
 * Runs the extraction workflow and exporters built by ModernDalnodexServices end to end, on files
 * that TestFiles writes to a temporary folder. The requests differ only in sort mode, page mode or
 * the exact-page flag, and each test checks the rows, pages, definitions and fidelity that come
 * back. The exporter test writes a result built by hand and reads the files back.
 */
using Dalnodex.Core.Extraction;
using Dalnodex.Infrastructure;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dalnodex.Tests;

public sealed class ExtractionJobTests : IDisposable
{
    /// <summary>
    /// xUnit makes one instance per test, so every test gets its own folder.
    /// </summary>
    private readonly TestFiles files = new();

    public void Dispose() => files.Dispose();

    [Fact]
    public async Task Docx_with_workbook_gives_rows_definitions_pages_in_both_sort_modes()
    {
        var document = files.Docx("input.docx", "The NASA report cites FBI data.", "NASA again, and CIA.");
        // NASA is listed twice on the Master sheet, and the test expects both definitions joined
        // in sheet order.
        var workbook = files.Workbook("definitions.xlsx", "Master",
            ("NASA", "National Aeronautics and Space Administration"),
            ("FBI", "Federal Bureau of Investigation"),
            ("NASA", "Space agency"));
        var workflow = ModernDalnodexServices.CreateExtractionWorkflow();

        // With the exact-page flag off, the .docx is read without Word automation.
        var alphabetical = await workflow.ExtractAsync(
            new ExtractionRequest(document, workbook, AcronymCategory.TwoPlusCapitalLetters, AcronymSortMode.Alphabetical, PageReportingMode.AllPages, RequireExactWordPageNumbers: false),
            CancellationToken.None);
        var firstAppearance = await workflow.ExtractAsync(
            new ExtractionRequest(document, workbook, AcronymCategory.TwoPlusCapitalLetters, AcronymSortMode.FirstAppearance, PageReportingMode.AllPages, RequireExactWordPageNumbers: false),
            CancellationToken.None);

        // CIA has no workbook entry but still gets a row.
        Assert.Equal(["CIA", "FBI", "NASA"], alphabetical.Rows.Select(row => row.Acronym));
        Assert.Equal(["NASA", "FBI", "CIA"], firstAppearance.Rows.Select(row => row.Acronym));
        var nasa = alphabetical.Rows.Single(row => row.Acronym == "NASA");
        Assert.Equal("National Aeronautics and Space Administration, Space agency", nasa.Definition);
        // AllPages lists one page per occurrence: NASA occurs once in each paragraph, and both
        // occurrences are reported on page 1 with StructureOnly fidelity.
        Assert.Equal([1, 1], nasa.Pages);
        Assert.Null(alphabetical.Rows.Single(row => row.Acronym == "CIA").Definition);
        Assert.Equal(DocumentFidelity.StructureOnly, alphabetical.Fidelity);
    }

    [Fact]
    public async Task Two_page_pdf_reports_first_page_or_all_pages_per_acronym()
    {
        var pdf = files.Pdf("input.pdf", "NASA and FBI on page one.", "NASA returns on page two.");
        var workflow = ModernDalnodexServices.CreateExtractionWorkflow();

        // A whitespace definitions path and an empty one are both accepted, with no workbook file.
        var firstPage = await workflow.ExtractAsync(
            new ExtractionRequest(pdf, " ", AcronymCategory.TwoPlusCapitalLetters, AcronymSortMode.Alphabetical, PageReportingMode.FirstPage),
            CancellationToken.None);
        var allPages = await workflow.ExtractAsync(
            new ExtractionRequest(pdf, "", AcronymCategory.TwoPlusCapitalLetters, AcronymSortMode.Alphabetical, PageReportingMode.AllPages),
            CancellationToken.None);

        // FirstPage keeps only the page of the first occurrence, while AllPages gives NASA pages 1
        // and 2 of the PDF.
        Assert.Equal([1], firstPage.Rows.Single(row => row.Acronym == "NASA").Pages);
        Assert.Equal([1, 2], allPages.Rows.Single(row => row.Acronym == "NASA").Pages);
        Assert.Equal([1], allPages.Rows.Single(row => row.Acronym == "FBI").Pages);
        Assert.Equal(DocumentFidelity.PageExact, allPages.Fidelity);
    }

    [Fact]
    public async Task Word_paths_and_unknown_types_are_unsupported_without_word()
    {
        var docx = files.Docx("exact.docx", "NASA");
        var doc = files.PathOf("legacy.doc");
        File.WriteAllText(doc, "NASA");
        var text = files.PathOf("notes.txt");
        File.WriteAllText(text, "NASA");
        var workflow = ModernDalnodexServices.CreateExtractionWorkflow();

        // A .docx with the exact-page flag on and a .doc both need Word automation, while the .txt
        // is refused by its extension.
        foreach (var (path, exact) in new[] { (docx, true), (doc, false), (text, false) })
        {
            var exception = await Assert.ThrowsAsync<UnsupportedDocumentException>(() => workflow.ExtractAsync(
                new ExtractionRequest(path, "", AcronymCategory.TwoPlusCapitalLetters, AcronymSortMode.Alphabetical, PageReportingMode.FirstPage, exact),
                CancellationToken.None));
            Assert.Contains(path == text ? "Unsupported document type: .txt" : "Word.Application is not registered", exception.Message);
        }
    }

    [Fact]
    public async Task Exporters_write_quoted_csv_and_a_word_table()
    {
        var exporters = ModernDalnodexServices.CreateExporters();
        // The first row carries a comma and quotes to exercise CSV escaping, and null! forces a
        // null definition.
        var result = new ExtractionResult(
            [new AcronymResultRow("R&D", "Research, \"development\"", [2, 5], 0), new AcronymResultRow("CIA", null!, [1], 1)],
            DocumentFidelity.StructureOnly,
            []);
        // The out subfolder does not exist yet, so the CSV exporter must create it.
        var csvPath = files.PathOf("out/result.csv");
        var docxPath = files.PathOf("empty.docx");

        await exporters["CSV"].ExportAsync(result, csvPath, CancellationToken.None);
        await exporters["docx"].ExportAsync(result with { Rows = [] }, docxPath, CancellationToken.None);

        // Fields with commas or quotes are quoted and their inner quotes doubled. The page list
        // 2,5 is quoted for the same reason, and a null definition gives an empty field.
        Assert.Equal(
            ["Acronym,Definition,Page", "R&D,\"Research, \"\"development\"\"\",\"2,5\"", "CIA,,1"],
            File.ReadAllLines(csvPath));
        using var document = WordprocessingDocument.Open(docxPath, false);
        var rows = document.MainDocumentPart!.Document!.Body!.Descendants<TableRow>()
            .Select(row => string.Join("|", row.Elements<TableCell>().Select(cell => cell.InnerText)))
            .ToArray();
        // An empty result still gets a No Acronyms Found row with two empty cells, and no
        // validation error may point at a table cell.
        Assert.Equal(["Acronym|Definition|Page", "No Acronyms Found||"], rows);
        Assert.DoesNotContain(new OpenXmlValidator().Validate(document), error => error.Node is TableCell);
    }
}
