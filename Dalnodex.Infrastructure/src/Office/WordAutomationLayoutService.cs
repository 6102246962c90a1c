/*
 * Reports, for each distinct acronym, the pages on which it occurs in a Word document, by driving
 * Word through COM on a thread-pool thread. GetPageNumbersAsync starts Word, opens the file
 * read-only and calls FindPages once per acronym. FindPages runs Word's Find over a range that it
 * moves forward past each match, collecting the page of every hit, or only of the first one. COM
 * objects are released in finally blocks in the reverse of the order they were obtained.
 */
using System.Runtime.InteropServices;
using Dalnodex.Core.Extraction;

namespace Dalnodex.Infrastructure.Office;

public sealed class WordAutomationLayoutService
    : IWordLayoutService
{
    public Task<IReadOnlyDictionary<string, IReadOnlyList<int>>> GetPageNumbersAsync(
        string documentPath,
        IReadOnlyCollection<string> acronyms,
        PageReportingMode pageMode,
        CancellationToken cancellationToken)
    {
        // The token is passed to Task.Run as well, so a token that is already cancelled before the
        // work starts gives a cancelled task without Word ever being started.
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            WordAutomationApplication? application = null;
            dynamic? documents = null;
            dynamic? document = null;

            try
            {
                application = WordAutomationApplication.Create();
                cancellationToken.ThrowIfCancellationRequested();

                WordAutomationCom.ConfigureForBackgroundProcessing(application.Application);
                dynamic wordApplication = application.Application;

                documents = wordApplication.Documents;
                document = WordAutomationCom.OpenDocumentReadOnly(documents, documentPath);
                cancellationToken.ThrowIfCancellationRequested();

                Dictionary<string, IReadOnlyList<int>> result =
                    new(StringComparer.Ordinal);

                // Duplicates are searched only once. The comparison is ordinal, so "ECM" and "ecm"
                // are kept as separate keys. An empty collection returns an empty dictionary.
                foreach (string acronym in acronyms.Distinct(StringComparer.Ordinal))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    result[acronym] = FindPages(
                        document,
                        acronym,
                        pageMode,
                        cancellationToken);
                }

                return (IReadOnlyDictionary<string, IReadOnlyList<int>>)result;
            }
            catch (COMException exception)
            {
                // Only COM failures are wrapped. OperationCanceledException from the token checks
                // passes through unchanged.
                throw WordAutomationExceptionFactory.CreatePageNumberFailure(exception);
            }
            finally
            {
                if (document is not null)
                {
                    try
                    {
                        document.Close(SaveChanges: WordAutomationCom.WdDoNotSaveChanges);
                    }
                    catch (COMException)
                    {
                        // Closing a disposable read-only COM document is cleanup
                        // work. The extraction result has already been calculated,
                        // so a close failure must not override it.
                    }
                    finally
                    {
                        ComObject.Release(document);
                    }
                }

                // Released after the document is closed and before the application is disposed,
                // which is the reverse of the order these objects were obtained.
                ComObject.Release(documents);
                application?.Dispose();
            }
        }, cancellationToken);
    }

    private static IReadOnlyList<int> FindPages(
        dynamic document,
        string acronym,
        PageReportingMode pageMode,
        CancellationToken cancellationToken)
    {
        dynamic? content = null;
        dynamic? range = null;

        try
        {
            content = document.Content;
            // A duplicate is searched, so SetRange and Find can move it without changing content,
            // whose End stays the fixed limit of the search.
            range = content.Duplicate;
            List<int> pages = [];

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A fresh Find object is taken on each pass and released in the finally below, so
                // none is held across iterations.
                dynamic? find = null;

                try
                {
                    find = range.Find;
                    find.ClearFormatting();
                    find.Text = acronym;
                    find.Forward = true;
                    // WdFindStop stops the search at the end of the range instead of wrapping to
                    // the start, so the loop always ends.
                    find.Wrap = WordAutomationCom.WdFindStop;
                    find.MatchCase = true;
                    // A whole-word match applies only to purely alphanumeric acronyms. "R&D"
                    // contains '&', so it gets false and is matched as a substring.
                    find.MatchWholeWord = ShouldUseWholeWordMatch(acronym);

                    if (!find.Execute())
                    {
                        break;
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // After a successful Execute the range covers the matched text, so the page is
                    // the page of the match's end.
                    pages.Add(Convert.ToInt32(range.Information[WordAutomationCom.WdActiveEndAdjustedPageNumber]));

                    if (pageMode == PageReportingMode.FirstPage)
                    {
                        break;
                    }

                    // Example: content ends at 5000 and a match spans 120 to 123. The next search
                    // then covers 123 to 5000. A match that ends at 5000 stops the loop instead.
                    int startAfterSearchedText = range.End;
                    int contentEnd = content.End;

                    if (startAfterSearchedText >= contentEnd)
                    {
                        break;
                    }

                    range.SetRange(startAfterSearchedText, contentEnd);
                }
                finally
                {
                    ComObject.Release(find);
                }
            }

            // When MatchWholeWord is true, a value such as ECM cannot match ECMA.
            return pages;
        }
        finally
        {
            ComObject.Release(range);
            ComObject.Release(content);
        }
    }

    /// <summary>
    /// An empty string has no characters that fail the test, so it returns true.
    /// </summary>
    internal static bool ShouldUseWholeWordMatch(string acronym) =>
        acronym.All(char.IsLetterOrDigit);
}
