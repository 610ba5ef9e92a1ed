/*
 * Copies a plain string character by character into a read-only SecureString, and reads one back
 * by marshalling it into unmanaged memory, which is zeroed and freed before the copied string is
 * returned.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace ElneNia.SoltaRo.BusinessLayer.Utils
{
    /// <summary>
    /// Converts between string and SecureString for the connection credentials; null passes
    /// through.
    /// </summary>
    public static class SecureStringExtensions
    {
        public static SecureString ConvertToSecureString(this string value)
        {
            if (value == null) return null;
            var secure = new SecureString();
            foreach (var c in value) secure.AppendChar(c);
            // After MakeReadOnly any later attempt to append to or clear the returned value
            // throws, so callers get a fixed copy of the input.
            secure.MakeReadOnly();
            return secure;
        }

        public static string ConvertToUnsecureString(this SecureString value)
        {
            if (value == null) return null;
            var ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            try { return Marshal.PtrToStringUni(ptr); }
            finally { Marshal.ZeroFreeGlobalAllocUnicode(ptr); }
        }
    }
}
