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
            /// Form body is built from the credential before the base constructor runs, so a
            /// failure there stops construction.
            /// </summary>
            public TokenRequestContent(NetworkCredential credential) : base(BuildFormBody(credential))
            {
                this.Headers.ContentType = new MediaTypeHeaderValue(StringResources.GetString(30027));
            }
        }

        // Public key of the signing key pair; must hold the 160-byte strong-name public key.
        private static readonly byte[] expectedPublicKey = new byte[160];

        /// <summary>
        /// Passphrase and salt feed DeriveClientSecret from the static constructor, so they must be
        /// initialised earlier in textual order.
        /// </summary>
        private static readonly string clientSecretPassphrase = StringResources.GetString(1586);

        private static readonly byte[] clientSecretSalt = Encoding.UTF8.GetBytes(StringResources.GetString(1675));

        private static readonly SecureString decryptionSalt;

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
        /// Order matters: TLS is set up before any request, and clientSecret is derived before
        /// decryptionSalt exists; DecryptToSecureString needs decryptionSalt.
        /// </summary>
        static OAuth2Credentials()
        {
            TlsSetup.Initialize();
            clientSecret = DeriveClientSecret();
            decryptionSalt = CreateDecryptionSalt();
        }

        /// <summary>
        /// Reuses a token passed in; when it is null a new one is requested and written back
        /// through the ref, so later calls skip the round trip.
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
            // Checks the signing key before the password is turned into plain characters.
            VerifyCaller();
            char[] array = EncodeBasicCredentials(credential.UserName, credential.SecurePassword);
            request.Headers[HttpRequestHeader.Authorization] = StringResources.GetString(553) + new string(array);
            // Wipes the encoded credentials, though the header string built from them stays in
            // managed memory.
            Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory<char>(array);
        }

        /// <summary>
        /// Derives 24 bytes with PBKDF2 (1000 iterations) from the ASCII bytes of the input, salted
        /// by decryptionSalt, then encodes them into at most 48 characters of a read-only
        /// SecureString.
        /// </summary>
        internal unsafe static SecureString DecryptToSecureString(string encrypted)
        {
            if (encrypted == null)
            {
                throw new ArgumentNullException(StringResources.GetString(568));
            }
            VerifyCaller();
            IntPtr intPtr = IntPtr.Zero;
            // The salt read back is twice the byte length of clientSecretSalt, since SecureString
            // is copied out as UTF-16; for example a 16-byte salt gives 32 bytes.
            int num = clientSecretSalt.Length * 2;
            byte[] bytes = Encoding.ASCII.GetBytes(encrypted);
            byte[] array = new byte[num];
            GCHandle gCHandle = GCHandle.Alloc(array);
            byte[] array2 = null;
            byte[] array3 = new byte[48];
            try
            {
                // Unmanaged copy of the salt; freed with zeroing in finally even when later steps
                // throw.
                intPtr = Marshal.SecureStringToCoTaskMemUnicode(decryptionSalt);
                Marshal.Copy(intPtr, array, 0, num);
                using (Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(bytes, array, 1000))
                {
                    SecureString secureString = new SecureString();
                    array2 = rfc2898DeriveBytes.GetBytes(24);
                    int num2;
                    fixed (byte* ptr = &array2[0])
                    {
                        fixed (byte* ptr2 = &array3[0])
                        {
                            // Returns how many of the 48 output bytes were written; only that many
                            // become characters.
                            num2 = Cyvaza.Licensing.UnmanagedHelpers.BytesToBase64StringUnmanaged(ptr, 24, ptr2, 48);
                        }
                    }
                    int num3 = 0;
                    while (num3 < num2)
                    {
                        secureString.AppendChar((char)array3[num3]);
                        num3++;
                    }
                    secureString.MakeReadOnly();
                    return secureString;
                }
            }
            finally
            {
                if (array2 != null)
                {
                    Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory<byte>(array2);
                }
                Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory<byte>(array3);
                Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory<byte>(array);
                Marshal.ZeroFreeCoTaskMemUnicode(intPtr);
                gCHandle.Free();
            }
        }

        /// <summary>
        /// Blocks on .Result for both the POST and the body read; a non-success status throws with
        /// the reason phrase.
        /// </summary>
        private static TokenResponse RequestToken(NetworkCredential credential)
        {
            OAuth2Credentials.TokenRequestContent content = new OAuth2Credentials.TokenRequestContent(credential);
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = new ClientCredentialHeader(OAuth2ClientId, OAuth2ClientSecret);
                Uri idServerOAuth2TokenEndpoint = LicensingConfig.Current(null).IdServerOAuth2TokenEndpoint;
                HttpResponseMessage httpResponseMessage = httpClient.PostAsync(idServerOAuth2TokenEndpoint, content).Result;
                if (!httpResponseMessage.IsSuccessStatusCode)
                {
                    throw new HttpRequestException(httpResponseMessage.ReasonPhrase);
                }
                return new TokenResponse(httpResponseMessage.Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>
        /// Throws when the assembly holding frame 0's method lacks the expected 160-byte public
        /// key.
        /// </summary>
        private static void VerifyCaller()
        {
            if (!IsExpectedPublicKey(new StackTrace().GetFrame(0).GetMethod().Module.Assembly.GetName().GetPublicKey()))
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Compares the 160 bytes as 20 ulongs (20 × 8 = 160); any other length fails before the
        /// unsafe reads.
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
            char[] array = StringResources.GetString(584).ToCharArray();
            SecureString result;
            try
            {
                // Throws if the resource string is empty, since array[0] does not exist.
                fixed (char* ptr = &array[0])
                {
                    SecureString secureString = new SecureString(ptr, array.Length);
                    secureString.MakeReadOnly();
                    result = secureString;
                }
            }
            finally
            {
                Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory<char>(array);
            }
            return result;
        }

        /// <summary>
        /// Builds a 48-character secret in four rounds: each round takes 8 PBKDF2 bytes, Base64
        /// encodes them to 12 characters, and appends them. Iterations double per round: 1024,
        /// 2048, 4096, 8192.
        /// </summary>
        private static SecureString DeriveClientSecret()
        {
            Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(clientSecretPassphrase, clientSecretSalt);
            int num = (int)Math.Pow(2.0, 10.0);
            SecureString secureString = new SecureString();
            for (int i = 0; i < 4; i++)
            {
                rfc2898DeriveBytes.IterationCount = num;
                // The iteration count is changed before each GetBytes, so each round uses its own
                // count.
                byte[] bytes = rfc2898DeriveBytes.GetBytes(8);
                // Buffers are pinned so wiping clears the only copy, with none left behind by a
                // moving GC.
                GCHandle gCHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                char[] array = new char[12];
                GCHandle gCHandle2 = GCHandle.Alloc(array, GCHandleType.Pinned);
                Convert.ToBase64CharArray(bytes, 0, bytes.Length, array, 0);
                char[] array2 = array;
                for (int j = 0; j < array2.Length; j++)
                {
                    char c = array2[j];
                    secureString.AppendChar(c);
                }
                Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory<byte>(bytes);
                Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory<char>(array);
                gCHandle2.Free();
                gCHandle.Free();
                num *= 2;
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
