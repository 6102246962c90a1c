/*
 * Installs or removes a per-user Windows desktop app from a zip payload embedded in this setup
 * executable, with the choice and its switches parsed into InstallerOptions. Install extracts into
 * a staging folder and swaps it in for the install directory. It then copies the running setup
 * beside the app for later uninstalls, writes shortcuts and a current-user uninstall registry
 * entry, and looks for other installs of the product: an MSIX package found through PowerShell, or
 * another uninstall entry that mentions the product name. Uninstall removes the shortcuts, the
 * entry and the directory, handing directory removal to a background PowerShell when setup runs
 * from inside it. Non-fatal problems are gathered as warning strings and shown in one message box
 * at the end. Exceptions become exit code 1 and an error box, unless quiet mode suppresses the
 * dialogs.
 */
using System.Diagnostics;
using System.IO.Compression;
using Microsoft.Win32;

namespace Dalnodex.Installer;

internal static class Program
{
    private const string ProductName = "Dalnodex";
    private const string Publisher = "Zalrorex";
    private const string AppExecutableName = "Dalnodex.App.exe";
    private const string InstallerCopyName = "DalnodexSetup.exe";
    private const string PayloadResourceName = "DalnodexPayload.zip";
    private const string MsixPackageName = "Dalnodex.Desktop";
    /// <summary>
    /// PowerShell gets 5 seconds to report whether the MSIX package exists and 30 seconds to remove
    /// it; on either timeout the process tree is killed.
    /// </summary>
    private const int MsixDetectionTimeoutMilliseconds = 5000;
    private const int MsixRemovalTimeoutMilliseconds = 30000;

    /// <summary>
    /// UninstallRegistryPath must stay equal to UninstallRegistryRoot plus
    /// UninstallRegistryKeyName, because the entry is written and deleted by full path but skipped
    /// by key name when other entries are scanned.
    /// </summary>
    private const string UninstallRegistryRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string UninstallRegistryKeyName = "Dalnodex";
    private const string UninstallRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Dalnodex";
    private const string DuplicateInstallWarning =
        "Another Dalnodex installation is still on this PC. You may see two Dalnodex entries until the older one is removed from Windows Settings.";

    /// <summary>
    /// A single-threaded apartment is needed for the WScript.Shell COM object and the Windows Forms
    /// message boxes used below.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Options are parsed before the try block because the catch block needs them to decide
        // whether an error dialog is shown.
        InstallerOptions options = InstallerOptions.Parse(args);

