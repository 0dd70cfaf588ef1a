using System;
using Cyvaza.Licensing.Properties;

namespace Cyvaza.Licensing.Config
{
    /// <summary>
    /// The licensing configuration of this application, read from <see cref="Settings"/>.
    /// </summary>
    public sealed class LicensingConfig : ILicensingConfiguration
    {
        private static readonly LicensingConfig current = new LicensingConfig();

        private MachineUniqueId machineUniqueId;

        private LicensingConfig()
        {
        }

        /// <summary>
        /// The configuration in force: the override when one is given, else the settings.
        /// </summary>
        public static ILicensingConfiguration Current(ILicensingConfiguration configurationOverride = null)
        {
            return configurationOverride ?? current;
        }

        public Uri LicenseServiceUrl => ToUri(Settings.Default.LicenseServiceUrl);

        public Uri LicenseWebUrl => ToUri(Settings.Default.LicenseWebUrl);

        public Uri IdServerOAuth2TokenEndpoint => ToUri(Settings.Default.IdServerOAuth2TokenEndpoint);

        public string ExplicitMachineId => Settings.Default.ExplicitMachineId;

        public bool IsDatabaseStorageRegistryFallbackEnabled => Settings.Default.DatabaseStorageRegistryFallback;

        public MachineUniqueIdProviderType MachineUniqueIdProviderType => Settings.Default.MachineUniqueIdProviderType;

        public MachineUniqueId GetMachineUniqueId()
        {
            return machineUniqueId ?? (machineUniqueId = CreateMachineUniqueId(MachineUniqueIdProviderType));
        }

        private static MachineUniqueId CreateMachineUniqueId(MachineUniqueIdProviderType type)
        {
            switch (type)
            {
                case MachineUniqueIdProviderType.AutoSelect: return MachineUniqueIdProvider.AutoSelect();
                case MachineUniqueIdProviderType.StandardLocal: return MachineUniqueIdProvider.GetStandardLocal();
                case MachineUniqueIdProviderType.PerDomain: return MachineUniqueIdProvider.GetPerDomain();
                case MachineUniqueIdProviderType.UserDomain: return MachineUniqueIdProvider.GetByUserDomain();
                case MachineUniqueIdProviderType.AzureVm: return MachineUniqueIdProvider.GetForAzureVm();
                case MachineUniqueIdProviderType.IisAppPool: return MachineUniqueIdProvider.GetForIisAppPool();
                default: throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        /// <summary>
        /// An empty setting gives null (for the service address: usage activation switched off).
        /// </summary>
        private static Uri ToUri(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? null : new Uri(text, UriKind.Absolute);
        }
    }
}
