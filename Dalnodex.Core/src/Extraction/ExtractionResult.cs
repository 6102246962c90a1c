/*
 * Holds the extracted acronym rows with their fidelity and warnings. WithPageNumbers returns a
 * copy whose rows take exact page lists from a lookup, and keeps the old pages with an added
 * warning where no pages came back.
 */
using System.Linq;

namespace Dalnodex.Core.Extraction;

public sealed record AcronymResultRow(
    string Acronym,
    string Definition,
    IReadOnlyList<int> Pages,
    int FirstOccurrenceIndex);

public sealed record ExtractionResult(
    IReadOnlyList<AcronymResultRow> Rows,
    DocumentFidelity Fidelity,
    IReadOnlyList<string> Warnings)
{
    public ExtractionResult WithPageNumbers(
        IReadOnlyDictionary<string, IReadOnlyList<int>> pageNumbers)
    {
        // Copies the warnings so the added entries do not change this instance's list.
        var warnings = Warnings.ToList();

        var rows = Rows
            .Select(row =>
            {
                // Replaces pages only when the lookup has the acronym and its list is not empty,
                // so an empty list counts as a miss.
                if (pageNumbers.TryGetValue(row.Acronym, out var exactPages) && exactPages.Count > 0)
                {
                    return row with { Pages = exactPages };
                }

                warnings.Add(
                    $"Exact Word page lookup did not return a page for '{row.Acronym}'; retained extracted page value.");

                return row;
            })
            .ToArray();

        return this with
        {
            Rows = rows,
            Fidelity = DocumentFidelity.PageExact,
            Warnings = warnings
        };
    }
}
