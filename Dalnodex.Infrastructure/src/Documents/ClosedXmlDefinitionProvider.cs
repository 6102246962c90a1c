/*
 * Loads acronym definitions from the "Master" worksheet of a workbook using ClosedXML, taking the
 * acronym from column 1 and the definition from column 2 of each used row. The work runs
 * synchronously and is returned as a completed task. The workbook is disposed before returning, so
 * the result is a standalone dictionary keyed by exact, case-sensitive acronym.
 */
using Dalnodex.Core.Extraction;
using ClosedXML.Excel;

namespace Dalnodex.Infrastructure.Documents;

public sealed class ClosedXmlDefinitionProvider : IDefinitionProvider
{
    public Task<IReadOnlyDictionary<string, DefinitionEntry>> LoadDefinitionsAsync(string workbookPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var workbook = new XLWorkbook(workbookPath);
        if (!workbook.TryGetWorksheet("Master", out var worksheet))
        {
            throw new UnsupportedDocumentException("The definitions workbook must contain a worksheet named 'Master'.");
        }

        var definitions = new Dictionary<string, DefinitionEntry>(StringComparer.Ordinal);
        var usedRange = worksheet.RangeUsed();
        // A sheet with no used cells yields an empty dictionary rather than an error.
        if (usedRange is null)
        {
            return Task.FromResult<IReadOnlyDictionary<string, DefinitionEntry>>(definitions);
        }

        // Every used row is read, including the first, so a header in row 1 also becomes an entry.
        foreach (var row in usedRange.RowsUsed())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var acronym = row.Cell(1).GetString();
            // Rows with a blank acronym are skipped. Acronyms are not trimmed, so " API" and "API"
            // become separate keys.
            if (string.IsNullOrWhiteSpace(acronym))
            {
                continue;
            }

            var definition = row.Cell(2).GetString();
            if (definitions.TryGetValue(acronym, out var existing))
            {
                // Repeated acronyms merge in row order: "API" with "Application interface" and
                // then "API" with "Access point" gives "Application interface, Access point".
                definitions[acronym] = existing with { Definition = existing.Definition + ", " + definition };
                continue;
            }

            definitions.Add(acronym, new DefinitionEntry(acronym, definition));
        }

        return Task.FromResult<IReadOnlyDictionary<string, DefinitionEntry>>(definitions);
    }
}
