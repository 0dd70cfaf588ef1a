namespace Cyvaza.Licensing
{
    /// <summary>
    /// What a storage needs of a licence beyond ILicense: loading licence text together with its
    /// serial.
    /// </summary>
    internal interface ILicenseImpl
    {
        void LoadFromTextAndSerial(string licenseText, string serial);
    }
}
