/*
 * Extension methods that convert between string and SecureString in both directions, and each
 * returns null for null input. The unsecure direction copies the secret into unmanaged memory,
 * builds a managed string from that buffer, and wipes the buffer in the finally block. The secure
 * direction appends characters one at a time and then seals the result.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace ElneNia.TM1.REST.Server
{
    internal static class SecureStringHelper
    {
        /// <remarks>
        /// Leaves unsecure string in memory.. 
        /// </remarks>
        public static string ConvertToUnsecureString( this SecureString secureString )
        {
            if ( secureString == null )
            {
                return null;
            }

            System.IntPtr valuePtr = System.IntPtr.Zero;
            try
            {
                valuePtr = Marshal.SecureStringToGlobalAllocUnicode( secureString );
                return Marshal.PtrToStringUni( valuePtr );
            }
            finally
            {
                // Runs even when the copy or the string build throws, so the unmanaged copy of the
                // secret is zeroed and freed on every path out of the try block.
                Marshal.ZeroFreeGlobalAllocUnicode( valuePtr );
            }
        }

        public static SecureString ConvertToSecureString( this string unsecureString )
        {
            if ( unsecureString == null )
            {
                return null;
            }

            var securePasswordChars = new SecureString();
            foreach ( char unsecureChar in unsecureString )
            {
                securePasswordChars.AppendChar( unsecureChar );
            }

            // Sealing the string stops callers from appending to or changing the value afterwards.
            securePasswordChars.MakeReadOnly();

            return securePasswordChars;
        }
    }
}
