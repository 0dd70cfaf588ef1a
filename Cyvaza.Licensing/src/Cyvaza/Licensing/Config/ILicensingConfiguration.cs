using System;
using Cyvaza.Licensing.Properties;

namespace Cyvaza.Licensing.Config
{
    /// <summary>
    /// Read-only view of licensing settings; several members state which Settings entry they
    /// surface, so changing a setting name must be mirrored in these docs.
    /// </summary>
    public interface ILicensingConfiguration
    {
        /// <summary>
        /// The SOAP service URI for Usage Activation Service.  If set to null, effectively disables  usage-based activation, which means perpetual evaluations are enabled.
        /// Returns <see cref="Settings.LicenseServiceUrl"/>.
        /// </summary>
        Uri LicenseServiceUrl { get; }
        /// <summary>
        /// Companion to LicenseServiceUrl for browser-based pages; nothing shown here says how a
        /// null value is treated.
        /// </summary>
        Uri LicenseWebUrl { get; }

        /// <summary>
        /// Returns <see cref="Settings.IdServerOAuth2TokenEndpoint"/>.
        /// </summary>
        Uri IdServerOAuth2TokenEndpoint { get; }

        /// <summary>
        /// Provides an explicit and programmatic machine id that supersedes any other machine id technique.
        /// Returns <see cref="Settings.ExplicitMachineId"/> which is normally set via code.
        /// </summary>
        string ExplicitMachineId { get; }

        /// <summary>
        /// Effective for applications that use <see cref="PersistentDatabaseLicenseStorage"/> regardless of the connection string in use.
        /// Returns <see cref="Settings.DatabaseStorageRegistryFallback"/> and defaults to <c>false</c>.
        /// </summary>
        bool IsDatabaseStorageRegistryFallbackEnabled { get; }

        /// <summary>
        /// Returns a Value type for the currently running machine.  
        /// This is a special instance generator implementing a per-machine singleton in the current AppDomain instance based on host resources including local hardware state and the local domain identity.
        /// </summary>
        MachineUniqueId GetMachineUniqueId();
    }
}
