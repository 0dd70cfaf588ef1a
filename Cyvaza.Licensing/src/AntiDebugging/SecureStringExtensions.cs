/*
 * Extension methods that read a SecureString by copying it into an unmanaged BSTR, which is zeroed
 * and freed in a finally block even when reading fails. ToPlainString returns a managed copy of
 * the text, while ComputeHash folds the characters into a 32-bit value. A null input gives null
 * from the first and an ArgumentNullException from the second.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

// ReSharper disable once CheckNamespace
namespace AntiDebugging
{
	#region Contents

	static class SecureStringExtensions
	{        
		/// <summary>
		/// Converts the contents of a SecureString to a plain string.
		/// </summary>
		internal static string ToPlainString (this SecureString value)
		{
            if (value == null)
                return null;

			var bstr = Marshal.SecureStringToBSTR (value);

			try {
				return Marshal.PtrToStringBSTR (bstr);
			} finally {
				Marshal.ZeroFreeBSTR (bstr);
			}
		}

        
        const uint CP_UTF8 = 65001;

		#region wrappers

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int WideCharToMultiByte(uint CodePage, uint dwFlags, [In]IntPtr lpWideCharStr, int cchWideChar, [Out]IntPtr lpMultiByteStr, int cchMultiByte, [In]IntPtr lpDefaultChar, [In]IntPtr lpUsedDefaultChar);

		#endregion
        
		#region hash

		/// <summary>
		/// Generate 32-bit hash value from contents.
		/// </summary>
		internal static unsafe int ComputeHash (this SecureString value)
		{
            if (value == null)
                throw new ArgumentNullException (nameof (value));

			var valuePtr = Marshal.SecureStringToBSTR (value);

			try {
				const uint FNV_OFFSET_BASIS = 2166136261; // 32-bit offset basis
				const uint FNV_PRIME = 16777619; // 32-bit FNV prime

				var chars = (char*)valuePtr.ToPointer ();

				uint hash = FNV_OFFSET_BASIS;

				// Reads value.Length UTF-16 code units straight from the BSTR buffer; an empty
				// string skips the loop, so only the offset basis gets mixed.
				for (int i = 0; i < value.Length; i++) {
					var c = chars [i];

					// Each character is multiplied by the prime and XORed into the running value.
					hash ^= c * FNV_PRIME;
				}

				// Shift-add and shift-xor rounds spread each input bit across the whole word.
				hash += (hash << 13);
				hash ^= (hash >> 7);
				hash += (hash << 3);
				hash ^= (hash >> 17);
				hash += (hash << 5);

				// The cast keeps the bits unchanged, so the result can be negative.
				return (int)hash;
			} finally {
				Marshal.ZeroFreeBSTR (valuePtr);
			}
		}
		#endregion
	}

	#endregion
}
