/*
 * Extracts text from Word files by driving Word through COM on a thread-pool task. CanExtract
 * always accepts .doc and .dot. Other Word extensions are accepted only when exact page numbers
 * are required. The whole document body comes back as one page with structure-only fidelity. The
 * COM objects are released in reverse order of acquisition, and cancellation is checked between
 * the automation steps.
 */
using System.Runtime.InteropServices;
using Dalnodex.Core.Extraction;

namespace Dalnodex.Infrastructure.Office;

public sealed class WordAutomationTextExtractor : IDocumentTextExtractor
{
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".docm", ".dot", ".dotx"
    };

    /// <summary>
    /// With false, "report.docx" is rejected while "old.DOC" is accepted; with true both are
    /// accepted. An empty extension is never accepted.
    /// </summary>
    public bool CanExtract(string path, bool requireExactWordPageNumbers)
    {
        var extension = Path.GetExtension(path);
        return SupportedExtensions.Contains(extension) &&
               (requireExactWordPageNumbers ||
                extension.Equals(".doc", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".dot", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Cancellation is checked only between COM calls, so a call already running inside Word is not
    /// interrupted; a token cancelled before the task starts skips the work.
    /// </summary>
    public Task<DocumentText> ExtractAsync(string path, bool requireExactWordPageNumbers, CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            WordAutomationApplication? app = null;
            dynamic? documents = null;
            dynamic? document = null;
            dynamic? range = null;
            try
            {
                app = WordAutomationApplication.Create();
                cancellationToken.ThrowIfCancellationRequested();

                WordAutomationCom.ConfigureForBackgroundProcessing(app.Application);
                dynamic application = app.Application;
                documents = application.Documents;
                document = WordAutomationCom.OpenDocumentReadOnly(documents, path);
                cancellationToken.ThrowIfCancellationRequested();

                range = document.Content;
                string text = range.Text ?? string.Empty;
                cancellationToken.ThrowIfCancellationRequested();

                // Word's whole content comes back as a single page numbered 1; no per-page split
                // is made here, so the text is never page exact. Exact pages come from the Word
                // layout lookup that the workflow runs afterwards.
                return new DocumentText(
                    [new DocumentPage(1, text)],
                    DocumentFidelity.StructureOnly,
                    "word-automation");
            }
            catch (COMException exception)
            {
                // Only COM errors are translated; other exceptions, including cancellation,
                // propagate unchanged.
                throw WordAutomationExceptionFactory.CreateDocumentExtractionFailure(exception);
            }
            finally
            {
                // Release runs range, document, documents collection, then the application, each
                // step tolerating null when an earlier step threw.
                ComObject.Release(range);
                if (document is not null)
                {
                    try
                    {
                        // WdDoNotSaveChanges closes without saving; a failed close is swallowed so
                        // the reference is still released and the original error is kept.
                        document.Close(SaveChanges: WordAutomationCom.WdDoNotSaveChanges);
                    }
                    catch (COMException)
                    {
                    }
                    finally
                    {
                        ComObject.Release(document);
                    }
                }

                ComObject.Release(documents);
                // The application is null here if Create itself threw.
                app?.Dispose();
            }
        }, cancellationToken);
}
