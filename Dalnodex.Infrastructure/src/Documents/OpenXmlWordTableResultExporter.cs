/*
 * Writes an extraction result to a Word document holding a single bordered, three-column table of
 * acronym, definition and page. ExportAsync hands WriteDocument the temporary path supplied by
 * AtomicOutputFile rather than outputPath itself. WriteDocument runs synchronously inside that
 * callback, so the callback just returns a completed task. Each row is built by CreateRow, which
 * uses CreateCell for every column.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dalnodex.Core.Extraction;

namespace Dalnodex.Infrastructure.Documents;

public sealed class OpenXmlWordTableResultExporter : IResultExporter
{
    public string Format => "docx";

    public async Task ExportAsync(ExtractionResult result, string outputPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await AtomicOutputFile.WriteAsync(outputPath, temporaryPath =>
        {
            WriteDocument(result, temporaryPath, cancellationToken);
            return Task.CompletedTask;
        }, cancellationToken);
    }

    private static void WriteDocument(ExtractionResult result, string outputPath, CancellationToken cancellationToken)
    {
        using var document = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        mainPart.Document = new Document(new Body());
        var body = mainPart.Document.Body!;

        var table = new Table();
        // Border sizes are in eighths of a point, so 4 draws half-point single lines. These cover
        // the outer edges and every inner gridline.
        table.AppendChild(new TableProperties(new TableBorders(
            new TopBorder { Val = BorderValues.Single, Size = 4 },
            new BottomBorder { Val = BorderValues.Single, Size = 4 },
            new LeftBorder { Val = BorderValues.Single, Size = 4 },
            new RightBorder { Val = BorderValues.Single, Size = 4 },
            new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
            new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 })));
        table.Append(CreateRow("Acronym", "Definition", "Page"));

        // With no rows, a placeholder row follows the header so the table still shows an explicit
        // result.
        if (result.Rows.Count == 0)
        {
            table.Append(CreateRow("No Acronyms Found", string.Empty, string.Empty));
        }
        else
        {
            foreach (var row in result.Rows)
            {
                // Cancellation is checked once per row, so a large result can stop partway through
                // building.
                cancellationToken.ThrowIfCancellationRequested();
                // Page numbers are joined with bare commas, so pages 3 and 7 become "3,7". A null
                // definition becomes an empty cell.
                table.Append(CreateRow(row.Acronym, row.Definition ?? string.Empty, string.Join(",", row.Pages)));
            }
        }

        body.Append(table);
        // Save writes the built Document into the main part before the using block disposes the
        // package.
        mainPart.Document.Save();
    }

    private static TableRow CreateRow(string acronym, string definition, string pages) =>
        new(
            CreateCell(acronym),
            CreateCell(definition),
            CreateCell(pages));

    private static TableCell CreateCell(string text) =>
        new(
            new TableCellProperties(new TableCellWidth { Type = TableWidthUnitValues.Auto }),
            new Paragraph(new Run(new Text(text ?? string.Empty))));
}
