/*
 * Thin late-bound wrapper over Word's automation surface. It resolves and starts Word by ProgID,
 * sets up the instance for unattended use, and opens files read-only. Calls go through dynamic, so
 * member names and named arguments are bound at run time. COM failures during startup or
 * configuration are rewrapped as UnsupportedDocumentException.
 */
using Dalnodex.Core.Extraction;

namespace Dalnodex.Infrastructure.Office
{
    internal static class WordAutomationCom
    {
        // Constants from the Word and Office interop libraries. These values are stable.
        public const int WdActiveEndAdjustedPageNumber = 1;
        public const int WdAlertsNone = 0;
        public const int WdDoNotSaveChanges = 0;
        public const int WdFindStop = 0;
        public const int MsoAutomationSecurityForceDisable = 3;

        public static object CreateApplication()
        {
            Type? applicationType = Type.GetTypeFromProgID("Word.Application");

            // A missing registration is reported directly, before any COM call is attempted.
            if (applicationType is null)
            {
                throw new UnsupportedDocumentException(
                    "Microsoft Word desktop automation is required, but Word.Application is not registered on this machine.");
            }

            try
            {
                // The exception thrown for a null instance is not a COMException, so it passes
                // through the catch unchanged.
                return Activator.CreateInstance(applicationType)
                    ?? throw new UnsupportedDocumentException(
                        "Microsoft Word desktop automation could not be started.");
            }
            catch (System.Runtime.InteropServices.COMException exception)
            {
                throw WordAutomationExceptionFactory.CreateStartupFailure(exception);
            }
        }

        public static void ConfigureForBackgroundProcessing(object application)
        {
            try
            {
                dynamic word = application;

                // A hidden window, no alert dialogs and force-disabled automation security keep
                // Word from stopping on prompts or running document macros.
                word.Visible = false;
                word.DisplayAlerts = WdAlertsNone;
                word.AutomationSecurity = MsoAutomationSecurityForceDisable;
            }
            catch (System.Runtime.InteropServices.COMException exception)
            {
                // Only COMException is translated; a run-time binding failure propagates
                // unchanged.
                throw WordAutomationExceptionFactory.CreateConfigurationFailure(exception);
            }
        }

        public static object OpenDocumentReadOnly(
            object documents,
            string path)
        {
            dynamic document = documents;

            // Returns the Word document COM object without releasing it, so the caller owns it.
            // The file opens read-only and hidden and stays out of recent files, with conversion
            // and encoding prompts suppressed and no repair attempt.
            return document.Open(
                FileName: path,
                ConfirmConversions: false,
                ReadOnly: true,
                AddToRecentFiles: false,
                Visible: false,
                OpenAndRepair: false,
                NoEncodingDialog: true);
        }
    }
}
