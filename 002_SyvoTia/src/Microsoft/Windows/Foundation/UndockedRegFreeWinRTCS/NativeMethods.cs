/*
 * Declares one native entry point from the Windows App Runtime library, which returns an integer
 * status code.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        /// <summary>
        /// ExactSpelling makes the runtime bind this exact export name, without trying A or W
        /// suffixed variants.
        /// </summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true, CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
