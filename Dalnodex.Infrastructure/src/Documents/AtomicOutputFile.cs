/*
 * Writes an output file by filling a uniquely named temporary file beside it and only then
 * swapping it into place, so the target path holds either its previous contents or the complete
 * new contents. WriteAsync runs the steps in order: create the directory, pick the temporary name,
 * run the caller's writer, check for cancellation, then replace or move. The temporary file is
 * deleted whatever the outcome. WriteTextAsync is the plain-text shortcut over WriteAsync.
 */
using System.Text;

namespace Dalnodex.Infrastructure.Documents;

internal static class AtomicOutputFile
{
    public static async Task WriteTextAsync(
        string outputPath,
        string contents,
        Encoding encoding,
        CancellationToken cancellationToken)
    {
        await WriteAsync(
            outputPath,
            async temporaryPath => await File.WriteAllTextAsync(temporaryPath, contents, encoding, cancellationToken),
            cancellationToken);
    }

    public static async Task WriteAsync(
        string outputPath,
        Func<string, Task> writeTemporaryFileAsync,
        CancellationToken cancellationToken)
    {
        EnsureOutputDirectory(outputPath);
        var temporaryPath = CreateTemporaryPath(outputPath);

        try
        {
            await writeTemporaryFileAsync(temporaryPath);
            // If cancellation is observed here, after writing but before the swap, any existing
            // output stays untouched and the finally block removes the temporary file.
            cancellationToken.ThrowIfCancellationRequested();
            ReplaceOutput(temporaryPath, outputPath);
        }
        finally
        {
            // After a successful swap the temporary path is gone, so this only cleans up after a
            // failure or cancellation.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private static void EnsureOutputDirectory(string outputPath)
    {
        var directory = Path.GetDirectoryName(outputPath);
        // A bare file name such as "report.csv" yields an empty directory, so nothing is created
        // and the file lands in the working directory.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    private static void ReplaceOutput(string temporaryPath, string outputPath)
    {
        if (File.Exists(outputPath))
        {
            // No backup is kept. Replace needs an existing destination, which is why a first write
            // takes the Move branch below.
            File.Replace(temporaryPath, outputPath, null);
            return;
        }

        File.Move(temporaryPath, outputPath);
    }

    private static string CreateTemporaryPath(string outputPath)
    {
        var directory = Path.GetDirectoryName(outputPath);
        var fileName = Path.GetFileName(outputPath);
        // For "out/report.csv" this gives "out/.report.csv.<32 hex digits>.tmp". The GUID keeps
        // concurrent writes to the same target apart, and staying in the output directory keeps
        // the final swap within that directory.
        return Path.Combine(
            string.IsNullOrWhiteSpace(directory) ? "." : directory,
            $".{fileName}.{Guid.NewGuid():N}.tmp");
    }
}
