/*
 * Owns one Word automation instance and tears it down fully. Create starts Word through
 * WordAutomationCom and records the process behind its main window. Dispose asks Word to quit
 * without saving, releases the COM object and forces a collection. It then makes sure the recorded
 * process is gone, killing it if it outlives the wait.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Dalnodex.Infrastructure.Office
{
    internal sealed class WordAutomationApplication : IDisposable
    {
        /// <summary>
        /// Used twice for a stuck process: up to five seconds for a graceful exit, then up to five
        /// more after the kill.
        /// </summary>
        private const int QuitWaitMilliseconds = 5_000;

        private readonly object application;
        /// <summary>
        /// Null when the window handle or its process could not be resolved; Dispose then skips the
        /// process check.
        /// </summary>
        private readonly int? processId;
        private bool disposed;

        internal WordAutomationApplication(object application, int? processId)
        {
            this.application = application;
            this.processId = processId;
        }

        public object Application => application;

        public static WordAutomationApplication Create()
        {
            object application = WordAutomationCom.CreateApplication();

            return new WordAutomationApplication(
                application,
                TryGetWordProcessId(application, out int processId) ? processId : null);
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            // Set before any teardown work, so a second Dispose call does nothing, even after a
            // failed Quit.
            disposed = true;

            try
            {
                dynamic word = application;
                word.Quit(SaveChanges: WordAutomationCom.WdDoNotSaveChanges);
            }
            catch (Exception)
            {
                // The application may already be closed or the COM surface may have changed.
            }
            finally
            {
                // Sits in finally so release, collection and the process check run whether or not
                // Quit succeeded.
                ComObject.Release(application);
                ComObject.CollectGarbage();
                EnsureOwnedProcessExited();
            }
        }

        private static bool TryGetWordProcessId(object application, out int processId)
        {
            processId = 0;

            try
            {
                dynamic word = application;
                // Any failure here, whether from run-time binding, COM or the conversion, falls to
                // the catch and yields false.
                IntPtr windowHandle = new IntPtr(Convert.ToInt32(word.Hwnd));

                if (windowHandle == IntPtr.Zero)
                {
                    return false;
                }

                GetWindowThreadProcessId(windowHandle, out uint nativeProcessId);
                // checked makes an id above int.MaxValue throw OverflowException. The catch turns
                // that into false, with processId left at zero.
                processId = checked((int)nativeProcessId);

                return processId > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void EnsureOwnedProcessExited()
        {
            if (!processId.HasValue)
            {
                return;
            }

            // ArgumentException means no process has that id. InvalidOperationException means it
            // exited while being inspected. Win32Exception means it could not be queried or
            // killed. Each of these ends the check quietly.
            try
            {
                using var process = Process.GetProcessById(processId.Value);

                // Avoids touching an unrelated process that reused the recorded id after Word
                // exited.
                if (!process.ProcessName.Equals("WINWORD", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (process.HasExited || process.WaitForExit(QuitWaitMilliseconds))
                {
                    return;
                }

                // Kills the whole tree so processes started by Word end as well.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(QuitWaitMilliseconds);
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (Win32Exception)
            {
            }
        }

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(
            IntPtr hWnd,
            out uint processId);
    }
}
