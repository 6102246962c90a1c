using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace Dalnodex.Installer
{
    /// <summary>
    /// The members of newer .NET that Program.cs uses and net48 lacks.
    /// </summary>
    internal static class NetFrameworkCompatibility
    {
        extension(Environment)
        {
            /// <summary>
            /// The setup's own .exe. The entry assembly is used because under Mono the process is
            /// the mono binary.
            /// </summary>
            public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
        }

        /// <summary>
        /// net48 has no tree kill, so only the process itself is ended.
        /// </summary>
        public static void Kill(this Process process, bool entireProcessTree) => process.Kill();

        public static bool Contains(this string value, string search, StringComparison comparisonType) =>
            value.IndexOf(search, comparisonType) >= 0;

        public static string Replace(this string value, string oldValue, string? newValue, StringComparison comparisonType)
        {
            var builder = new StringBuilder();
            var start = 0;
            int index;
            while ((index = value.IndexOf(oldValue, start, comparisonType)) >= 0)
            {
                builder.Append(value, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }

            return builder.Append(value, start, value.Length - start).ToString();
        }
    }
}

namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit
    {
    }
}
