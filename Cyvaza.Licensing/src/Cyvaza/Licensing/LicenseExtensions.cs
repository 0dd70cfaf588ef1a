using System;
using System.Text;
using AntiDebugging;

namespace Cyvaza.Licensing
{
    /// <summary>
    /// Extension methods for saving a License. Each returns the storage's Save result and does not
    /// throw on a failed save.
    /// </summary>
    public static class LicenseExtensions
    {
        /// <summary>
        /// Saves a specified <see cref="License"/> to a file. Returns true if the save succeeded.
        /// </summary>
        /// <param name="license">License to be saved to the file</param>
        /// <param name="path">Path to the destination file</param>
        /// <exception cref="ArgumentNullException">
        /// When <paramref name="license"/> or <paramref name="path"/> is null.
        /// </exception>
        public static bool SaveToFile(this License license, string path)
        {
            // Both arguments are checked before any storage object is created, so a null reaches
            // the caller as ArgumentNullException.
            if (license == null) throw new ArgumentNullException(StringResources.GetString(22867));
            if (path == null) throw new ArgumentNullException(StringResources.GetString(17676));
            var store = new FileLicenseStorage(path);
            return store.Save(license);
        }

        /// <summary>
        /// Saves a specified <see cref="License"/> to a Windows registry. Returns true if the save succeeded.
        /// </summary>
        /// <param name="license">License to be saved to the registry</param>
        /// <param name="regKey">Destination registry key formated as: "[<see cref="Microsoft.Win32.RegistryHive"/>]/registry/sub/key/path".
        /// If not specified, the default <see cref="Microsoft.Win32.RegistryHive"/> is used.</param>
        /// <exception cref="ArgumentNullException">
        /// When <paramref name="license"/> or <paramref name="regKey"/> is null.
        /// </exception>
        public static bool SaveToRegistry(this License license, string regKey)
        {
            if (license == null) throw new ArgumentNullException(StringResources.GetString(22867));
            if (regKey == null) throw new ArgumentNullException(StringResources.GetString(22882));
            // Each call builds a new storage for the given key string. Nothing is cached between
            // saves.
            var store = new RegistryLicenseStorage(regKey, true);
            return store.Save(license);
        }

        /// <summary>
        /// Saves a specified <see cref="License"/> to a registry location used by the specified <see cref="LicensedProducts"/>. Returns true if the save succeeded.
        /// </summary>
        /// <param name="license">License to be saved to the registry</param>
        /// <param name="product">Product that the license was issued for</param>
        /// <exception cref="ArgumentNullException">
        /// When <paramref name="license"/> is null.
        /// </exception>
        public static bool SaveToRegistry(this License license, LicensedProducts product)
        {
            // Only the license is checked here, because LicensedProducts is passed by value and
            // cannot be null.
            if (license == null) throw new ArgumentNullException(StringResources.GetString(22867));
            // The registry location comes from the product, so the caller never supplies a key
            // path.
            return ProductRegistry.GetDefaultRegistryStorage(product).Save(license);
        }
    }
}
