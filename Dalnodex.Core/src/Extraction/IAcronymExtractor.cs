/*
 * Turns document text, request options and definitions into an extraction result.
 */
namespace Dalnodex.Core.Extraction;

public interface IAcronymExtractor
{
    ExtractionResult Extract(
        DocumentText document,
        ExtractionRequest request,
        IReadOnlyDictionary<string, DefinitionEntry> definitions);
}
