using Dalnodex.Core.Extraction;
using Dalnodex.Infrastructure;

namespace Dalnodex.Tests;

public sealed class ExtractionJobTests : IDisposable
{
    private readonly TestFiles files = new();

    public void Dispose() => files.Dispose();

    [Fact]
    public async Task Docx_with_workbook_gives_rows_definitions_pages_in_both_sort_modes()
    {
        var document = files.Docx("input.docx", "The NASA report cites FBI data.", "NASA again, and CIA.");
        var workbook = files.Workbook("definitions.xlsx", "Master",
            ("NASA", "National Aeronautics and Space Administration"),
            ("FBI", "Federal Bureau of Investigation"),
            ("NASA", "Space agency"));
        var workflow = ModernDalnodexServices.CreateExtractionWorkflow();

        var alphabetical = await workflow.ExtractAsync(
            new ExtractionRequest(document, workbook, AcronymCategory.TwoPlusCapitalLetters, AcronymSortMode.Alphabetical, PageReportingMode.AllPages, RequireExactWordPageNumbers: false),
            CancellationToken.None);
        var firstAppearance = await workflow.ExtractAsync(
            new ExtractionRequest(document, workbook, AcronymCategory.TwoPlusCapitalLetters, AcronymSortMode.FirstAppearance, PageReportingMode.AllPages, RequireExactWordPageNumbers: false),
            CancellationToken.None);

        Assert.Equal(["CIA", "FBI", "NASA"], alphabetical.Rows.Select(row => row.Acronym));
        Assert.Equal(["NASA", "FBI", "CIA"], firstAppearance.Rows.Select(row => row.Acronym));
        var nasa = alphabetical.Rows.Single(row => row.Acronym == "NASA");
        Assert.Equal("National Aeronautics and Space Administration, Space agency", nasa.Definition);
        Assert.Equal([1, 1], nasa.Pages);
        Assert.Null(alphabetical.Rows.Single(row => row.Acronym == "CIA").Definition);
        Assert.Equal(DocumentFidelity.StructureOnly, alphabetical.Fidelity);
    }
}
