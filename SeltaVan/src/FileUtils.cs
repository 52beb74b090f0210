/*
 * Computes a file hash from an open Win32 handle in two calls. The first call passes no buffer and
 * reports the needed size in hashSize. The second call fills unmanaged memory of that size, which
 * is then copied into a managed array. Any failure logs the Win32 error text and returns null.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SeltaVan
{
    public class FileUtils
    {
        /**
         * Calculate SHA1 from a file handle, return byte[] or null.
         */
        public static byte[] CalcHashFromFile(IntPtr fileHandle)
        {
            uint hashSize = 0;

            // determine hash size
            bool result = NativeMethods.CryptCATAdminCalcHashFromFileHandle(fileHandle, ref hashSize, IntPtr.Zero, 0);
            // Reading the error right after the call keeps it from being overwritten by later
            // calls.
            int lastWin32Error = Marshal.GetLastWin32Error();
            // On the sizing call, a false result with error 203 is accepted and the size is kept;
            // any other failure returns null.
            if (!result && lastWin32Error != 203)
            {
                Logger.Instance.LogError("FileUtils", "Failed to calculate SHA1 hash; Reason <" + new Win32Exception(lastWin32Error).Message + ">");
                return null;
            }
            // calculate hash
            IntPtr pHashBuffer = Marshal.AllocHGlobal((int)hashSize);
            try
            {
                byte[] hashBuffer = new byte[hashSize];
                result = NativeMethods.CryptCATAdminCalcHashFromFileHandle(fileHandle, ref hashSize, pHashBuffer, 0);
                lastWin32Error = Marshal.GetLastWin32Error();
                if (!result)
                {
                    Logger.Instance.LogError("FileUtils", "Failed to calculate SHA1 hash; Reason <" + new Win32Exception(lastWin32Error).Message + ">");
                    return null;
                }
                Marshal.Copy(pHashBuffer, hashBuffer, 0, hashBuffer.Length);
                return hashBuffer;
            }
            finally
            {
                // Runs on every exit from the try, including the early null return.
                Marshal.FreeHGlobal(pHashBuffer);
            }
        }
    }
}
