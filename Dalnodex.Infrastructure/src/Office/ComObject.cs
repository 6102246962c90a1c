/*
 * Helpers for tearing down COM interop objects. Release drops a runtime callable wrapper outright,
 * and CollectGarbage forces finalization so leftover wrappers let go of the COM server.
 */
using System.Runtime.InteropServices;

namespace Dalnodex.Infrastructure.Office
{
    internal static class ComObject
    {
        public static void Release(object? value)
        {
            if (value is null)
            {
                return;
            }

            try
            {
                // Non-COM values are skipped. Errors from a wrapper that is already detached are
                // swallowed so the surrounding cleanup can continue.
                if (Marshal.IsComObject(value))
                {
                    Marshal.FinalReleaseComObject(value);
                }
            }
            catch (Exception exception)
                when (exception is ArgumentException or COMException or InvalidComObjectException)
            {
            }
        }

        public static void CollectGarbage()
        {
            GC.Collect();
            // The second collect-and-wait cycle reclaims objects that only became unreachable once
            // the first cycle's finalizers ran.
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
