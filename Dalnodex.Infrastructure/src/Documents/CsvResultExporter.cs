/*
 * Serialises extraction rows to CSV under an "Acronym,Definition,Page" header. The text is written
 * through AtomicOutputFile, so a failed or cancelled export never leaves a half-written file at
 * the output path.
 */
using System.Text;
using Dalnodex.Core.Extraction;

namespace Dalnodex.Infrastructure.Documents;

public sealed class CsvResultExporter : IResultExporter
{
    public string Format => "csv";

    public async Task ExportAsync(ExtractionResult result, string outputPath, CancellationToken cancellationToken)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Acronym,Definition,Page");

        foreach (var row in result.Rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A null definition becomes an empty field. Pages are joined with commas before
            // escaping, so pages 3 and 7 become the single quoted field "3,7".
            builder.Append(Escape(row.Acronym))
                .Append(',')
                .Append(Escape(row.Definition ?? string.Empty))
                .Append(',')
                .Append(Escape(string.Join(",", row.Pages)))
                .AppendLine();
        }

        await AtomicOutputFile.WriteTextAsync(outputPath, builder.ToString(), Encoding.UTF8, cancellationToken);
    }

    /// <summary>
    /// Quotes a field only when it contains a comma, quote, CR or LF, and doubles any inner quotes:
    /// He said "hi" becomes "He said ""hi""".
    /// </summary>
    private static string Escape(string value)
    {
        if (!value.Contains(',') && !value.Contains('"') && !value.Contains('\r') && !value.Contains('\n'))
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
