using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace AntiDebugging
{
    internal static partial class OAuth2Credentials
    {
        /// <summary>
        /// The form body of a resource-owner password token request, UTF-8 encoded.
        /// </summary>
        private static byte[] BuildFormBody(NetworkCredential credential)
        {
            if (credential == null)
            {
                throw new ArgumentNullException(nameof(credential));
            }
            var password = ToChars(credential.SecurePassword);
            try
            {
                var body = "grant_type=password&username=" + Uri.EscapeDataString(credential.UserName ?? string.Empty)
                    + "&password=" + Uri.EscapeDataString(new string(password));
                return Encoding.UTF8.GetBytes(body);
            }
            finally
            {
                Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory<char>(password);
            }
        }

        /// <summary>
        /// Base64 of "user:password" in UTF-8, as the Basic scheme sends it.
        /// </summary>
        private static char[] EncodeBasicCredentials(string userName, SecureString password)
        {
            return EncodePair(userName, password);
        }

        internal static char[] EncodePair(string name, SecureString secret)
        {
            var secretChars = ToChars(secret);
            var nameBytes = Encoding.UTF8.GetBytes((name ?? string.Empty) + ":");
            var secretBytes = Encoding.UTF8.GetBytes(secretChars);
            var pair = new byte[nameBytes.Length + secretBytes.Length];
            try
            {
                Buffer.BlockCopy(nameBytes, 0, pair, 0, nameBytes.Length);
                Buffer.BlockCopy(secretBytes, 0, pair, nameBytes.Length, secretBytes.Length);
                var encoded = new char[(pair.Length + 2) / 3 * 4];
                Convert.ToBase64CharArray(pair, 0, pair.Length, encoded, 0);
                return encoded;
            }
            finally
            {
                Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory<char>(secretChars);
                Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory<byte>(secretBytes);
                Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory<byte>(pair);
            }
        }

        private static char[] ToChars(SecureString secret)
        {
            if (secret == null)
            {
                return new char[0];
            }
            var chars = new char[secret.Length];
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(secret);
            try
            {
                Marshal.Copy(pointer, chars, 0, chars.Length);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
            return chars;
        }
    }

    internal partial class ClientCredentialHeader
    {
        /// <summary>
        /// Base64 of "clientId:clientSecret", the client's Basic credentials.
        /// </summary>
        private static string EncodeClientCredentials(string clientId, SecureString clientSecret)
        {
            var encoded = OAuth2Credentials.EncodePair(clientId, clientSecret);
            try
            {
                return new string(encoded);
            }
            finally
            {
                Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory<char>(encoded);
            }
        }
    }
}
