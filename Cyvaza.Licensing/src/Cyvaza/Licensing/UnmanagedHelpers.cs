/*
 * Low-level helpers for unmanaged byte buffers. Base64 encoding goes through the Windows
 * CryptBinaryToString API using the same two-call size-then-fill protocol. The class also zeroes
 * arrays or raw memory and copies bytes between pointers with no bounds checking.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Cyvaza.Licensing {
    internal static class UnmanagedHelpers {
        private const int CRYPT_STRING_BASE64 = 0x00000001;
        private const int CRYPT_STRING_NOCRLF = 0x40000000;

        [DllImport("Crypt32.dll", SetLastError = true)]
        private static extern unsafe bool CryptBinaryToString(IntPtr pbBinary, int cbBinary, int dwFlags,
           IntPtr pszString, out int pcchString);
        [DllImport("Kernel32.dll", EntryPoint = "RtlZeroMemory")]
        private static extern void ZeroMemory(IntPtr dest, uint size);

        /// <summary>
        /// Encodes without line breaks into base64Buffer; for example 3 source bytes become 4
        /// characters. Passing base64BufferLen 0 only returns the required length, and a buffer
        /// shorter than that throws ArgumentException.
        /// </summary>
        internal static unsafe int BytesToBase64StringUnmanaged(byte* sourceBytes, int sourceByteLen,
            byte* base64Buffer, int base64BufferLen) {
            IntPtr base64Chars = IntPtr.Zero;

            try {
                // call CryptBinaryToString twice:
                //  once to get encoded data size
                //     then to actually return the encoded data
                int encodedStringLen;
                // base64Chars is still IntPtr.Zero here, so this call only reports the needed size
                // and writes no output.
                CryptBinaryToString((IntPtr)sourceBytes, sourceByteLen, CRYPT_STRING_BASE64 | CRYPT_STRING_NOCRLF, base64Chars, out encodedStringLen);

                if (base64BufferLen == 0) {
                    return encodedStringLen;
                }

                if (encodedStringLen > base64BufferLen) {
                    throw new ArgumentException("Buffer too small.");
                }

                // Encoded output goes to a temporary CoTaskMem block and is then copied, so the
                // API never writes directly into the caller's buffer.
                base64Chars = Marshal.AllocCoTaskMem(encodedStringLen);

                // A false result is turned into Win32Exception using the last error that
                // SetLastError captured.
                if (!CryptBinaryToString((IntPtr)sourceBytes, sourceByteLen, CRYPT_STRING_BASE64 | CRYPT_STRING_NOCRLF, base64Chars, out encodedStringLen)) {
                    throw new Win32Exception();
                }

                // copy from allocated CoTask to target
                CopyBytes((byte*)base64Chars, 0, base64Buffer, 0, encodedStringLen);


                return encodedStringLen;
            }
            finally {
                // always clean up
                if (base64Chars != IntPtr.Zero) {
                    // Runs on success and on exception, but only once the temporary block exists.
                    Marshal.FreeCoTaskMem(base64Chars);
                }
            }
        }

        /// <summary>
        /// Sets each element to its default value (0 for numbers, null for references); an empty
        /// array does nothing.
        /// </summary>
        internal static void ZeroMemory<T>(T[] values) {
            for (int i = 0; i < values.Length; i++) {
                values[i] = default(T);
            }
        }
        /// <summary>
        /// Plain loop that zeroes size bytes; a size of zero or less writes nothing.
        /// </summary>
        internal static unsafe void ZeroMemory(byte* dest, int size) {
            for (int i = 0; i < size; i++) {
                dest[i] = 0;
            }
        }

        /// <summary>
        /// Only a negative length is rejected; the caller must make sure both offset ranges fit
        /// their buffers.
        /// </summary>
        internal static unsafe void CopyBytes(byte* source, int sourceOffset, byte* destination, int destinationOffset, int length) {
            if (length < 0) {
                throw new ArgumentOutOfRangeException("length");
            }
            for (var i = 0; i < length; ++i) {
                destination[destinationOffset + i] = source[sourceOffset + i];
            }
        }
    }
}
