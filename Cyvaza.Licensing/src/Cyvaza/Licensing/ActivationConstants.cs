namespace Cyvaza.Licensing
{
    /// <summary>
    /// Fixed parts of the activation service's addresses.
    /// </summary>
    internal static class ActivationConstants
    {
        /// <summary>
        /// The path the ping service's address ends in; its requests carry no user credentials.
        /// </summary>
        public const string CyvazaPingServicePath = "/Ping.asmx";
    }
}
