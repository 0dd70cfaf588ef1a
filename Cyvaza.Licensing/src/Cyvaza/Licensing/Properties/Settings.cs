using System.Configuration;

namespace Cyvaza.Licensing.Properties
{
    /// <summary>
    /// The licensing settings; an application's config file (applicationSettings section
    /// Cyvaza.Licensing.Properties.Settings) overrides the defaults, which point at this machine.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default => defaultInstance;

        [ApplicationScopedSetting]
        [DefaultSettingValue("http://localhost:5380/LicenseService/")]
        public string LicenseServiceUrl => (string)this[nameof(LicenseServiceUrl)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("http://localhost:5380/")]
        public string LicenseWebUrl => (string)this[nameof(LicenseWebUrl)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("http://localhost:5380/connect/token")]
        public string IdServerOAuth2TokenEndpoint => (string)this[nameof(IdServerOAuth2TokenEndpoint)];

        /// <summary>
        /// Normally set through code.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ExplicitMachineId
        {
            get => (string)this[nameof(ExplicitMachineId)];
            set => this[nameof(ExplicitMachineId)] = value;
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool DatabaseStorageRegistryFallback => (bool)this[nameof(DatabaseStorageRegistryFallback)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("AutoSelect")]
        public Config.MachineUniqueIdProviderType MachineUniqueIdProviderType => (Config.MachineUniqueIdProviderType)this[nameof(MachineUniqueIdProviderType)];
    }
}