        try
        {
            if (options.Uninstall)
            {
                Uninstall(options);
            }
            else
            {
                Install(options);
            }

            // Exit code 0 means the chosen action finished, possibly with warnings; any exception
            // that reaches the catch block gives 1.
            return 0;
        }
        catch (Exception ex)
        {
            ShowMessage(
                options,
                $"{ProductName} setup failed.{Environment.NewLine}{Environment.NewLine}{ex.Message}",
                System.Windows.Forms.MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// The install order is: clear old shortcuts, extract and check the payload, replace the
    /// install folder, copy setup in, add shortcuts and the uninstall entry, reconcile duplicates,
    /// start the app and report. A throw at any step ends the install and leaves later steps
    /// undone.
    /// </summary>
    private static void Install(InstallerOptions options)
    {
        string installDirectory = ResolveInstallDirectory(options);
        // The staging folder name is unique per run, so two setups running at once never extract
        // into the same folder. It sits beside the install directory, on the same volume, so the
        // move that replaces the install never crosses volumes.
        string stagingDirectory = Path.Combine(Path.GetDirectoryName(installDirectory) ?? Path.GetTempPath(), "DalnodexInstall-" + Guid.NewGuid().ToString("N"));
        // Every helper appends to this one list, and ShowSuccess prints the whole list at the end.
        List<string> warnings = [];

        try
        {
            // Old shortcuts are removed first, so with --no-shortcuts none are left from an
            // earlier install.
            TryDeleteFile(GetStartMenuShortcutPath(), warnings);
            TryDeleteFile(GetDesktopShortcutPath(), warnings);

            // The staging folder is new and empty, which ExtractToDirectory needs because it does
            // not overwrite existing files.
            Directory.CreateDirectory(stagingDirectory);
            ExtractPayload(stagingDirectory);

            string extractedAppPath = Path.Combine(stagingDirectory, AppExecutableName);
            // The payload is checked before ReplaceDirectory runs, so a payload without the app
            // never deletes an existing install.
            if (!File.Exists(extractedAppPath))
            {
                throw new InvalidOperationException("The installer payload is missing Dalnodex.App.exe.");
            }

            ReplaceDirectory(stagingDirectory, installDirectory);
            // The copied setup is what the registry uninstall commands point to, so it must land
            // in the install directory before WriteUninstallEntry runs.
            CopyInstallerToInstallDirectory(installDirectory);

            if (!options.NoShortcuts)
            {
                TryCreateShortcuts(installDirectory, warnings);
            }

            // The uninstall entry is written after shortcuts and before the duplicate check, so
            // HasOtherDalnodexUninstallEntry skips this install's own key by name.
            WriteUninstallEntry(installDirectory, warnings);
            ReconcileDuplicateInstallChannels(options, warnings);

            if (!options.NoStart)
            {
                // The app is started through the shell, with the install folder as its working
                // directory, and setup does not wait for it.
                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(installDirectory, AppExecutableName),
                    WorkingDirectory = installDirectory,
                    UseShellExecute = true,
                });
            }

            ShowSuccess(options, "installed", warnings);
        }
        finally
        {
            // After a successful install the staging folder has been moved away and this check is
            // false; it only matters when a step failed before or during the move.
            if (Directory.Exists(stagingDirectory))
            {
                Directory.Delete(stagingDirectory, recursive: true);
            }
        }
    }

    /// <summary>
    /// Uninstall never throws for missing or locked files; each removal is attempted on its own and
    /// failures become warnings, so later steps still run.
    /// </summary>
    private static void Uninstall(InstallerOptions options)
    {
        // The uninstall commands written to the registry pass --install-dir, so a custom install
        // location resolves to the same folder here.
        string installDirectory = ResolveInstallDirectory(options);
        List<string> warnings = [];

        TryDeleteFile(GetStartMenuShortcutPath(), warnings);
        TryDeleteFile(GetDesktopShortcutPath(), warnings);
        TryDeleteUninstallEntry(warnings);
        TryDeleteInstallDirectory(installDirectory, warnings);

        if (options.RemoveUserData)
        {
            // User data is in LocalApplicationData\Dalnodex, separate from the default install
            // directory LocalApplicationData\Programs\Dalnodex, so it is kept unless asked for.
            TryDeleteDirectory(GetUserDataDirectory(), "Local user data", warnings);
        }

        // The checks run after this install's own entry is gone, so the warning only reports an
        // MSIX package or some other matching uninstall entry still present.
        AddInstallChannelWarnings(warnings);
        ShowSuccess(options, options.RemoveUserData ? "removed, including local user data" : "removed", warnings);
    }

