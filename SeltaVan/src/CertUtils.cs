/*
 * Shows the Windows certificate viewer for one certificate, passing its native context handle and
 * a parent window through a CryptUI structure with add-to-store and export turned off.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace SeltaVan
{

    public class CertUtils
    {
        internal const int CRYPTUI_DISABLE_ADDTOSTORE = 0x00000010;
        internal const int CRYPTUI_DISABLE_EXPORT = 0x00002000;

        // Display certificate dialog
        public static void DisplayCertificate(X509Certificate2 certificate, IntPtr hwndParent)
        {
            CRYPTUI_VIEWCERTIFICATE_STRUCT viewInfo = new CRYPTUI_VIEWCERTIFICATE_STRUCT();
            // The native API needs dwSize set to the marshalled size of the structure.
            viewInfo.dwSize = Marshal.SizeOf(viewInfo);
            viewInfo.hwndParent = hwndParent;
            viewInfo.dwFlags = CRYPTUI_DISABLE_ADDTOSTORE | CRYPTUI_DISABLE_EXPORT;
            viewInfo.szTitle = "Certificate";
            viewInfo.pCertContext = certificate.Handle;
            // Page zero opens the dialog on its first tab.
            viewInfo.nStartPage = 0;

            bool result = false;
            NativeMethods.CryptUIDlgViewCertificate(ref viewInfo, ref result);
        }
    }
}
