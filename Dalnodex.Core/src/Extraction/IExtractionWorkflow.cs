/*
 * Contract for running one extraction request asynchronously into a result.
 */
namespace Dalnodex.Core.Extraction;

public interface IExtractionWorkflow
{
    Task<ExtractionResult> ExtractAsync(ExtractionRequest request, CancellationToken cancellationToken);
}
