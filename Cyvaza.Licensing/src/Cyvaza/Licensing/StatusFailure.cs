namespace Cyvaza.Licensing
{
    /// <summary>
    /// An engine status with the error the engine gave for it.
    /// </summary>
    internal sealed class StatusFailure<TStatus, TError>
    {
        public StatusFailure(TStatus status, TError error)
        {
            Status = status;
            Error = error;
        }

        public TStatus Status { get; }

        public TError Error { get; }
    }

    /// <summary>
    /// A translated licence status with the exception behind it.
    /// </summary>
    internal sealed class InvalidStatusFailure<TStatus, TException>
    {
        public InvalidStatusFailure(TStatus status, TException exception)
        {
            Status = status;
            Exception = exception;
        }

        public TStatus Status { get; }

        public TException Exception { get; }
    }
}
