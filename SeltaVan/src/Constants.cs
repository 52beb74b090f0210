namespace SeltaVan
{
    class Constants
    {
        public Constants() { }
        /// <summary>
        /// Exit code used when a console action is invalid or required options are missing.
        /// </summary>
        public static readonly int ERROR_BAD_CONFIGURATION = 1610;
        // Custom branding package zip and its checksum file names
        public static string BRANDING_PKG = "CustomBranding.zip";
        public static string BRANDING_PKG_MD5 = "CustomBranding.zip.md5";
    }
}
