/*
 * Runs an end-to-end check of Word-based text extraction and page lookup and records the outcome
 * in a Markdown report whose local paths and error text appear only as SHA-256 hashes. RunAsync
 * first snapshots the running WINWORD process IDs. It then builds a .docx with the OpenXML SDK and
 * a legacy .doc through late-bound Word COM, in a fresh temp folder. Next it runs the extractor
 * and layout service on both files, and on a file that is never created, to check that each of
 * those calls throws UnsupportedDocumentException. After deleting the folder, it compares process
 * snapshots so that a leftover Word process fails the run, writes the report, and returns 0 on
 * success or 1 on failure.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Dalnodex.Core.Extraction;
using Dalnodex.Infrastructure.Office;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.CSharp.RuntimeBinder;

using Word = DocumentFormat.OpenXml.Wordprocessing;

namespace Dalnodex.App.Services;

/// <summary>
/// Packaged-install-only real Microsoft Word Automation test. The suite fails if a Word
/// process started during the run is still present before the report is written.
/// </summary>
public static class PackagedOfficeAutomationSelfTest
{
    /// <summary>
    /// Matched case-insensitively anywhere in the argument list by IsRequested.
    /// </summary>
    public const string CommandSwitch = "--office-automation-self-test";
    /// <summary>
    /// The argument right after this switch is taken as the report path; see ResolveReportPath.
    /// </summary>
    public const string ReportPathSwitch = "--office-automation-report";
    /// <summary>
    /// Word object-model enumeration values, passed as plain ints because Word is reached through
    /// late binding (dynamic) rather than typed interop.
    /// </summary>
    private const int WdAlertsNone = 0;
    private const int WdDoNotSaveChanges = 0;
    private const int WdFormatDocument = 0;
    private const int WdPageBreak = 7;
    /// <summary>
    /// Used twice in EnsureWordProcessExited, once before and once after a kill, so waiting there
    /// can take up to about ten seconds.
    /// </summary>
    private const int QuitWaitMilliseconds = 5000;

    /// <summary>
    /// Maps Word's main window handle to the ID of its owning process; the returned thread ID is
    /// not used.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    public static bool IsRequested(IReadOnlyList<string> args) =>
        args.Any(arg => string.Equals(arg, CommandSwitch, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// All result flags start false, so when a step throws, that step and every later check stay
    /// false in the report.
    /// </summary>
    public static async Task<int> RunAsync(IReadOnlyList<string> args, CancellationToken cancellationToken)
    {
        // The report folder is created before any test step so that WriteReport can write even
        // when the test itself fails.
        var reportPath = ResolveReportPath(args);
        var reportDirectory = Path.GetDirectoryName(reportPath);
        if (!string.IsNullOrWhiteSpace(reportDirectory)) Directory.CreateDirectory(reportDirectory);

        // Taken before either document is created, so a Word instance left behind by
        // CreateSelfTestLegacyDoc also counts as new.
        var beforeProcesses = GetWinwordProcessIds();

        var textExtractionSucceeded = false;
        var exactPageLookupSucceeded = false;
        var legacyDocExtractionSucceeded = false;
        var legacyDocPageLookupSucceeded = false;
        var failedTextExtractionPathHandled = false;
        var failedPageLookupPathHandled = false;
        var succeeded = false;
        var errorType = string.Empty;
        var errorMessageSha256 = string.Empty;
        string? inputDocumentPath = null;
        string? legacyDocumentPath = null;
        string? missingDocumentPath = null;
        string? tempDirectory = null;

        try
        {
            tempDirectory = Path.Combine(Path.GetTempPath(), $"dalnodex-office-self-test-{Guid.NewGuid():N}");
            Directory.CreateDirectory(tempDirectory);
            inputDocumentPath = Path.Combine(tempDirectory, "input.docx");
            legacyDocumentPath = Path.Combine(tempDirectory, "legacy-input.doc");
            // Never created on disk; it exists only to drive the two failure-path checks below.
            missingDocumentPath = Path.Combine(tempDirectory, "missing.docx");
            CreateSelfTestDocx(inputDocumentPath);
            CreateSelfTestLegacyDoc(legacyDocumentPath);

            var text = await new WordAutomationTextExtractor()
                .ExtractAsync(inputDocumentPath, requireExactWordPageNumbers: true, cancellationToken)
                .ConfigureAwait(true);
            // Passes if any extracted page contains the exact, case-sensitive token written by
            // CreateSelfTestDocx.
            textExtractionSucceeded = text.Pages.Any(page => page.Text.Contains("NASA", StringComparison.Ordinal));

            var exactPages = await new WordAutomationLayoutService()
                .GetPageNumbersAsync(
                    inputDocumentPath,
                    new[] { "NASA" },
                    PageReportingMode.FirstPage,
                    cancellationToken)
                .ConfigureAwait(true);
            // The .docx holds one short paragraph, so FirstPage mode must report page 1 for the
            // token.
            exactPageLookupSucceeded = exactPages.TryGetValue("NASA", out var exactPageNumbers)
                && exactPageNumbers.Contains(1);

            text = await new WordAutomationTextExtractor()
                .ExtractAsync(legacyDocumentPath, requireExactWordPageNumbers: false, cancellationToken)
                .ConfigureAwait(true);
            // Legacy extraction is run without exact page numbers and is checked only against the
            // combined text.
            legacyDocExtractionSucceeded = text.CombinedText.Contains("LEGACYDOC", StringComparison.Ordinal);

            exactPages = await new WordAutomationLayoutService()
                .GetPageNumbersAsync(
                    legacyDocumentPath,
                    new[] { "LEGACYDOC" },
                    PageReportingMode.AllPages,
                    cancellationToken)
                .ConfigureAwait(true);
            // SequenceEqual requires exactly [1, 2] in that order; because of the page break
            // inserted at creation the token is on both pages, so [1] or [1, 2, 3] fails.
            legacyDocPageLookupSucceeded = exactPages.TryGetValue("LEGACYDOC", out var legacyDocPageNumbers)
                && legacyDocPageNumbers.SequenceEqual(new[] { 1, 2 });

            // Any exception type other than UnsupportedDocumentException escapes to the catch
            // below and is recorded as the run's error.
            failedTextExtractionPathHandled = await ThrowsUnsupportedDocumentExceptionAsync(
                () => new WordAutomationTextExtractor().ExtractAsync(
                    missingDocumentPath,
                    requireExactWordPageNumbers: true,
                    cancellationToken))
                .ConfigureAwait(true);

            failedPageLookupPathHandled = await ThrowsUnsupportedDocumentExceptionAsync(
                () => new WordAutomationLayoutService().GetPageNumbersAsync(
                    missingDocumentPath,
                    new[] { "NASA" },
                    PageReportingMode.FirstPage,
                    cancellationToken))
                .ConfigureAwait(true);

            // Overall success needs all six checks; it can still be cleared later by the process
            // comparison.
            succeeded = textExtractionSucceeded
                && exactPageLookupSucceeded
                && legacyDocExtractionSucceeded
                && legacyDocPageLookupSucceeded
                && failedTextExtractionPathHandled
                && failedPageLookupPathHandled;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Keep the report privacy-safe: error type and a SHA-256 hash of the message only,
            // never the raw message (which could embed document content or local paths).
            errorType = exception.GetType().Name;
            errorMessageSha256 = ConvertToSha256Hex(exception.Message);
        }
        finally
        {
            // This cleanup also runs when cancellation escapes RunAsync, in which case no report
            // is written; IO and access errors are swallowed so cleanup never replaces the test
            // result.
            if (!string.IsNullOrWhiteSpace(tempDirectory) && Directory.Exists(tempDirectory))
            {
                try { Directory.Delete(tempDirectory, recursive: true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        // Give Word's OLE shutdown a short moment to release the COM object, then verify
        // that no Word session reached or survived this packaged test.
        await Task.Delay(TimeSpan.FromSeconds(2), CancellationToken.None).ConfigureAwait(true);
        var afterProcesses = GetWinwordProcessIds();
        // Set difference of IDs: for example, before {100} and after {100, 250} gives [250], which
        // fails the run.
        var newProcesses = afterProcesses.Except(beforeProcesses).ToArray();
        if (newProcesses.Length > 0)
        {
            // A surviving automation process is a product failure. Fail the suite and
            // report it, but never kill unrelated user Word sessions.
            succeeded = false;
        }

        // Written on every path that reaches here, including failures; only process counts are
        // recorded, never the IDs.
        WriteReport(
            reportPath,
            inputDocumentPath,
            legacyDocumentPath,
            missingDocumentPath,
            textExtractionSucceeded,
            exactPageLookupSucceeded,
            legacyDocExtractionSucceeded,
            legacyDocPageLookupSucceeded,
            failedTextExtractionPathHandled,
            failedPageLookupPathHandled,
            succeeded,
            errorType,
            errorMessageSha256,
            beforeProcesses.Length,
            afterProcesses.Length,
            newProcesses.Length);
        return succeeded ? 0 : 1;
    }

    /// <summary>
    /// The loop stops one short of the end, so the switch given as the last argument is ignored; a
    /// blank value is skipped and the search continues; the first valid pair wins, made absolute
    /// against the current directory.
    /// </summary>
    private static string ResolveReportPath(IReadOnlyList<string> args)
    {
        for (var index = 0; index < args.Count - 1; index++)
        {
            if (string.Equals(args[index], ReportPathSwitch, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(args[index + 1]))
            {
                return Path.GetFullPath(args[index + 1]);
            }
        }

        // Without the switch, the report goes under LocalApplicationData with a UTC timestamp to
        // the second in its name.
        var timestamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss");
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "Dalnodex", "Diagnostics", $"packaged-office-automation-self-test-{timestamp}.md");
    }

    /// <summary>
    /// Disposing the package through using flushes it to disk; the result is one paragraph
    /// containing the NASA token.
    /// </summary>
    private static void CreateSelfTestDocx(string path)
    {
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        main.Document = new Document(new Body(new Paragraph(new Word.Run(new Word.Text("NASA validates packaged Dalnodex Word automation.")))));
        main.Document.Save();
    }

    /// <summary>
    /// Drives a separate hidden Word instance through COM, releasing each object in reverse order
    /// of acquisition and confirming that the Word process ends even if creation throws.
    /// </summary>
    private static void CreateSelfTestLegacyDoc(string path)
    {
        object? application = null;
        object? documents = null;
        object? document = null;
        object? selection = null;
        int? wordProcessId = null;

        try
        {
            // An unregistered Word surfaces in RunAsync as InvalidOperationException in the
            // report's error type.
            var applicationType = Type.GetTypeFromProgID("Word.Application")
                ?? throw new InvalidOperationException("Word.Application is not registered.");
            application = Activator.CreateInstance(applicationType)
                ?? throw new InvalidOperationException("Word.Application could not be started.");
            // Read immediately after startup so that the finally block can still check the
            // process's exit if a later step throws.
            wordProcessId = TryGetWordProcessId(application);
            dynamic dynamicApp = application;
            dynamicApp.Visible = false;
            dynamicApp.DisplayAlerts = WdAlertsNone;

            documents = dynamicApp.Documents;
            document = ((dynamic)documents!).Add();

            // The cursor sits in the new empty document, so the text, a page break, and the text
            // again put LEGACYDOC on pages 1 and 2.
            selection = dynamicApp.Selection;
            ((dynamic)selection!).TypeText("LEGACYDOC starts on the first page.");
            ((dynamic)selection).InsertBreak(WdPageBreak);
            ((dynamic)selection).TypeText("LEGACYDOC appears again on the second page.");

            SaveAsLegacyDoc(document!, path);
        }
        finally
        {
            // Runs in every case: the document is closed without saving because SaveAsLegacyDoc
            // already wrote the file, and then Word is quit.
            ReleaseComObject(selection);

            if (document is not null)
            {
                try { ((dynamic)document).Close(SaveChanges: WdDoNotSaveChanges); }
                catch (Exception) { /* close failures must not mask the creation result */ }
                finally { ReleaseComObject(document); }
            }

            ReleaseComObject(documents);

            if (application is not null)
            {
                try { ((dynamic)application).Quit(SaveChanges: WdDoNotSaveChanges); }
                catch (Exception) { /* quit failures must not mask the creation result */ }
                finally
                {
                    ReleaseComObject(application);
                    // Finalizing any remaining runtime wrappers lets Word's process end before its
                    // exit is checked.
                    CollectComGarbage();
                    EnsureWordProcessExited(wordProcessId);
                }
            }
        }
    }

    /// <summary>
    /// Only a RuntimeBinderException, raised when SaveAs2 cannot be bound, triggers the fallback; a
    /// COM error thrown by SaveAs2 itself propagates.
    /// </summary>
    private static void SaveAsLegacyDoc(object document, string path)
    {
        // Modern Word documents expose SaveAs2; older installations used SaveAs. Word's
        // format code 0 is wdFormatDocument, so the same COM object can create this legacy
        // Compound File Binary fixture regardless of API version.
        try
        {
            ((dynamic)document).SaveAs2(
                FileName: path,
                FileFormat: WdFormatDocument,
                AddToRecentFiles: false);
        }
        catch (RuntimeBinderException)
        {
            ((dynamic)document).SaveAs(
                FileName: path,
                FileFormat: WdFormatDocument,
                AddToRecentFiles: false);
        }
    }

    /// <summary>
    /// Each Process handle is disposed right after its ID is read; the name is matched without the
    /// .exe extension.
    /// </summary>
    private static int[] GetWinwordProcessIds() =>
        System.Diagnostics.Process.GetProcessesByName("WINWORD")
            .Select(process => { using (process) { return process.Id; } })
            .ToArray();

    /// <summary>
    /// True only for UnsupportedDocumentException, false if the action completes; any other
    /// exception propagates to the caller.
    /// </summary>
    private static async Task<bool> ThrowsUnsupportedDocumentExceptionAsync(Func<Task> action)
    {
        try
        {
            await action().ConfigureAwait(true);
            return false;
        }
        catch (UnsupportedDocumentException)
        {
            return true;
        }
    }

    /// <summary>
    /// A path that was never assigned because setup failed early is hashed as an empty string; the
    /// file is UTF-8 without a byte-order mark and replaces any existing report.
    /// </summary>
    private static void WriteReport(
        string reportPath,
        string? inputDocumentPath,
        string? legacyDocumentPath,
        string? missingDocumentPath,
        bool textExtractionSucceeded,
        bool exactPageLookupSucceeded,
        bool legacyDocExtractionSucceeded,
        bool legacyDocPageLookupSucceeded,
        bool failedTextExtractionPathHandled,
        bool failedPageLookupPathHandled,
        bool succeeded,
        string errorType,
        string errorMessageSha256,
        int beforeProcessCount,
        int afterProcessCount,
        int newProcessCount)
    {
        var lines = new List<string>
        {
            "# Dalnodex Packaged Office Automation Self-Test",
            "",
            $"- Timestamp UTC: {DateTimeOffset.UtcNow:O}",
            "- App base directory SHA256: " + ConvertToSha256Hex(AppContext.BaseDirectory),
            "- Report path SHA256: " + ConvertToSha256Hex(reportPath),
            "- Input document path SHA256: " + ConvertToSha256Hex(inputDocumentPath ?? string.Empty),
            "- Legacy DOC document path SHA256: " + ConvertToSha256Hex(legacyDocumentPath ?? string.Empty),
            "- Failure-path document path SHA256: " + ConvertToSha256Hex(missingDocumentPath ?? string.Empty),
            $"- Text extraction contains NASA: {textExtractionSucceeded}",
            $"- Exact page lookup contains NASA page 1: {exactPageLookupSucceeded}",
            $"- Legacy DOC extraction contains LEGACYDOC: {legacyDocExtractionSucceeded}",
            $"- Legacy DOC exact page lookup contains LEGACYDOC pages 1 and 2: {legacyDocPageLookupSucceeded}",
            $"- Failed text extraction path handled: {failedTextExtractionPathHandled}",
            $"- Failed page lookup path handled: {failedPageLookupPathHandled}",
            $"- Word automation self-test succeeded: {succeeded}",
            $"- Test exit code: {(succeeded ? 0 : 1)}",
            "- Error type: " + errorType,
            "- Error message SHA256: " + errorMessageSha256,
            $"- WINWORD before self-test: {beforeProcessCount}",
            $"- WINWORD after self-test: {afterProcessCount}",
            $"- New WINWORD processes after self-test: {newProcessCount}",
            "",
            "This report records hashes for local paths and error text. It does not include document content, filenames from customer documents, extracted acronyms, definitions, signed leases, or raw local paths.",
        };

        File.WriteAllText(reportPath, string.Join(Environment.NewLine, lines) + Environment.NewLine, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    /// <summary>
    /// Returns 64 uppercase hex characters for the UTF-8 bytes of the value.
    /// </summary>
    private static string ConvertToSha256Hex(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Every failure, including a zero handle, a zero process ID, or an ID too large for int under
    /// the checked cast, yields null, which makes EnsureWordProcessExited do nothing.
    /// </summary>
    private static int? TryGetWordProcessId(object application)
    {
        try
        {
            dynamic dynamicApp = application;
            var hwnd = new IntPtr(Convert.ToInt32(dynamicApp.Hwnd));
            if (hwnd == IntPtr.Zero) return null;

            GetWindowThreadProcessId(hwnd, out var processId);
            var wordProcessId = checked((int)processId);
            return wordProcessId > 0 ? wordProcessId : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The name check stops a reused process ID from killing an unrelated program; Word gets up to
    /// QuitWaitMilliseconds to exit on its own before its process tree is killed.
    /// </summary>
    private static void EnsureWordProcessExited(int? processId)
    {
        if (processId is null) return;

        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(processId.Value);
            if (!process.ProcessName.Equals("WINWORD", StringComparison.OrdinalIgnoreCase)) return;
            if (process.HasExited || process.WaitForExit(QuitWaitMilliseconds)) return;

            process.Kill(entireProcessTree: true);
            process.WaitForExit(QuitWaitMilliseconds);
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Null and non-COM values are ignored; FinalReleaseComObject drops every reference the runtime
    /// wrapper holds, not just one.
    /// </summary>
    private static void ReleaseComObject(object? value)
    {
        if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
    }

    private static void CollectComGarbage()
    {
        // Two collect-and-finalize rounds, so objects freed by finalizers in the first round are
        // reclaimed in the second.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }
}
