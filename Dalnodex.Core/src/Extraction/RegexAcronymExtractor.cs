/*
 * Scans the pages in page-number order with the category regex and records one row per distinct
 * matched text. It then emits the rows alphabetically or by first appearance, with any known
 * definition attached. Occurrence indexes count matches across the whole document, so a row's
 * index is the number of matches found before it on this and earlier pages.
 */
using System.Text.RegularExpressions;

namespace Dalnodex.Core.Extraction;

public sealed class RegexAcronymExtractor : IAcronymExtractor
{
    public ExtractionResult Extract(
        DocumentText document,
        ExtractionRequest request,
        IReadOnlyDictionary<string, DefinitionEntry> definitions)
    {
        var pattern = LegacyAcronymPatternBuilder.Build(request.Categories);
        var rowsByAcronym = new Dictionary<string, MutableAcronymRow>(StringComparer.Ordinal);
        var firstAppearanceOrder = new List<string>();
        var occurrenceIndex = 0;

        foreach (var page in document.Pages.OrderBy(page => page.PageNumber))
        {
            foreach (Match match in pattern.Matches(page.Text))
            {
                var acronym = match.Value;
                // Keys compare ordinally, so ABC and AbC become separate rows.
                if (!rowsByAcronym.TryGetValue(acronym, out var row))
                {
                    row = new MutableAcronymRow(acronym, occurrenceIndex);
                    rowsByAcronym.Add(acronym, row);
                    firstAppearanceOrder.Add(acronym);
                }

                // FirstPage mode keeps only the first page seen. AllPages adds a page once per
                // match, e.g. two matches on page 3 give [3, 3].
                if (request.PageMode == PageReportingMode.AllPages || row.Pages.Count == 0)
                {
                    row.Pages.Add(page.PageNumber);
                }

                occurrenceIndex += 1;
            }
        }

        IEnumerable<string> orderedAcronyms = request.SortMode == AcronymSortMode.FirstAppearance
            ? firstAppearanceOrder
            : rowsByAcronym.Keys.OrderBy(value => value, StringComparer.CurrentCulture);

        return new ExtractionResult(
            orderedAcronyms.Select(acronym =>
            {
                var row = rowsByAcronym[acronym];
                // A missing definition leaves Definition null instead of failing.
                definitions.TryGetValue(acronym, out var definition);

                return new AcronymResultRow(
                    acronym,
                    definition?.Definition,
                    row.Pages.ToArray(),
                    row.FirstOccurrenceIndex);
            }).ToArray(),
            document.Fidelity,
            Array.Empty<string>());
    }

    private sealed class MutableAcronymRow
    {
        public MutableAcronymRow(string acronym, int firstOccurrenceIndex)
        {
            Acronym = acronym;
            FirstOccurrenceIndex = firstOccurrenceIndex;
        }

        public string Acronym { get; }

        public int FirstOccurrenceIndex { get; }

        public List<int> Pages { get; } = new();
    }
}
