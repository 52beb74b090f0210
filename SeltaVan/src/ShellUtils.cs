/*
 * Starts a program through ShellExecuteEx with the default verb, the given parameters and working
 * directory, and a normal window. It returns the API's success flag and logs the Win32 error text
 * when the call fails.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SeltaVan
{
    public class ShellUtils
    {
        private const uint SEE_MASK_NOASYNC = 0x00000100;
        private const uint SEE_MASK_NOZONECHECKS = 0x00800000;
        private const int SW_SHOWNORMAL = 1;

        public static bool ShellExecuteEx(string program, string parameters, string directory)
        {
            SHELLEXECUTEINFO shellInfo = new SHELLEXECUTEINFO();

            shellInfo.cbSize = Marshal.SizeOf(shellInfo);
            // NOASYNC makes the call finish before it returns, and NOZONECHECKS skips
            // security-zone checks on the file.
            shellInfo.fMask = SEE_MASK_NOASYNC | SEE_MASK_NOZONECHECKS;
            
            // An empty verb selects the file's default action.
            shellInfo.lpVerb = "";
            shellInfo.lpFile = program;
            shellInfo.lpParameters = parameters;
            shellInfo.lpDirectory = directory; 
            shellInfo.nShow = SW_SHOWNORMAL;

            // The structure is passed by reference because the native call writes results back
            // into it.
            bool ret = NativeMethods.ShellExecuteEx(ref shellInfo);

            if (!ret)
            {
                // Code: 0x00000002: The system cannot find the file specified
                //       0x00000005: Access is denied
                int lastWin32Error = Marshal.GetLastWin32Error();
                Logger.Instance.LogError("ShellUtils", "Failed to execute; Reason <" + new Win32Exception(lastWin32Error).Message + ">");
            }

            return ret;
        }
    }
}
