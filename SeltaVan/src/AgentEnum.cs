/*
 * Declares the program's shared enums and two structures laid out for Windows interop. Most of the
 * enums pin explicit numbers, so the number fixes a code's meaning and reordering members is
 * harmless. Where no numbers are written, members count up from the first, so their order is part
 * of the meaning. The structures rely on field order and field sizes matching the native layout.
 */
using System.Runtime.InteropServices;

namespace SeltaVan
{
    public enum LiteralType
    {
        UNKNOWN = 0,
        FILE = 1,
        DIRECTORY = 2,
        REGISTRY = 3,
        OSVERSION = 4,
        PROCESS = 5,
        USERDOMAIN = 6,
        MACHINEDOMAIN = 7,
        PFW = 8,
        AVIRUS = 9,
        CERTIFICATE = 10,
        EQUIPMENTID = 11,
        OPSWATAV = 12,
        OPSWATPFW = 13,
        OPSWATAS = 14,
        OPSWATANDROID = 15,
        OPSWATAM4 = 16,
        OPSWATPFW4 = 17,
        ALWAYSON = 18,
        INTUNE = 19,
        /// <summary>
        /// MAX is one above the last real kind, so it equals the count of kinds 0 to 19, which is
        /// 20.
        /// </summary>
        MAX = 20,
    }

    internal enum NetSetupJoinStatus
    {
        NetSetupUnknownStatus = 0,
        /// <summary>
        /// No explicit numbers follow, so these become 1, 2 and 3 by position; inserting or
        /// reordering members changes them.
        /// </summary>
        NetSetupUnjoined,
        NetSetupWorkgroupName,
        NetSetupDomainName
    }

    public enum RegisterDeviceState
    {
        PDA_DISABLED = 0,
        PDA_ALREADY_AUTHORIZED = 1,
        PDA_MUST_REGISTER = 2,
        PDA_RE_REGISTER = 3,
        PDA_ERROR = 4
    }

    public enum AvVpnServiceStatus
    {
        CONNECTING = 0,
        CONNECTED = 1,
        DISCONNECTING = 2,
        DISCONNECTED = 3,
        CONTACTING = 4,
        NEGOTIATING = 5,
        IDENTIFYING = 6,
        RESUMING = 7,
        DETECTING = 8,
        RECONNECTING = 9,
        SUSPENDED = 10,
        UPDATING = 11,
        SYSTEM_SLEEP = 12,
        SECURE_NETWORK = 13,
        INITIALIZING_EPC = 14,
        INSTALLING_EPC = 15,
        VERIFYING_EPC = 16,
        ENROLLING_DEVICE = 17,
        CONFIGURING_DEVICE_VPN = 18,
        QUERYING_DEVICE_VPN = 19,
        LINKING_DEVICE_VPN = 20,
        DISABLING_DEVICE_VPN = 21,
        FAILED = 22
    }

    public enum LogLevel
    {
        /// <summary>
        /// Lower numbers are more severe. Max is one past PCap and is not a real level.
        /// </summary>
        Fatal = 0,
        Error = 1,
        Warn = 2,
        Info = 3,
        Debug = 4,
        PCap = 5,
        Max = 6
    }

    public enum Action
    {
        Unknown = 0,
        Connect = 1,
        Disconnect = 2,
        Status = 3,
        PortMap = 4,
        Install = 5,
        SetLogLevel = 6,
        ClearLogs = 7,
        ExportLogs = 8,
        UI = 9
    }

    /// <summary>
    /// Sequential Unicode layout keeps the fields in this order and marshals szTitle as a wide
    /// string. A bool field marshals as a 4-byte Win32 BOOL by default, and each nint takes the
    /// pointer width of the process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct CRYPTUI_VIEWCERTIFICATE_STRUCT
    {
        public int dwSize;
        public nint hwndParent;
        public int dwFlags;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string szTitle;
        public nint pCertContext;
        public nint rgszPurposes;
        public int cPurposes;
        public nint pCryptProviderData;
        public bool fpCryptProviderDataTrustedUsage;
        public int idxSigner;
        public int idxCert;
        public bool fCounterSigner;
        public int idxCounterSigner;
        public int cStores;
        public nint rghStores;
        public int cPropSheetPages;
        public nint rgPropSheetPages;
        public int nStartPage;
    }

    public enum EvaluationRequestType
    {
        EPC,
        RECURRING_EPC
    }

    public enum UserPrivilege
    {
        Administrator,
        Standard
    }

    /// <summary>
    /// With no access modifier this enum is internal.
    /// </summary>
    enum ClientType
    {
        EXTRAWEB = 0,
        CT = 1,
        MC = 2,
    }

    internal enum InternetOption : uint
    {
        INTERNET_OPTION_REFRESH = 37,
        INTERNET_OPTION_SETTINGS_CHANGED = 39,
        INTERNET_OPTION_PROXY_SETTINGS_CHANGED = 95,
        INTERNET_OPTION_PER_CONNECTION_OPTION = 75,
    }

    /// <summary>
    /// Default sequential layout of two uints makes this 8 bytes, the size cbSize is meant to
    /// carry.
    /// </summary>
    internal struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }
}
