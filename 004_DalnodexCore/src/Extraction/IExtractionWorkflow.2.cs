namespace Dalnodex.Core.Extraction;

public interface IExtractionWorkflow
{
    /// <summary>
    /// Cancellation flows through the whole extraction.
    /// </summary>
    Task<ExtractionResult> ExtractAsync(ExtractionRequest request, CancellationToken cancellationToken);
}
