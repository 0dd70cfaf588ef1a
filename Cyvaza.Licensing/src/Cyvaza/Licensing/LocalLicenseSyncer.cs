using AntiDebugging;

namespace Cyvaza.Licensing
{
    /// <summary>
    /// Brings the engine's local usage record up to date: reading the engine status records a
    /// usage, and the result tells whether the local licence still holds.
    /// </summary>
    internal sealed class LocalLicenseSyncer
    {
        public ILicenseCredentials CryptoLicense { get; set; }

        public bool Synchronize()
        {
            return ((LicenseBase)CryptoLicense).Status == LicenseStatus.Valid;
        }
    }
}
