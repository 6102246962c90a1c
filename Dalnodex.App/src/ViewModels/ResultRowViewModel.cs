/*
 * Maps an extraction result row to display strings, using an empty definition when none exists and
 * joining pages with bare commas, e.g. 3, 7, 12 becomes "3,7,12".
 */
using Dalnodex.Core.Extraction;

namespace Dalnodex.App.ViewModels;

public sealed record ResultRowViewModel(
    string Acronym,
    string Definition,
    string Pages)
{
    public static ResultRowViewModel FromResult(AcronymResultRow row)
    {
        return new ResultRowViewModel(
            row.Acronym,
            row.Definition ?? string.Empty,
            string.Join(",", row.Pages));
    }
}
