/*
 * Tests the extraction rules beneath the workflow. It covers the regex LegacyAcronymPatternBuilder
 * builds for each category set and RegexAcronymExtractor on a DocumentText built by hand. It also
 * covers the page merge in ExtractionResult.WithPageNumbers and the workbook loader's refusal of a
 * file with no Master sheet.
 */
using Dalnodex.Core.Extraction;
using Dalnodex.Infrastructure.Documents;

namespace Dalnodex.Tests;

public sealed class ExtractionRuleTests
{
    /// <summary>
    /// Matches must be whole tokens: ABCx and xABC give nothing and 2024 is no acronym. With only
    /// Numbers set, a plain ABC is not matched either.
    /// </summary>
    [Theory]
    [InlineData(AcronymCategory.TwoPlusCapitalLetters, "AB ABCx xABC ABC", "AB|ABC")]
    [InlineData(AcronymCategory.ThreePlusCapitalLetters, "AB ABC", "ABC")]
    [InlineData(AcronymCategory.LowercaseLetters, "DoD eID", "DoD|eID")]
    [InlineData(AcronymCategory.Numbers, "2024 ABC F16", "F16")]
    [InlineData(AcronymCategory.Dashes | AcronymCategory.Slashes | AcronymCategory.Ampersands, "COVID-SARS A/B R&D", "COVID-SARS|A/B|R&D")]
    [InlineData(AcronymCategory.Periods, "U.S.A. said", "U.S.A.")]
    public void Pattern_matches_each_category_within_token_boundaries(AcronymCategory categories, string text, string expected)
    {
        var matches = LegacyAcronymPatternBuilder.Build(categories).Matches(text).Select(match => match.Value);

        Assert.Equal(expected, string.Join("|", matches));
    }

    [Fact]
    public void Pattern_refuses_no_category()
    {
        Assert.Throws<ArgumentException>(() => LegacyAcronymPatternBuilder.Build(AcronymCategory.None));
    }

    [Fact]
    public void Extractor_follows_page_order_for_first_page_first_index_and_sort()
    {
        // The pages are given out of order, and the assertions need them read by page number. So
        // ZED on page 1 gets index 0, then ZED 1, ABC 2 and ZED 3. ZED's first page is therefore
        // 1, and its AllPages list is [1, 2, 2].
        var document = new DocumentText(
            [new DocumentPage(2, "ZED ABC ZED"), new DocumentPage(1, "ZED")],
            DocumentFidelity.PageExact,
            "test");
        var definitions = new Dictionary<string, DefinitionEntry> { ["ABC"] = new("ABC", "Alpha") };

        var firstPage = new RegexAcronymExtractor().Extract(
            document,
            new ExtractionRequest("x.pdf", "", AcronymCategory.TwoPlusCapitalLetters, AcronymSortMode.FirstAppearance, PageReportingMode.FirstPage),
            definitions);
        var allPages = new RegexAcronymExtractor().Extract(
            document,
            new ExtractionRequest("x.pdf", "", AcronymCategory.TwoPlusCapitalLetters, AcronymSortMode.Alphabetical, PageReportingMode.AllPages),
            definitions);

        Assert.Equal(["ZED", "ABC"], firstPage.Rows.Select(row => row.Acronym));
        Assert.Equal([1], firstPage.Rows[0].Pages);
        Assert.Equal(2, firstPage.Rows[1].FirstOccurrenceIndex);
        Assert.Equal(["ABC", "ZED"], allPages.Rows.Select(row => row.Acronym));
        Assert.Equal("Alpha", allPages.Rows[0].Definition);
        Assert.Equal([1, 2, 2], allPages.Rows[1].Pages);
    }

    [Fact]
    public void Exact_page_numbers_replace_found_rows_and_warn_for_the_rest()
    {
        // ABC takes the new pages, and XYZ keeps [1] because its list is empty. XYZ and QQ each
        // add a warning after the existing one, giving three. The original result keeps its single
        // warning, so a new result is returned.
        var result = new ExtractionResult(
            [new AcronymResultRow("ABC", "", [1], 0), new AcronymResultRow("XYZ", "", [1], 1), new AcronymResultRow("QQ", "", [1], 2)],
            DocumentFidelity.StructureOnly,
            ["earlier"]);

        var exact = result.WithPageNumbers(new Dictionary<string, IReadOnlyList<int>> { ["ABC"] = [3, 4], ["XYZ"] = [] });

        Assert.Equal([3, 4], exact.Rows[0].Pages);
        Assert.Equal([1], exact.Rows[1].Pages);
        Assert.Equal(DocumentFidelity.PageExact, exact.Fidelity);
        Assert.Equal(3, exact.Warnings.Count);
        Assert.Contains("'QQ'", exact.Warnings[2]);
        Assert.Single(result.Warnings);
    }

    [Fact]
    public async Task Workbook_without_master_sheet_is_refused()
    {
        // TestFiles is disposed here by using, because this class has no Dispose.
        using var files = new TestFiles();
        var workbook = files.Workbook("definitions.xlsx", "Sheet1", ("ABC", "Alpha"));

        await Assert.ThrowsAsync<UnsupportedDocumentException>(() =>
            new ClosedXmlDefinitionProvider().LoadDefinitionsAsync(workbook, CancellationToken.None));
    }
}
