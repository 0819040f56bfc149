using System.Runtime.InteropServices;

namespace Unity.Licensing.EntitlementContext.SystemInfo
{
    /// <summary>
    /// License encryption class that uses encryption module bindings to encrypt and decrypt values.
    /// </summary>
    public static class LicenseEncryption
    {
        const string k_NativeLibPath = "libbindings.so";

        [DllImport(k_NativeLibPath, EntryPoint = "Encrypt")]
        public static extern string Encrypt( [MarshalAs(UnmanagedType.I4)] int value, [MarshalAs(UnmanagedType.LPStr)] string initVector);

        [DllImport(k_NativeLibPath, EntryPoint = "Decrypt")]
        public static extern int Decrypt( [MarshalAs(UnmanagedType.LPStr)] string msg, [MarshalAs(UnmanagedType.LPStr)] string initVector);
    }
}
