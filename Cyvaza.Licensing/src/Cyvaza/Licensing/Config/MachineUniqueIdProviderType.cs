namespace Cyvaza.Licensing.Config {
    /// <summary>
    /// Values are implicit and ordered from zero, so inserting a member shifts every later value;
    /// append new providers at the end if stored settings hold the number.
    /// </summary>
    public enum MachineUniqueIdProviderType
    {
        /// <summary>
        /// Automatically select the provider.
        /// </summary>
        AutoSelect,

        /// <summary>
        /// <para>
        /// Use the local hardware state (including the network card) to generate the machine unique id.  
        /// Note that this type of id is vulnerable to minor hardware changes.
        /// </para>
        /// </summary>
        StandardLocal,

        /// <summary>
        /// A global id per-user per-domain.  (The entire AD name path is used as the domain identifier.)
        /// </summary>
        PerDomain,

        /// <summary>
        /// Ignore any computer machine-local state and uniquely identify the user and domain only.  
        /// As such, the identifier is not specific to the current machine in any way.
        /// </summary>
        UserDomain,

        /// <summary>
        /// Ignore any computer machine-local state and uniquely identify the user on the current Azure VM.  
        /// This type is vulnerable to Azure VMs being taken down and re-instantiated with a new id, and the licensing service must be capable of handling this scenario.
        /// </summary>
        AzureVm,

        /// <summary>
        /// Unique to the individual IIS (Http) application pool in which the current process is running.
        /// If current process is not running within an application pool (e.g., its Id context is a user-login) then throws an exception.
        /// </summary>
        IisAppPool,
    }
}
