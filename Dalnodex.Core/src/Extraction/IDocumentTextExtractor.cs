/*
 * Reports whether a path can be read, then reads its text asynchronously.
 */
namespace Dalnodex.Core.Extraction;

public interface IDocumentTextExtractor
{
    bool CanExtract(string path, bool requireExactWordPageNumbers);

    Task<DocumentText> ExtractAsync(string path, bool requireExactWordPageNumbers, CancellationToken cancellationToken);
}
