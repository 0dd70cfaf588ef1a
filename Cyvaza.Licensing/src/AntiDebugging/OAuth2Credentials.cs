/*
 * Supplies authorization data for licensing HTTP calls and holds two secrets that are built when
 * the type loads. Field initializers read the passphrase and salt from string resources first. The
 * static constructor then runs TLS setup, derives the OAuth2 client secret from that passphrase
 * and salt with PBKDF2, and builds a read-only salt string. AuthorizeHttpClient requests a bearer
 * token from the configured endpoint only when the caller has none, signing the request with the
 * client id and derived secret. ApplyBasicAuthorization and DecryptToSecureString first check the
 * public key of the assembly found at the top stack frame, and throw InvalidOperationException
 * when it does not match.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Cyvaza.Licensing.Config;

namespace AntiDebugging
{
    internal static partial class OAuth2Credentials
    {
        private partial class TokenRequestContent : ByteArrayContent
        {
            /// <summary>
            /// The body bytes come from the credential before the object exists; the constructor
            /// body then sets the media type from a string resource.
            /// </summary>
            public TokenRequestContent(NetworkCredential credential) : base(BuildFormBody(credential))
            {
                this.Headers.ContentType = new MediaTypeHeaderValue(StringResources.GetString(30027));
            }
        }

        // Public key of the signing key pair; must hold the 160-byte strong-name public key.
        private static readonly byte[] expectedPublicKey = new byte[160];

        /// <summary>
        /// Passphrase for DeriveClientSecret. Like the salt below, it is assigned by the field
        /// initializers, which run before the static constructor body, so both are set before the
        /// derivation uses them.
        /// </summary>
        private static readonly string clientSecretPassphrase = StringResources.GetString(1586);

        /// <summary>
        /// Its byte length also sets how many salt bytes DecryptToSecureString copies out of
        /// decryptionSalt.
        /// </summary>
        private static readonly byte[] clientSecretSalt = Encoding.UTF8.GetBytes(StringResources.GetString(1675));

        /// <summary>
        /// Read-only after CreateDecryptionSalt; DecryptToSecureString copies it to unmanaged
        /// memory only for as long as PBKDF2 needs it.
        /// </summary>
        private static readonly SecureString decryptionSalt;

        /// <summary>
        /// Holds the 48 chars built by DeriveClientSecret; it is passed with OAuth2ClientId into
        /// the token request header.
        /// </summary>
        private static readonly SecureString clientSecret;

        private static string OAuth2ClientId
        {
            get
            {
                return StringResources.GetString(483);
            }
        }

        private static SecureString OAuth2ClientSecret
        {
            get
            {
                return clientSecret;
            }
        }

        /// <summary>
        /// The order matters: TLS is set up before anything can send a request, and both secrets
        /// are in place before any static method runs.
        /// </summary>
        static OAuth2Credentials()
        {
            TlsSetup.Initialize();
            clientSecret = DeriveClientSecret();
            decryptionSalt = CreateDecryptionSalt();
        }

        /// <summary>
        /// A token already in hand is reused; otherwise one is requested and written back through
        /// ref, so later calls with the same variable skip the request. A null credential throws
        /// even when a token is present.
        /// </summary>
        public static void AuthorizeHttpClient(NetworkCredential credential, HttpClient httpClient, ref TokenResponse token)
        {
            if (credential == null)
            {
                throw new ArgumentNullException(StringResources.GetString(504));
            }
            if (token == null)
            {
                token = RequestToken(credential);
            }
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(StringResources.GetString(525), token.AccessToken);
        }

        internal static void ApplyBasicAuthorization(NetworkCredential credential, HttpWebRequest request)
        {
            if (credential == null)
            {
                throw new ArgumentNullException(StringResources.GetString(504));
            }
            if (request == null)
            {
                throw new ArgumentNullException(StringResources.GetString(538));
            }
            VerifyCaller();
            // The char array is overwritten right after it has been turned into the header string.
            char[] encoded = EncodeBasicCredentials(credential.UserName, credential.SecurePassword);
            request.Headers[HttpRequestHeader.Authorization] = StringResources.GetString(553) + new string(encoded);
            Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory<char>(encoded);
        }

        /// <summary>
        /// Derives a key rather than decrypting. The ASCII bytes of the input are the PBKDF2
        /// password, with decryptionSalt as salt and 1000 iterations. The 24 derived bytes are
        /// Base64-encoded into a read-only SecureString; for example, 24 bytes give 32 Base64
        /// chars, which fit in the 48-byte buffer.
        /// </summary>
        internal unsafe static SecureString DecryptToSecureString(string encrypted)
        {
            if (encrypted == null)
            {
                throw new ArgumentNullException(StringResources.GetString(568));
            }
            VerifyCaller();
            IntPtr saltPointer = IntPtr.Zero;
            // Unicode memory uses two bytes per char, so a 16-byte clientSecretSalt copies 32
            // bytes, the first 16 chars of decryptionSalt. decryptionSalt must hold at least that
            // many chars.
            int saltLength = clientSecretSalt.Length * 2;
            byte[] encryptedBytes = Encoding.ASCII.GetBytes(encrypted);
            byte[] salt = new byte[saltLength];
            GCHandle saltHandle = GCHandle.Alloc(salt);
            byte[] derived = null;
            byte[] encoded = new byte[48];
            try
            {
                saltPointer = Marshal.SecureStringToCoTaskMemUnicode(decryptionSalt);
                Marshal.Copy(saltPointer, salt, 0, saltLength);
                using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(encryptedBytes, salt, 1000))
                {
                    SecureString secureString = new SecureString();
                    derived = pbkdf2.GetBytes(24);
                    int encodedLength;
                    fixed (byte* derivedPointer = &derived[0])
                    {
                        fixed (byte* encodedPointer = &encoded[0])
                        {
                            // The returned count limits the loop below, which widens each ASCII
                            // byte to one char.
                            encodedLength = Cyvaza.Licensing.UnmanagedHelpers.BytesToBase64StringUnmanaged(derivedPointer, 24, encodedPointer, 48);
                        }
                    }
                    int i = 0;
                    while (i < encodedLength)
                    {
                        secureString.AppendChar((char)encoded[i]);
                        i++;
                    }
                    secureString.MakeReadOnly();
                    return secureString;
                }
            }
            finally
            {
                // derived is still null if anything before GetBytes throws. Every buffer is zeroed
                // and the unmanaged salt copy freed on both success and failure.
                if (derived != null)
                {
                    Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory<byte>(derived);
                }
                Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory<byte>(encoded);
                Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory<byte>(salt);
                Marshal.ZeroFreeCoTaskMemUnicode(saltPointer);
                saltHandle.Free();
            }
        }

        /// <summary>
        /// Builds a fresh HttpClient whose authorization header carries the client id and secret.
        /// It posts the credential form to the endpoint from the current licensing config and
        /// blocks on the result.
        /// </summary>
        private static TokenResponse RequestToken(NetworkCredential credential)
        {
            TokenRequestContent content = new TokenRequestContent(credential);
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = new ClientCredentialHeader(OAuth2ClientId, OAuth2ClientSecret);
                Uri idServerOAuth2TokenEndpoint = LicensingConfig.Current(null).IdServerOAuth2TokenEndpoint;
                HttpResponseMessage httpResponseMessage = httpClient.PostAsync(idServerOAuth2TokenEndpoint, content).Result;
                if (!httpResponseMessage.IsSuccessStatusCode)
                {
                    // A failed status surfaces as an HttpRequestException carrying the reason
                    // phrase; only a success body is parsed into a TokenResponse.
                    throw new HttpRequestException(httpResponseMessage.ReasonPhrase);
                }
                return new TokenResponse(httpResponseMessage.Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>
        /// Takes the public key of the assembly whose module holds the method at the top stack
        /// frame; any mismatch throws with no message.
        /// </summary>
        private static void VerifyCaller()
        {
            if (!IsExpectedPublicKey(new StackTrace().GetFrame(0).GetMethod().Module.Assembly.GetName().GetPublicKey()))
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Compares the 160 bytes as 20 eight-byte words, since 20 × 8 = 160, and stops at the
        /// first differing word. A null key or one of the wrong size returns false before any
        /// pointer is taken.
        /// </summary>
        private unsafe static bool IsExpectedPublicKey(byte[] publicKey)
        {
            if (publicKey == null || publicKey.Length != 160)
            {
                return false;
            }
            fixed (byte* ptr = &expectedPublicKey[0])
            {
                fixed (byte* ptr2 = &publicKey[0])
                {
                    for (int i = 0; i < 20; i++)
                    {
                        ulong* ptr3 = (ulong*)ptr;
                        ulong* ptr4 = (ulong*)ptr2;
                        if (ptr3[i] != ptr4[i])
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        private unsafe static SecureString CreateDecryptionSalt()
        {
            char[] saltChars = StringResources.GetString(584).ToCharArray();
            SecureString result;
            try
            {
                // Throws if the resource string is empty, since saltChars[0] does not exist.
                fixed (char* saltPointer = &saltChars[0])
                {
                    SecureString secureString = new SecureString(saltPointer, saltChars.Length);
                    secureString.MakeReadOnly();
                    result = secureString;
                }
            }
            finally
            {
                Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory<char>(saltChars);
            }
            return result;
        }

        /// <summary>
        /// Runs four rounds with a doubling iteration count: 1024, 2048, 4096, then 8192. Each
        /// round draws 8 bytes, whose Base64 form is 12 chars, so the secret totals 48 chars.
        /// </summary>
        private static SecureString DeriveClientSecret()
        {
            Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(clientSecretPassphrase, clientSecretSalt);
            int iterations = (int)Math.Pow(2.0, 10.0);
            SecureString secureString = new SecureString();
            for (int i = 0; i < 4; i++)
            {
                pbkdf2.IterationCount = iterations;
                byte[] bytes = pbkdf2.GetBytes(8);
                GCHandle bytesHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                char[] chars = new char[12];
                GCHandle charsHandle = GCHandle.Alloc(chars, GCHandleType.Pinned);
                Convert.ToBase64CharArray(bytes, 0, bytes.Length, chars, 0);
                foreach (char c in chars)
                {
                    secureString.AppendChar(c);
                }
                // Both buffers stay pinned until they are zeroed, and are cleared every round
                // before the next round allocates new ones.
                Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory<byte>(bytes);
                Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory<char>(chars);
                charsHandle.Free();
                bytesHandle.Free();
                iterations *= 2;
            }
            secureString.MakeReadOnly();
            return secureString;
        }
    }
    internal partial class ClientCredentialHeader : AuthenticationHeaderValue
    {
        public ClientCredentialHeader(string clientId, SecureString clientSecret) : base(StringResources.GetString(1801), EncodeClientCredentials(clientId, clientSecret))
        {
        }
    }
}
