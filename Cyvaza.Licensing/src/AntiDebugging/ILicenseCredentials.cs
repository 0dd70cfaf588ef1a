/*
 * Holds licensing credentials: settable identity, key and code strings, a SecureString password, a
 * service URL and a settings path, along with change notification and access to the last error.
 */
using System;
using System.Security;

namespace AntiDebugging
{
    internal interface ILicenseCredentials
    {
        event EventHandler<WebRequestEventArgs> CredentialChanged;
        string Username { get; set; }
        string Serial { get; set; }

        SecureString Password { get; set; }
        string ActivationCode { get; set; }
        string MachineCode { get; set; }
        string ProductKey { get; set; }
        byte[] GetLocalMachineCode();
        Exception GetLastError();
        string ServiceUrl { get; set; }
        string SettingsFilePath { get; set; }
    }
}
