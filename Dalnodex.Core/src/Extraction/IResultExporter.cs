/*
 * Writes an extraction result to an output path in its named format.
 */
namespace Dalnodex.Core.Extraction;

public interface IResultExporter
{
    string Format { get; }

    Task ExportAsync(ExtractionResult result, string outputPath, CancellationToken cancellationToken);
}
