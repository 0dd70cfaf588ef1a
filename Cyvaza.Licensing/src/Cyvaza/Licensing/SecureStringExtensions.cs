/*
 * Works with SecureString contents through a temporary unmanaged BSTR that is zeroed and freed in
 * a finally block on every path. The class converts to a managed string, computes a hash without
 * building a managed copy, and encodes to UTF-8 into a caller-supplied unmanaged buffer. The
 * encoding follows a two-call protocol: call once with length 0 to get the size, then call again
 * with a buffer.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;

namespace Cyvaza.Licensing {
    internal static class SecureStringExtensions {
        // The CP_UTF8 constant is defined in winnls.h
        private const UInt32 CP_UTF8 = 65001;

        // The WideCharToMultiByte function is defined in winnls.h and is used to convert string between UTF-8 and UTF-16.
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int WideCharToMultiByte(UInt32 codePage, UInt32 dwFlags, IntPtr lpWideCharStr,
           int cchWideChar, IntPtr lpMultiByteStr, int cbMultiByte, IntPtr lpDefaultChar, IntPtr lpUsedDefaultChar);

        /// <summary>
        /// Returns a managed plaintext copy that stays in memory until garbage collection; only the
        /// BSTR copy is zeroed. Null input gives null.
        /// </summary>
        internal static string ToStringInsecure(this SecureString s) {
            if (s == null) {
                return null;
            }
            IntPtr unmanagedPassword = Marshal.SecureStringToBSTR(s);

            try {
                string plaintext = Marshal.PtrToStringBSTR(unmanagedPassword);
                return plaintext;
            }
            finally {
                Marshal.ZeroFreeBSTR(unmanagedPassword);
            }
        }
        /// <summary>
        /// Hashes the characters straight from the unmanaged BSTR, so no managed string holding the
        /// secret is created. Null input throws ArgumentNullException.
        /// </summary>
        internal static unsafe int SecureGetHashCode(this SecureString s) {
            if (s == null) {
                throw new ArgumentNullException("s");
            }

            IntPtr bstr = Marshal.SecureStringToBSTR(s);
            // Starts from the FNV offset basis; each UTF-16 unit is multiplied by the FNV prime
            // and XORed in, then shifts and adds at the end mix the bits.
            uint hash = 2166136261;

            try {
                char* unmanagedChars = (char*)bstr;
                for (int i = 0; i < s.Length; i++) {
                    int c = unmanagedChars[i];
                    hash ^= unchecked((uint)c * 16777619);
                }
                hash += (hash << 13);
                hash ^= (hash >> 7);
                hash += (hash << 3);
                hash ^= (hash >> 17);
                hash += (hash << 5);
            }
            finally {
                Marshal.ZeroFreeBSTR(bstr);
            }

            return (int)hash;
        }

        /// <summary>
        /// With bufferLen 0 it only returns the required UTF-8 byte count, for example 3 for "abc"
        /// and 2 for "é". Otherwise it encodes into a stack buffer and copies the bytes to
        /// targetBuffer, returning the number of bytes written.
        /// </summary>
        internal static unsafe int SecureStringToUtf8Bytes(this SecureString s, byte* targetBuffer, int bufferLen) {
            IntPtr bstr = IntPtr.Zero;

            try {
                bstr = Marshal.SecureStringToBSTR(s);

                // Reads the 4-byte length prefix that sits just before a BSTR's first character.
                var bstrLen = Marshal.ReadInt32(bstr, -4);

                // UTF-8 needs at most three bytes per UTF-16 code unit
                var encodedBytesLen = bstrLen * 3;
                // Stack memory lives only until this method returns, which is why the bytes are
                // copied to the target before returning.
                var encodedBytes = stackalloc byte[encodedBytesLen];

                var defaultCharUnused = IntPtr.Zero;

                // get byte count
                var requiredBytes = WideCharToMultiByte(CP_UTF8, 0, bstr, s.Length, (IntPtr)encodedBytes, 0, IntPtr.Zero, defaultCharUnused);

                if (bufferLen == 0) {
                    // return buffer length for subsequent call
                    return requiredBytes;
                }

                // Checked before converting so that nothing is written to a target that is too
                // short.
                if (requiredBytes > bufferLen) {
                    throw new ArgumentException("Buffer too small.");
                }

                // now perform actual conversion to UTF-8
                var bytes = WideCharToMultiByte(CP_UTF8, 0, bstr, s.Length, (IntPtr)encodedBytes, bufferLen, IntPtr.Zero, defaultCharUnused);

                // WideCharToMultiByte returns 0 on failure, and SetLastError lets Win32Exception
                // pick up the error code.
                if (bytes == 0) {
                    throw new Win32Exception();
                }

                // copy to target
                UnmanagedHelpers.CopyBytes(encodedBytes, 0, targetBuffer, 0, bytes);

                return bytes;
            }
            finally {
                // The BSTR is freed only if allocation succeeded, which is why it starts as
                // IntPtr.Zero.
                if (bstr != IntPtr.Zero) {
                    Marshal.ZeroFreeBSTR(bstr);
                }
            }
        }
    }
}
