namespace Cyvaza.Licensing
{
    /// <summary>
    /// Messages of the licensing web client's errors.
    /// </summary>
    internal static class ErrorStrings
    {
        public const string CannotAuthenticateWebClient = "The licensing web client could not be authenticated.";

        public const string TimeoutWaitingForLocks = "Timed out waiting for the licensing web client's token cache lock.";
    }
}
