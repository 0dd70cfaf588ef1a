/*
 * Gets a user name and password for a target name from the Windows credential store. When none is
 * stored, it asks the user with the Windows credential dialog and writes the answer back as a
 * generic entry if the save box stays ticked. GetCredential first tries GetCredentialInternal,
 * which reads through CredRead and wraps the native block in SafeCredentialHandle so the block is
 * wiped and freed. On the prompt path, the dialog's packed buffer is unpacked into three native
 * buffers, from which a NetworkCredential is built. SetCredentialInternal turns that credential
 * into a NativeCredential through FromManaged and hands it to CredWrite. A serializable Customer
 * type holding one id sits alongside.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Net;
using Microsoft.Win32.SafeHandles;

namespace AntiDebugging
{
    internal static class CredentialManager
    {
        /// <summary>
        /// Used both as the capacity, in characters, of each of the three buffers the prompt path
        /// unpacks into, and as the largest password size in bytes that SetCredentialInternal
        /// accepts.
        /// </summary>
        private const int CRED_MAX_CREDENTIAL_BLOB_SIZE = 512;
        /// <summary>
        /// Compared against the user name length times two, so a name of 256 characters (512 bytes)
        /// passes and one of 257 characters (514 bytes) is rejected.
        /// </summary>
        private const int CRED_MAX_USER_NAME_LENGTH = 513;
        /// <summary>
        /// CredRead's last error for a target with no stored entry; GetCredentialInternal turns
        /// only this error into a null result instead of an exception.
        /// </summary>
        private const int ERROR_NOT_FOUND = 0x490;
        /// <summary>
        /// Combined as 0x3 for the prompt: a generic credential dialog with a save check box, whose
        /// final state comes back through the save flag.
        /// </summary>
        private const int CREDUIWIN_GENERIC = 0x1;
        private const int CREDUIWIN_CHECKBOX = 0x2;

        private const string Error_RetryingConnection = "Retrying connection to ";
        private const string Error_ReadCredentials = "Unable to read the credentials. Error code: {0}.";
        private const string Error_PasswordTooLong = "The value is too long. The maximum length is {0} bytes.";
        private const string Error_StoreCredentials = "Unable to store the credentials. Error code: {0}.";
        private const string Error_InvalidHandle = "The credential handle is invalid.";

        [DllImport("Advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, CredentialType type, int reservedFlag, out IntPtr credentialPointer);

        [DllImport("Advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite([In] ref NativeCredential credential, [In] uint flags);

        [DllImport("Advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
        private static extern bool CredFree([In] IntPtr credentialPointer);

        [DllImport("ole32.dll", EntryPoint = "CoTaskMemFree")]
        private static extern void CoTaskMemFree(IntPtr pointer);

        [DllImport("credui.dll", EntryPoint = "CredUnPackAuthenticationBuffer", CharSet = CharSet.Auto)]
        private static extern unsafe bool CredUnPackAuthenticationBuffer(int flags, IntPtr authBuffer, uint authBufferSize,
            char* userName, ref int maxUserName, char* domainName, ref int maxDomainName, char* password, ref int maxPassword);

        [DllImport("credui.dll", EntryPoint = "CredUIPromptForWindowsCredentials", CharSet = CharSet.Auto)]
        private static extern int CredUIPromptForWindowsCredentials(ref CredUiInfo uiInfo, int authError, ref uint authPackage,
            IntPtr inAuthBuffer, uint inAuthBufferSize, out IntPtr outAuthBuffer, out uint outAuthBufferSize, ref bool save, int flags);

        /// <summary>
        /// Returns the stored credential for targetName if there is one; otherwise it prompts, and
        /// returns null if the dialog does not return zero or its buffer cannot be unpacked. A null
        /// targetName throws ArgumentNullException from the lookup before any prompt appears.
        /// </summary>
        public static NetworkCredential GetCredential(string targetName)
        {
            var credential = GetCredentialInternal(targetName);
            if (credential != null)
            {
                return credential;
            }

            var credUiInfo = new CredUiInfo
            {
                MessageText = Error_RetryingConnection + targetName
            };

            // The dialog expects the structure's own size in Size, so it is filled in once the
            // object exists and before the call.
            credUiInfo.Size = Marshal.SizeOf(credUiInfo);
            uint authPackage = 0;
            IntPtr outBuffer = IntPtr.Zero;
            uint outBufferSize;
            // Starting true ticks the check box; after the call it holds the user's choice and
            // decides whether the result is stored.
            bool save = true;

            var result = CredUIPromptForWindowsCredentials(ref credUiInfo, 0, ref authPackage, IntPtr.Zero, 0,
                out outBuffer, out outBufferSize, ref save, CREDUIWIN_GENERIC | CREDUIWIN_CHECKBOX);

            // On input each length is a buffer capacity in characters; on output it is the number
            // of characters written by the unpack call, including the terminating null.
            var userNameLength = CRED_MAX_CREDENTIAL_BLOB_SIZE;
            var passwordLength = CRED_MAX_CREDENTIAL_BLOB_SIZE;
            var domainLength = CRED_MAX_CREDENTIAL_BLOB_SIZE;

            IntPtr passwordPointer = default;
            IntPtr userNamePointer = default;
            IntPtr domainPointer = default;

            try
            {
                userNamePointer = Marshal.AllocCoTaskMem(CRED_MAX_CREDENTIAL_BLOB_SIZE * sizeof(char));
                passwordPointer = Marshal.AllocCoTaskMem(CRED_MAX_CREDENTIAL_BLOB_SIZE * sizeof(char));
                domainPointer = Marshal.AllocCoTaskMem(CRED_MAX_CREDENTIAL_BLOB_SIZE * sizeof(char));

                // Checked only after the allocations, so every return passes through the finally
                // block, which frees all three buffers.
                if (result != 0)
                {
                    return null;
                }

                unsafe
                {
                    char* password = (char*)(void*)passwordPointer;
                    char* userName = (char*)(void*)userNamePointer;
                    char* domain = (char*)(void*)domainPointer;

                    var unpacked = CredUnPackAuthenticationBuffer(0, outBuffer, outBufferSize,
                        userName, ref userNameLength, domain, ref domainLength, password, ref passwordLength);

                    if (!unpacked)
                    {
                        return null;
                    }

                    // The dialog's packed buffer holds the password in clear, so it is wiped byte
                    // by byte before being returned to COM memory.
                    Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory((byte*)(void*) outBuffer, (int) outBufferSize);
                    CoTaskMemFree(outBuffer);

                    // Drops the terminating null counted in the length: for a name like bob the
                    // call reports 4, giving 3 characters. Math.Max keeps a reported 0 from
                    // becoming a negative count.
                    var userNameString = new string(userName, 0, Math.Max(0, userNameLength - 1));
                    var passwordString = new SecureString(password, Math.Max(0, passwordLength - 1));
                    // The unpacked password is in clear too, so it is zeroed before the buffer is freed.
                    Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory((byte*)password, CRED_MAX_CREDENTIAL_BLOB_SIZE * sizeof(char));
                    var domainString = new string(domain, 0, Math.Max(0, domainLength - 1));
                    // An empty domain from the dialog falls back to targetName as the credential's
                    // domain.
                    credential = new NetworkCredential(userNameString, passwordString,
                        string.IsNullOrEmpty(domainString) ? targetName : domainString);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(passwordPointer);
                Marshal.FreeCoTaskMem(userNamePointer);
                Marshal.FreeCoTaskMem(domainPointer);
            }

            // Reached only after a successful unpack, since the failure paths return null earlier;
            // a failed write here throws Win32Exception to the caller.
            if (save)
            {
                SetCredentialInternal(targetName, credential);
            }

            return credential;
        }

        /// <summary>
        /// Returns null only for ERROR_NOT_FOUND; any other CredRead failure throws Win32Exception
        /// carrying that error code.
        /// </summary>
        private static NetworkCredential GetCredentialInternal(string targetName)
        {
            if (targetName == null)
            {
                throw new ArgumentNullException(nameof(targetName));
            }

            var credPointer = default(IntPtr);

            var found = CredRead(targetName, CredentialType.Generic, 0, out credPointer);
            // Read immediately after CredRead, before any other native call can replace the
            // thread's last error.
            var lastError = Marshal.GetLastWin32Error();

            if (!found)
            {
                if (lastError == ERROR_NOT_FOUND)
                {
                    return null;
                }

                var message = string.Format(Error_ReadCredentials, lastError);
                throw new Win32Exception(lastError, message);
            }

            // Disposing the handle wipes and frees the native block, so every value is copied into
            // managed objects first. The stored target name becomes the returned credential's
            // domain.
            using (var credentialHandle = new SafeCredentialHandle(credPointer))
            {
                var managedCredential = credentialHandle.ToManaged();
                var userName = managedCredential.UserName;
                var password = managedCredential.Password;
                var target = managedCredential.TargetName;
                return new NetworkCredential(userName, password, target);
            }
        }

        private static void SetCredentialInternal(string targetName, NetworkCredential credential)
        {
            if (targetName == null)
            {
                throw new ArgumentNullException(nameof(targetName));
            }

            if (credential == null)
            {
                throw new ArgumentNullException(nameof(credential));
            }

            var password = credential.SecurePassword;
            // UTF-16 takes two bytes per character: a 256-character password is 512 bytes and
            // fits, while 257 characters make 514 bytes and throw.
            var passwordLength = unchecked(password.Length * 2);

            if (passwordLength > CRED_MAX_CREDENTIAL_BLOB_SIZE)
            {
                throw new InvalidOperationException(
                    string.Format(Error_PasswordTooLong, CRED_MAX_CREDENTIAL_BLOB_SIZE));
            }

            if (credential.UserName.Length * 2 > CRED_MAX_USER_NAME_LENGTH)
            {
                throw new InvalidOperationException(
                    string.Format(Error_PasswordTooLong, CRED_MAX_USER_NAME_LENGTH));
            }

            // FromManaged allocates native copies of the target, user name and password, and these
            // must be freed once CredWrite returns.
            var credentials = NativeCredential.FromManaged(new ManagedCredential
            {
                TargetName = targetName,
                Password = password,
                CredentialBlobSize = (uint) passwordLength,
                AttributeCount = 0,
                Attributes = IntPtr.Zero,
                Comment = null,
                TargetAlias = null,
                Type = CredentialType.Generic,
                Persist = CredentialPersistence.LocalMachine,
                UserName = credential.UserName
            });

            var result = CredWrite(ref credentials, 0);
            // Captured right after CredWrite and before the frees, so the reported code belongs to
            // the write.
            var lastError = Marshal.GetLastWin32Error();
            // The native copies are released on both outcomes; the password copy is zeroed first.
            Marshal.FreeCoTaskMem(credentials.TargetName);
            Marshal.FreeCoTaskMem(credentials.UserName);
            Marshal.ZeroFreeCoTaskMemUnicode(credentials.CredentialBlob);

            if (result)
            {
                return;
            }

            var message = string.Format(Error_StoreCredentials, lastError);
            throw new Win32Exception(lastError, message);
        }

        /// <summary>
        /// Values for the native credential's Type field; only Generic is requested or written
        /// here.
        /// </summary>
        private enum CredentialType : uint
        {
            Generic = 1,
            DomainPassword = 2,
            DomainCertificate = 3,
            DomainVisiblePassword = 4,
            GenericCertificate = 5,
            DomainExtended = 6,
            Maximum = 7,
            MaximumEx = Maximum + 1000,
        }

        /// <summary>
        /// Persistence scope of a stored entry; SetCredentialInternal writes LocalMachine.
        /// </summary>
        private enum CredentialPersistence : uint
        {
            Session = 1,
            LocalMachine = 2,
            Enterprise = 3
        }

        /// <summary>
        /// Field order mirrors the native credential record that CredRead returns a pointer to and
        /// CredWrite reads. String fields are raw pointers, so freeing that memory is an explicit
        /// job for whoever allocated it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeCredential
        {
            public uint Flags;
            public CredentialType Type;
            public IntPtr TargetName;
            public IntPtr Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public IntPtr TargetAlias;
            public IntPtr UserName;

            /// <summary>
            /// Type is set to Generic whatever managed.Type holds, and the comment, alias and
            /// attributes are left empty. The three allocated pointers belong to the caller.
            /// </summary>
            internal static NativeCredential FromManaged(ManagedCredential managed)
            {
                return new NativeCredential
                {
                    AttributeCount = 0,
                    Attributes = IntPtr.Zero,
                    Comment = IntPtr.Zero,
                    TargetAlias = IntPtr.Zero,
                    Type = CredentialType.Generic,
                    Persist = (uint) managed.Persist,
                    CredentialBlobSize = managed.CredentialBlobSize,
                    TargetName = Marshal.StringToCoTaskMemUni(managed.TargetName),
                    CredentialBlob = Marshal.SecureStringToCoTaskMemUnicode(managed.Password),
                    UserName = Marshal.StringToCoTaskMemUni(managed.UserName)
                };
            }
        }

        /// <summary>
        /// Owns the block returned by CredRead; a zero or -1 pointer counts as invalid.
        /// </summary>
        private sealed class SafeCredentialHandle : CriticalHandleZeroOrMinusOneIsInvalid
        {
            internal SafeCredentialHandle(IntPtr preexistingHandle)
            {
                SetHandle(preexistingHandle);
            }

            /// <summary>
            /// Copies the native record into managed values. The blob size in bytes is halved to
            /// give the password length in characters, so 20 bytes become 10 characters. A null
            /// blob gives a null Password.
            /// </summary>
            internal unsafe ManagedCredential ToManaged()
            {
                if (IsInvalid)
                {
                    throw new InvalidOperationException(Error_InvalidHandle);
                }

                var credential = (NativeCredential*)(void*)handle;

                var securePassword = (char*) (void*) credential->CredentialBlob;

                var managedCredential = new ManagedCredential
                {
                    CredentialBlobSize = credential->CredentialBlobSize,
                    Password = securePassword == null
                        ? null
                        : new SecureString(securePassword, (int) (credential->CredentialBlobSize / 2)),
                    UserName = Marshal.PtrToStringUni(credential->UserName),
                    TargetName = Marshal.PtrToStringUni(credential->TargetName),
                    TargetAlias = Marshal.PtrToStringUni(credential->TargetAlias),
                    Type = credential->Type,
                    Flags = credential->Flags,
                    Persist = (CredentialPersistence) credential->Persist
                };

                return managedCredential;
            }

            /// <summary>
            /// Wipes the password blob and then the record itself before CredFree, and afterwards
            /// marks the handle invalid.
            /// </summary>
            protected override unsafe bool ReleaseHandle()
            {
                if (IsInvalid)
                {
                    return false;
                }

                var cred = (NativeCredential*) (void*) handle;
                Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory((byte*) (void*) (cred->CredentialBlob), unchecked((int) cred->CredentialBlobSize));
                Cyvaza.Licensing.UnmanagedHelpers.ZeroMemory((byte*) (void*) handle, sizeof(NativeCredential));

                CredFree(handle);
                
                SetHandleAsInvalid();
                return true;
            }
        }

        /// <summary>
        /// Passed by reference to the prompt; CharSet.Auto marshals the strings to match the Auto
        /// entry point chosen for that call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct CredUiInfo
        {
            public int Size;
            public IntPtr ParentWindow;
            public string CaptionText;
            public string MessageText;
            public IntPtr BannerBitmap;
        }

        /// <summary>
        /// Managed counterpart of NativeCredential, used for conversion in both directions, with
        /// strings and a SecureString in place of pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ManagedCredential
        {
            public uint Flags;
            public CredentialType Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public SecureString Password;
            public CredentialPersistence Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }
    }
}

namespace Cyvaza.Licensing
{
    /// <summary>
    /// Serializable holder for a customer id; the parameterless constructor leaves CustomerId null.
    /// </summary>
    [Serializable]
    public class Customer
    {
        public string CustomerId { get; set; }

        public Customer()
        {
        }

        public Customer(string customerId)
        {
            CustomerId = customerId;
        }
    }
}
