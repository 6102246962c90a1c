/*
 * Signals that no text extractor accepts a document; the workflow's message names its extension.
 */
namespace Dalnodex.Core.Extraction;

public sealed class UnsupportedDocumentException : Exception
{
    public UnsupportedDocumentException(string message)
        : base(message)
    {
    }

    public UnsupportedDocumentException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