    /// <summary>
    /// A relative --install-dir value is made absolute against the current working directory.
    /// </summary>
    private static string ResolveInstallDirectory(InstallerOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.InstallDirectory))
        {
            return Path.GetFullPath(options.InstallDirectory);
        }

        // The default is a per-user folder, so setup needs no elevation. An example is
        // C:\Users\name\AppData\Local\Programs\Dalnodex.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            ProductName);
    }

    /// <summary>
    /// The resource name must match the embedded resource's manifest name exactly; if there is no
    /// such resource, install stops with an error before anything is replaced.
    /// </summary>
    private static void ExtractPayload(string destinationDirectory)
    {
        using Stream? payloadStream = typeof(Program).Assembly.GetManifestResourceStream(PayloadResourceName);
        if (payloadStream is null)
        {
            throw new InvalidOperationException("The installer was built without an embedded Dalnodex payload.");
        }

        using ZipArchive archive = new(payloadStream, ZipArchiveMode.Read);
        archive.ExtractToDirectory(destinationDirectory);
    }

    /// <summary>
    /// Replacement is a delete followed by a move, not one atomic step: if the move fails after the
    /// delete, no install directory remains.
    /// </summary>
    private static void ReplaceDirectory(string sourceDirectory, string installDirectory)
    {
        string parentDirectory = Path.GetDirectoryName(installDirectory)
            ?? throw new InvalidOperationException("The install directory does not have a parent directory.");

        // The parent is created so that Directory.Move has an existing destination parent on a
        // first install to a custom path.
        Directory.CreateDirectory(parentDirectory);

        if (Directory.Exists(installDirectory))
        {
            try
            {
                Directory.Delete(installDirectory, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new InvalidOperationException(
                    $"Close {ProductName} and run setup again. The existing install directory could not be replaced.",
                    ex);
            }
        }

        // Directory.Move needs the destination not to exist, which the delete above ensures.
        Directory.Move(sourceDirectory, installDirectory);
    }

    private static void CopyInstallerToInstallDirectory(string installDirectory)
    {
        // With no usable process path the copy is skipped, and the registry uninstall command then
        // points to a file that is not there.
        string? currentProcessPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentProcessPath) || !File.Exists(currentProcessPath))
        {
            return;
        }

        string destinationPath = Path.Combine(installDirectory, InstallerCopyName);
        // Overwrite replaces any file of the same name that came from the payload.
        File.Copy(currentProcessPath, destinationPath, overwrite: true);
    }

    private static void TryCreateShortcuts(string installDirectory, ICollection<string> warnings)
    {
        string targetPath = Path.Combine(installDirectory, AppExecutableName);
        TryCreateShortcut(GetStartMenuShortcutPath(), targetPath, installDirectory, warnings);
        TryCreateShortcut(GetDesktopShortcutPath(), targetPath, installDirectory, warnings);
    }

    /// <summary>
    /// The shortcut folder is created first because the per-user Start Menu Programs folder may not
    /// exist. Any failure other than running out of memory becomes a warning naming the .lnk file,
    /// and setup continues.
    /// </summary>
    private static void TryCreateShortcut(string shortcutPath, string targetPath, string workingDirectory, ICollection<string> warnings)
    {
        try
        {
            string? shortcutDirectory = Path.GetDirectoryName(shortcutPath);
            if (!string.IsNullOrWhiteSpace(shortcutDirectory))
            {
                Directory.CreateDirectory(shortcutDirectory);
            }

            // WScript.Shell is reached through COM by ProgID, with dynamic calls, so no interop
            // assembly is needed.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)
                ?? throw new InvalidOperationException("WScript.Shell is not available.");
            dynamic shell = Activator.CreateInstance(shellType)
                ?? throw new InvalidOperationException("WScript.Shell could not be created.");

            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = targetPath;
            shortcut.WorkingDirectory = workingDirectory;
            shortcut.Description = ProductName;
            shortcut.Save();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            warnings.Add($"Shortcut could not be created: {Path.GetFileName(shortcutPath)}.");
        }
    }

    /// <summary>
    /// SpecialFolder.Programs is the current user's Start Menu Programs folder, so the shortcut
    /// needs no elevation.
    /// </summary>
    private static string GetStartMenuShortcutPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            $"{ProductName}.lnk");
    }

    private static string GetDesktopShortcutPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            $"{ProductName}.lnk");
    }

    private static string GetUserDataDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ProductName);
    }

    /// <summary>
    /// The key is deleted first so that values from an earlier install do not survive; if the key
    /// then cannot be created, the exception fails the install.
    /// </summary>
    private static void WriteUninstallEntry(string installDirectory, ICollection<string> warnings)
    {
        TryDeleteUninstallEntry(warnings);

        using RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallRegistryPath)
            ?? throw new InvalidOperationException("Could not create the uninstall registry key.");

        string appPath = Path.Combine(installDirectory, AppExecutableName);
        string installerPath = Path.Combine(installDirectory, InstallerCopyName);
        // For an install in C:\Apps\Dalnodex the command is "C:\Apps\Dalnodex\DalnodexSetup.exe"
        // --uninstall --install-dir "C:\Apps\Dalnodex", and the quiet form adds --quiet; Parse
        // accepts all of these switches.
        string uninstallCommand = BuildUninstallCommand(installerPath, installDirectory, quiet: false);
        string quietUninstallCommand = BuildUninstallCommand(installerPath, installDirectory, quiet: true);

        key.SetValue("DisplayName", ProductName, RegistryValueKind.String);
        key.SetValue("DisplayVersion", GetDisplayVersion(), RegistryValueKind.String);
        key.SetValue("Publisher", Publisher, RegistryValueKind.String);
        key.SetValue("InstallLocation", installDirectory, RegistryValueKind.String);
        key.SetValue("DisplayIcon", appPath, RegistryValueKind.String);
        key.SetValue("UninstallString", uninstallCommand, RegistryValueKind.String);
        key.SetValue("QuietUninstallString", quietUninstallCommand, RegistryValueKind.String);
        // NoModify and NoRepair set to 1 tell Windows to offer only Uninstall for this entry.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // EstimatedSize is read by Windows as kilobytes, so it is computed after the files are in
        // place.
        key.SetValue("EstimatedSize", EstimateInstallSizeInKilobytes(installDirectory), RegistryValueKind.DWord);
    }

    private static string BuildUninstallCommand(string installerPath, string installDirectory, bool quiet)
    {
        string command = $"\"{installerPath}\" --uninstall --install-dir \"{installDirectory}\"";
        return quiet ? command + " --quiet" : command;
    }

    /// <summary>
    /// Sums every file under the folder and divides by 1024 with integer division. For example,
    /// 3,500,000 bytes gives 3417 KB. The result is at least 1 and is capped at int.MaxValue so the
    /// cast to a DWORD value cannot overflow.
    /// </summary>
    private static int EstimateInstallSizeInKilobytes(string installDirectory)
    {
        long totalBytes = Directory
            .EnumerateFiles(installDirectory, "*", SearchOption.AllDirectories)
            .Sum(path => new FileInfo(path).Length);
        return (int)Math.Min(int.MaxValue, Math.Max(1L, totalBytes / 1024L));
    }

    private static string GetDisplayVersion()
    {
        Version? version = typeof(Program).Assembly.GetName().Version;
        // Without an assembly version the entry shows 1.0.0.0.
        return version?.ToString() ?? "1.0.0.0";
    }

    private static void AddInstallChannelWarnings(ICollection<string> warnings)
    {
        if (IsMsixPackageInstalled() || HasOtherDalnodexUninstallEntry())
        {
            AddDuplicateInstallWarning(warnings);
        }
    }

    /// <summary>
    /// Quiet installs never prompt, so a found MSIX package is only reported. After an attempted
    /// removal the package is checked again, and the warning is added if it is still there.
    /// </summary>
    private static void ReconcileDuplicateInstallChannels(InstallerOptions options, ICollection<string> warnings)
    {
        if (IsMsixPackageInstalled())
        {
            if (options.Quiet || !ConfirmRemoveOlderWindowsApp())
            {
                AddDuplicateInstallWarning(warnings);
            }
            else
            {
                TryRemoveMsixPackage(warnings);
                if (IsMsixPackageInstalled())
                {
                    AddDuplicateInstallWarning(warnings);
                }
            }
        }

        // This runs after WriteUninstallEntry, and HasOtherDalnodexUninstallEntry skips this
        // install's own key, so only a different matching entry triggers the warning.
        if (HasOtherDalnodexUninstallEntry())
        {
            AddDuplicateInstallWarning(warnings);
        }
    }

    /// <summary>
    /// Several checks can report the same duplicate, and this keeps the message listed once.
    /// </summary>
    private static void AddDuplicateInstallWarning(ICollection<string> warnings)
    {
        if (!warnings.Contains(DuplicateInstallWarning))
        {
            warnings.Add(DuplicateInstallWarning);
        }
    }

    private static bool ConfirmRemoveOlderWindowsApp()
    {
        const string Prompt =
            $"An older {ProductName} Windows app install was found. Remove the older Windows app entry now? This will not remove your {ProductName} documents or license data.";
        // Button1 is Yes, so pressing Enter agrees to remove the MSIX package.
        System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(
            Prompt,
            $"{ProductName} Setup",
            System.Windows.Forms.MessageBoxButtons.YesNo,
            System.Windows.Forms.MessageBoxIcon.Question,
            System.Windows.Forms.MessageBoxDefaultButton.Button1);

        return result == System.Windows.Forms.DialogResult.Yes;
    }

    /// <summary>
    /// The PowerShell command exits 0 when Get-AppxPackage finds the package and 1 otherwise. A
    /// failed start, a timeout or any exception is treated as not installed, so detection problems
    /// never stop setup.
    /// </summary>
    private static bool IsMsixPackageInstalled()
    {
        try
        {
            ProcessStartInfo startInfo = new()
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" +
                    $"if (Get-AppxPackage -Name '{MsixPackageName}' -ErrorAction SilentlyContinue) {{ exit 0 }}" +
                    " exit 1\"",
                CreateNoWindow = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            using Process? process = Process.Start(startInfo);
            if (process is null)
            {
                return false;
            }

            // On timeout the process is killed so a hung PowerShell does not stay behind after
            // setup exits.
            if (!process.WaitForExit(MsixDetectionTimeoutMilliseconds))
            {
                TryKill(process);
                return false;
            }

            return process.ExitCode == 0;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// The script exits 0 when the package is already absent, and -ErrorAction Stop turns a failed
    /// removal into a terminating error with a nonzero exit code. Every failure path, including a
    /// failed start and a timeout, ends as the duplicate warning rather than an exception.
    /// </summary>
    private static void TryRemoveMsixPackage(ICollection<string> warnings)
    {
        try
        {
            ProcessStartInfo startInfo = new()
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" +
                    $"$package = Get-AppxPackage -Name '{MsixPackageName}' -ErrorAction SilentlyContinue; " +
                    "if ($null -eq $package) { exit 0 }; " +
                    "$package | Remove-AppxPackage -ErrorAction Stop\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            using Process? process = Process.Start(startInfo);
            if (process is null)
            {
                AddDuplicateInstallWarning(warnings);
                return;
            }

            if (!process.WaitForExit(MsixRemovalTimeoutMilliseconds))
            {
                TryKill(process);
                AddDuplicateInstallWarning(warnings);
                return;
            }

            if (process.ExitCode != 0)
            {
                AddDuplicateInstallWarning(warnings);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AddDuplicateInstallWarning(warnings);
        }
    }

    /// <summary>
    /// Kill can throw when the process has already exited; such errors are ignored because the
    /// caller has already given up on the process.
    /// </summary>
    private static void TryKill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
    }

    /// <summary>
    /// Scans each subkey of the current user's uninstall root, skipping this installer's own key
    /// name in any letter case. An unreadable root or subkey, or an IO or access error, counts as
    /// no other entry.
    /// </summary>
    private static bool HasOtherDalnodexUninstallEntry()
    {
        try
        {
            using RegistryKey? uninstallRoot = Registry.CurrentUser.OpenSubKey(UninstallRegistryRoot);
            if (uninstallRoot is null)
            {
                return false;
            }

            foreach (string subKeyName in uninstallRoot.GetSubKeyNames())
            {
                if (string.Equals(subKeyName, UninstallRegistryKeyName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                using RegistryKey? subKey = uninstallRoot.OpenSubKey(subKeyName);
                if (subKey is null)
                {
                    continue;
                }

                if (IsOtherDalnodexUninstallEntry(subKeyName, subKey))
                {
                    return true;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        return false;
    }

    /// <summary>
    /// An entry matches when its key name or any of four common uninstall values contains the
    /// product marker; missing values give null and do not match.
    /// </summary>
    private static bool IsOtherDalnodexUninstallEntry(string subKeyName, RegistryKey subKey)
    {
        return ContainsDalnodexInstallMarker(subKeyName) ||
            ContainsDalnodexInstallMarker(subKey.GetValue("DisplayName")?.ToString()) ||
            ContainsDalnodexInstallMarker(subKey.GetValue("DisplayIcon")?.ToString()) ||
            ContainsDalnodexInstallMarker(subKey.GetValue("InstallLocation")?.ToString()) ||
            ContainsDalnodexInstallMarker(subKey.GetValue("UninstallString")?.ToString());
    }

    /// <summary>
    /// This is a case-insensitive substring match, so any entry whose name, icon, location or
    /// uninstall command contains "Dalnodex" counts.
    /// </summary>
    private static bool ContainsDalnodexInstallMarker(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
            (value.Contains(ProductName, StringComparison.OrdinalIgnoreCase) ||
             value.Contains("Dalnodex_CS", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A missing file is treated as already removed; only IO or access errors become a warning,
    /// which names the file but not its folder.
    /// </summary>
    private static void TryDeleteFile(string path, ICollection<string> warnings)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            warnings.Add($"File could not be removed: {Path.GetFileName(path)}.");
        }
    }

    /// <summary>
    /// A missing folder needs nothing, so no warning is added.
    /// </summary>
    private static void TryDeleteInstallDirectory(string installDirectory, ICollection<string> warnings)
    {
        if (!Directory.Exists(installDirectory))
        {
            return;
        }

        // When setup runs from the copy inside the install directory, that folder cannot be
        // deleted while the process is alive, so removal is handed to PowerShell.
        if (IsRunningFromInstallDirectory(installDirectory))
        {
            TryScheduleInstallDirectoryRemoval(installDirectory, warnings);
            return;
        }

        TryDeleteDirectory(installDirectory, "Install directory", warnings);
    }

    /// <summary>
    /// The description is used only to word the warning, for example "Local user data could not be
    /// removed."
    /// </summary>
    private static void TryDeleteDirectory(string path, string description, ICollection<string> warnings)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            warnings.Add($"{description} could not be removed.");
        }
    }

    /// <summary>
    /// With throwOnMissingSubKey false, deleting a key that does not exist is a no-op, so this is
    /// safe to call from both install and uninstall.
    /// </summary>
    private static void TryDeleteUninstallEntry(ICollection<string> warnings)
    {
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(UninstallRegistryPath, throwOnMissingSubKey: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            warnings.Add("Uninstall entry could not be removed.");
        }
    }

    /// <summary>
    /// Paths are compared after Path.GetFullPath and without regard to case, matching how Windows
    /// treats folder names. A missing process path counts as not inside, which leads to a direct
    /// delete attempt.
    /// </summary>
    private static bool IsRunningFromInstallDirectory(string installDirectory)
    {
        string? processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
        {
            return false;
        }

        string normalizedProcessPath = Path.GetFullPath(processPath);
        string normalizedInstallDirectory = Path.GetFullPath(installDirectory);
        // A separator is appended so a sibling folder such as ...\Dalnodex2 is not treated as
        // inside ...\Dalnodex.
        return normalizedProcessPath.StartsWith(
            normalizedInstallDirectory + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Process.Start is not wrapped here, so a failure to launch PowerShell throws to
    /// TryScheduleInstallDirectoryRemoval, which turns it into a warning.
    /// </summary>
    private static void ScheduleInstallDirectoryRemoval(string installDirectory)
    {
        // Embedded single quotes are doubled so the path stays one quoted PowerShell string.
        string escapedInstallDirectory = installDirectory.Replace("'", "''", StringComparison.Ordinal);
        // PowerShell waits until this process has exited and released its executable, however long
        // the rest of uninstall takes, before the folder is removed. It is not awaited.
        string commandLine = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" +
            $"Wait-Process -Id {Process.GetCurrentProcess().Id} -ErrorAction SilentlyContinue; " +
            $"Remove-Item -LiteralPath '{escapedInstallDirectory}' -Recurse -Force\"";

        Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = commandLine,
            // Started outside the install directory, so its own working directory does not hold
            // the folder open when setup was started from there.
            WorkingDirectory = Path.GetTempPath(),
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            UseShellExecute = false,
        });
    }

    private static void TryScheduleInstallDirectoryRemoval(string installDirectory, ICollection<string> warnings)
    {
        try
        {
            ScheduleInstallDirectoryRemoval(installDirectory);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            warnings.Add("Install directory could not be scheduled for removal.");
        }
    }

    /// <summary>
    /// The message gets the warning icon whenever any warning was collected, and the information
    /// icon otherwise.
    /// </summary>
    private static void ShowSuccess(InstallerOptions options, string action, IReadOnlyCollection<string> warnings)
    {
        if (options.Quiet)
        {
            return;
        }

        string message = $"{ProductName} was {action}.";
        if (warnings.Count > 0)
        {
            message += Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, warnings);
        }

        ShowMessage(options, message, warnings.Count > 0
            ? System.Windows.Forms.MessageBoxIcon.Warning
            : System.Windows.Forms.MessageBoxIcon.Information);
    }

    private static void ShowMessage(InstallerOptions options, string message, System.Windows.Forms.MessageBoxIcon icon)
    {
        if (options.Quiet)
        {
            return;
        }

        System.Windows.Forms.MessageBox.Show(
            message,
            $"{ProductName} Setup",
            System.Windows.Forms.MessageBoxButtons.OK,
            icon);
    }

    /// <summary>
    /// Holds the parsed command line; properties are set only inside Parse and are read-only
    /// afterwards.
    /// </summary>
    private sealed class InstallerOptions
    {
        public bool Uninstall { get; private init; }
        public bool Quiet { get; private init; }
        public bool NoStart { get; private init; }
        public bool NoShortcuts { get; private init; }
        public bool RemoveUserData { get; private init; }
        public string? InstallDirectory { get; private init; }

        /// <summary>
        /// Switches are matched case-insensitively, so /Quiet and --QUIET both set Quiet, while the
        /// value after --install-dir keeps its original text. A repeated switch is harmless, and
        /// the last --install-dir wins. For example, ["/uninstall", "--install-dir", "D:\Apps\X"]
        /// gives Uninstall true and InstallDirectory D:\Apps\X.
        /// </summary>
        public static InstallerOptions Parse(IReadOnlyList<string> args)
        {
            bool uninstall = false;
            bool quiet = false;
            bool noStart = false;
            bool noShortcuts = false;
            bool removeUserData = false;
            string? installDirectory = null;

            for (int i = 0; i < args.Count; i++)
            {
                string arg = args[i];
                switch (arg.ToLowerInvariant())
                {
                    case "--uninstall":
                    case "/uninstall":
                        uninstall = true;
                        break;
                    case "--quiet":
                    case "/silent":
                    case "/quiet":
                        quiet = true;
                        break;
                    case "--no-start":
                        noStart = true;
                        break;
                    case "--no-shortcuts":
                        noShortcuts = true;
                        break;
                    case "--remove-user-data":
                    case "/remove-user-data":
                        removeUserData = true;
                        break;
                    case "--install-dir":
                        if (i + 1 >= args.Count)
                        {
                            throw new ArgumentException("--install-dir requires a path value.");
                        }

                        // The pre-increment consumes the value so the loop does not try to parse a
                        // path as a switch.
                        installDirectory = args[++i];
                        break;
                    default:
                        // Any unrecognized argument, including an empty string, stops setup with
                        // an exception instead of being ignored.
                        throw new ArgumentException($"Unknown setup argument '{arg}'.");
                }
            }

            // The check runs after the loop, so the order in which the two switches appear does
            // not matter.
            if (removeUserData && !uninstall)
            {
                throw new ArgumentException("--remove-user-data can only be used with --uninstall.");
            }

            return new InstallerOptions
            {
                Uninstall = uninstall,
                Quiet = quiet,
                NoStart = noStart,
                NoShortcuts = noShortcuts,
                RemoveUserData = removeUserData,
                InstallDirectory = installDirectory,
            };
        }
    }
}
