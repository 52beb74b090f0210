/*
 * Returns the name of the domain the machine has joined, or null when the native query fails or
 * the machine is not in a domain. The native name buffer is released in finally.
 */
using System;
using System.Runtime.InteropServices;

namespace SeltaVan
{
    public class DomainUtils
    {
        internal const int NERR_Success = 0;

        public static string GetJoinedDomain()
        {
            string retVal = null;

            IntPtr pDomainName = IntPtr.Zero;
            NetSetupJoinStatus domainJoinStatus = NetSetupJoinStatus.NetSetupUnknownStatus;

            try
            {
                // A null server name queries the local computer.
                int result = NativeMethods.NetGetJoinInformation(null, out pDomainName, out domainJoinStatus);

                if (result == NERR_Success)
                {
                    // A workgroup name comes back in the same buffer, so only the domain status
                    // yields a result.
                    if (domainJoinStatus == NetSetupJoinStatus.NetSetupDomainName)
                    {
                        retVal = Marshal.PtrToStringAuto(pDomainName);
                    }
                }
            }
            finally
            {
                if (pDomainName != IntPtr.Zero)
                {
                    // NetApi allocates this buffer, so NetApiBufferFree must release it.
                    NativeMethods.NetApiBufferFree(pDomainName);
                }
            }

            return retVal;
        }

    }
}
