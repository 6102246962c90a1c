/*
 * Asynchronously loads a definition map keyed by acronym from a workbook path.
 */
namespace Dalnodex.Core.Extraction;

public interface IDefinitionProvider
{
    Task<IReadOnlyDictionary<string, DefinitionEntry>> LoadDefinitionsAsync(
        string workbookPath,
        CancellationToken cancellationToken);
}
