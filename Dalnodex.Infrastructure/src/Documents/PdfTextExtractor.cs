/*
 * Reads a PDF's selectable text page by page, keeping PdfPig's page numbers so the result is
 * marked PageExact. A document with no pages, or with only whitespace text, is rejected because
 * there is nothing to extract without OCR.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using Dalnodex.Core.Extraction;

namespace Dalnodex.Infrastructure.Documents;

public sealed class PdfTextExtractor : IDocumentTextExtractor
{
    /// <summary>
    /// PDFs are accepted on extension alone; the exact-page flag is ignored because pages are
    /// always exact here.
    /// </summary>
    public bool CanExtract(string path, bool requireExactWordPageNumbers) =>
        Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    public Task<DocumentText> ExtractAsync(string path, bool requireExactWordPageNumbers, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var document = PdfDocument.Open(path);
        var pages = new List<DocumentPage>();
        foreach (var page in document.GetPages())
        {
            cancellationToken.ThrowIfCancellationRequested();
            pages.Add(new DocumentPage(page.Number, ExtractPageText(page)));
        }

        if (pages.Count == 0 || pages.All(page => string.IsNullOrWhiteSpace(page.Text)))
        {
            throw new UnsupportedDocumentException("This PDF does not contain selectable text. OCR is not supported in this release.");
        }

        return Task.FromResult(new DocumentText(pages, DocumentFidelity.PageExact, "pdf-text"));
    }

    private static string ExtractPageText(UglyToad.PdfPig.Content.Page page)
    {
        var text = ContentOrderTextExtractor.GetText(page, new ContentOrderTextExtractor.Options()
        {
            SeparateParagraphsWithDoubleNewline = true,
            ReplaceWhitespaceWithSpace = true,
            NegativeGapAsWhitespace = true
        });
        // If content-order extraction yields only whitespace, the page's raw text is used instead.
        // Null falls back to empty.
        return string.IsNullOrWhiteSpace(text) ? page.Text ?? string.Empty : text;
    }
}
