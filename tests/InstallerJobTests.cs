/*
 * Each test starts the setup executable as a child process through RunSetup. RunSetup passes the
 * arguments one by one, waits up to two minutes and returns the exit code with standard error.
 * setupTempDirectory is shared between a test and RunSetup: when it is set, it becomes TMPDIR for
 * the child, and the test resets it in finally.
 */
using System.Diagnostics;
using System.Reflection;

namespace Dalnodex.Tests;

/// <summary>
/// Runs the built DalnodexSetup.exe under Mono, as the README starts it here.
/// </summary>
public sealed class InstallerJobTests : IDisposable
{
    /// <summary>
    /// The path comes from the InstallerPath assembly metadata entry, and Single fails the type's
    /// initialisation if that entry is absent or repeated.
    /// </summary>
    private static readonly string SetupPath = typeof(InstallerJobTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(attribute => attribute.Key == "InstallerPath").Value!;

    private readonly TestFiles files = new();

    private string? setupTempDirectory;

    public void Dispose() => files.Dispose();

    private (int ExitCode, string Output) RunSetup(params string[] args)
    {
        var startInfo = new ProcessStartInfo("mono") { WorkingDirectory = files.Directory, RedirectStandardError = true, RedirectStandardOutput = true };
        startInfo.ArgumentList.Add(SetupPath);
        if (setupTempDirectory is not null)
        {
            startInfo.Environment["TMPDIR"] = setupTempDirectory;
        }

        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        using var process = Process.Start(startInfo)!;
        // Standard error is read asynchronously while standard output is drained, so neither
        // redirected pipe can fill up and stall the child.
        var output = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120_000));
        return (process.ExitCode, output.Result);
    }

    [Fact]
    public void Install_then_uninstall_a_directory()
    {
        var installDirectory = files.PathOf("Programs/Dalnodex");

        var install = RunSetup("--quiet", "--no-start", "--no-shortcuts", "--install-dir", installDirectory);

        Assert.Equal(0, install.ExitCode);
        Assert.True(File.Exists(Path.Combine(installDirectory, "Dalnodex.App.exe")));
        // The installer must copy itself into the install folder byte for byte.
        Assert.Equal(File.ReadAllBytes(SetupPath), File.ReadAllBytes(Path.Combine(installDirectory, "DalnodexSetup.exe")));

        // Setup run again with its temp folder on another volume still replaces the install.
        setupTempDirectory = Directory.CreateDirectory(Path.Combine("/dev/shm", Path.GetFileName(files.Directory))).FullName;
        try
        {
            Assert.Equal(0, RunSetup("--quiet", "--no-start", "--no-shortcuts", "--install-dir", installDirectory).ExitCode);
            Assert.True(File.Exists(Path.Combine(installDirectory, "Dalnodex.App.exe")));
        }
        finally
        {
            // Resetting to null keeps the uninstall below on the default temp folder.
            Directory.Delete(setupTempDirectory, recursive: true);
            setupTempDirectory = null;
        }

        var uninstall = RunSetup("--uninstall", "--quiet", "--install-dir", installDirectory);

        Assert.Equal(0, uninstall.ExitCode);
        Assert.False(Directory.Exists(installDirectory));
    }

    [Theory]
    [InlineData("--remove-user-data can only be used with --uninstall.", "--remove-user-data")]
    [InlineData("Unknown setup argument '--bogus'.", "--quiet", "--bogus")]
    [InlineData("--install-dir requires a path value.", "--uninstall", "--install-dir")]
    public void Wrong_arguments_are_refused(string message, params string[] args)
    {
        // The refusal text is looked for in standard error, which is the only output RunSetup
        // returns.
        var result = RunSetup(args);

        Assert.NotEqual(0, result.ExitCode);
        Assert.Contains(message, result.Output);
    }
}
