/*
 * Asynchronously looks up page numbers for given acronyms in a document path, following the page
 * reporting mode.
 */
namespace Dalnodex.Core.Extraction;

public interface IWordLayoutService
{
    Task<IReadOnlyDictionary<string, IReadOnlyList<int>>> GetPageNumbersAsync(
        string documentPath,
        IReadOnlyCollection<string> acronyms,
        PageReportingMode pageMode,
        CancellationToken cancellationToken);
}
