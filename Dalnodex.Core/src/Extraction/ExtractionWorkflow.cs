/*
 * Runs one extraction from start to end: it picks a text extractor, loads definitions, extracts
 * the document text and builds acronym rows. For Word files where exact pages are requested, it
 * then replaces each row's pages with those from the layout service. Each step feeds the next, and
 * all collaborators come in through the constructor.
 */
using System.Linq;

namespace Dalnodex.Core.Extraction;

public sealed class ExtractionWorkflow : IExtractionWorkflow
{
    private readonly IReadOnlyList<IDocumentTextExtractor> documentExtractors;
    private readonly IDefinitionProvider definitionProvider;
    private readonly IAcronymExtractor acronymExtractor;
    private readonly IWordLayoutService wordLayoutService;

    public ExtractionWorkflow(
        IEnumerable<IDocumentTextExtractor> documentExtractors,
        IDefinitionProvider definitionProvider,
        IAcronymExtractor acronymExtractor,
        IWordLayoutService wordLayoutService)
    {
        // Copies the extractors into an array so their order, which decides which one is selected,
        // stays fixed.
        this.documentExtractors = documentExtractors.ToArray();
        this.definitionProvider = definitionProvider;
        this.acronymExtractor = acronymExtractor;
        this.wordLayoutService = wordLayoutService;
    }

    public async Task<ExtractionResult> ExtractAsync(
        ExtractionRequest request,
        CancellationToken cancellationToken)
    {
        // The first extractor in constructor order that accepts both the path and the exact-page
        // flag wins, so earlier entries take precedence.
        var extractor = documentExtractors.FirstOrDefault(
            candidate => candidate.CanExtract(
                request.DocumentPath,
                request.RequireExactWordPageNumbers));

        if (extractor is null)
        {
            throw new UnsupportedDocumentException(
                $"Unsupported document type: {Path.GetExtension(request.DocumentPath)}");
        }

        // A blank or whitespace workbook path skips the provider and uses an empty ordinal
        // dictionary, so the provider is not called.
        var definitions = string.IsNullOrWhiteSpace(request.DefinitionWorkbookPath)
            ? new Dictionary<string, DefinitionEntry>(StringComparer.Ordinal)
            : await definitionProvider.LoadDefinitionsAsync(
                request.DefinitionWorkbookPath,
                cancellationToken);

        var document = await extractor.ExtractAsync(
            request.DocumentPath,
            request.RequireExactWordPageNumbers,
            cancellationToken);

        var result = acronymExtractor.Extract(document, request, definitions);

        // The layout lookup runs only when exact pages are required, the file has a Word extension
        // and at least one row exists, so no lookup is made for an empty result.
        if (RequiresWordPageFidelity(
                request.DocumentPath,
                request.RequireExactWordPageNumbers)
            && result.Rows.Count > 0)
        {
            // Deduplicates acronyms ordinally: 'ABC' and 'abc' are both sent, while a repeated
            // 'ABC' is sent once.
            var acronyms = result.Rows
                .Select(row => row.Acronym)
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            var pageNumbers = await wordLayoutService.GetPageNumbersAsync(
                request.DocumentPath,
                acronyms,
                request.PageMode,
                cancellationToken);

            result = result.WithPageNumbers(pageNumbers);
        }

        return result;
    }

    /// <summary>
    /// Compares the extension case-insensitively, so 'Report.DOCX' qualifies and 'notes.pdf' does
    /// not; a false flag returns false before the path is checked.
    /// </summary>
    private static bool RequiresWordPageFidelity(string path, bool requireExactPageNumbers)
    {
        if (!requireExactPageNumbers)
            return false;

        var extension = Path.GetExtension(path);

        return extension.Equals(".doc", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".docx", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".docm", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".dot", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".dotx", StringComparison.OrdinalIgnoreCase);
    }
}
