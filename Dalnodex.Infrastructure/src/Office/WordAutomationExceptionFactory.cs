/*
 * Turns COMException failures from Word automation into UnsupportedDocumentException, with one
 * factory per failure stage and a fixed message for each. Every factory goes through Create, which
 * keeps the COM exception as the inner exception. Its HRESULT and details therefore stay available
 * to callers and logs.
 */
using System.Runtime.InteropServices;
using Dalnodex.Core.Extraction;

namespace Dalnodex.Infrastructure.Office
{
    internal static class WordAutomationExceptionFactory
    {
        public static UnsupportedDocumentException CreateDocumentExtractionFailure(
            COMException exception)
        {
            return Create(
                "Microsoft Word desktop automation is required for this document or exact page-number output.",
                exception);
        }

        public static UnsupportedDocumentException CreatePageNumberFailure(
            COMException exception)
        {
            // Carries a narrower message than the document extraction failure, naming page-number
            // resolution as the step that failed.
            return Create("Unable to resolve exact Word page numbers.", exception);
        }

        public static UnsupportedDocumentException CreateStartupFailure(
            COMException exception)
        {
            return Create(
                "Microsoft Word desktop automation could not be started.",
                exception);
        }

        public static UnsupportedDocumentException CreateConfigurationFailure(
            COMException exception)
        {
            return Create(
                "Microsoft Word desktop automation could not be configured safely.",
                exception);
        }

        /// <summary>
        /// Single construction point. A new failure stage needs only a method with its own message
        /// that calls this.
        /// </summary>
        private static UnsupportedDocumentException Create(
            string message,
            COMException innerException)
        {
            return new UnsupportedDocumentException(message, innerException);
        }
    }
}
