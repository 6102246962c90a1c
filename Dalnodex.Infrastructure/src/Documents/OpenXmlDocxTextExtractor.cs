/*
 * Turns a Word package's main body into plain text for extraction. The whole body comes back as a
 * single page numbered 1 and marked StructureOnly, because the file's own pagination is not
 * computed. ExtractBodyText walks top-level blocks and ExtractBlockText dispatches paragraphs and
 * tables. Table cells recurse back into ExtractBlockText, so nested tables are flattened in the
 * same way.
 */
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dalnodex.Core.Extraction;

namespace Dalnodex.Infrastructure.Documents;

public sealed class OpenXmlDocxTextExtractor : IDocumentTextExtractor
{
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".docx", ".docm", ".dotx"
    };

    /// <summary>
    /// The extractor declines whenever exact page numbers are required, since it can only return
    /// one page. The extension match ignores case, so ".DOCX" also qualifies.
    /// </summary>
    public bool CanExtract(string path, bool requireExactWordPageNumbers) =>
        !requireExactWordPageNumbers && SupportedExtensions.Contains(Path.GetExtension(path));

    public Task<DocumentText> ExtractAsync(string path, bool requireExactWordPageNumbers, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The false argument opens the package read-only.
        using var document = WordprocessingDocument.Open(path, false);
        var body = document.MainDocumentPart?.Document?.Body;
        var text = body is null ? string.Empty : ExtractBodyText(body);
        return Task.FromResult(new DocumentText(
            [new DocumentPage(1, text)],
            DocumentFidelity.StructureOnly,
            "docx-openxml"));
    }

    /// <summary>
    /// Blocks that produce no text are dropped before joining, so empty paragraphs leave no blank
    /// lines. Any element other than a paragraph or table also yields empty text and disappears
    /// here.
    /// </summary>
    private static string ExtractBodyText(Body body) =>
        string.Join("\n", body.Elements()
            .Select(ExtractBlockText)
            .Where(text => text.Length > 0));

    private static string ExtractBlockText(OpenXmlElement element) =>
        element switch
        {
            Paragraph paragraph => ExtractParagraphText(paragraph),
            Table table => ExtractTableText(table),
            _ => string.Empty
        };

    /// <summary>
    /// Empty cells are not filtered, so column positions hold: cells "A", "", "C" become "A\t\tC".
    /// </summary>
    private static string ExtractTableText(Table table) =>
        string.Join("\n", table.Elements<TableRow>()
            .Select(row => string.Join("\t", row.Elements<TableCell>().Select(ExtractCellText))));

    private static string ExtractCellText(TableCell cell) =>
        string.Join("\n", cell.Elements()
            .Select(ExtractBlockText)
            .Where(text => text.Length > 0));

    private static string ExtractParagraphText(Paragraph paragraph)
    {
        var builder = new StringBuilder();
        // Descendants visits nodes in document order, so text inside runs, hyperlinks and other
        // wrappers is appended in reading sequence.
        foreach (var element in paragraph.Descendants())
        {
            switch (element)
            {
                case Text text:
                    builder.Append(text.Text);
                    break;
                case TabChar:
                    builder.Append('\t');
                    break;
                // Both break kinds map to a newline, so line breaks inside a paragraph stay
                // visible in the text.
                case Break:
                case CarriageReturn:
                    builder.Append('\n');
                    break;
            }
        }

        return builder.ToString();
    }
}
