namespace Cyvaza.Core.Paths
{
    /// <summary>
    /// Provides the current directory from where the application command was executed
    /// as application path for probing file paths.
    /// </summary>
    public sealed class CurrentDirectoryApplicationPath : ApplicationPathBase
    {
        /// <summary>
        /// Gets the application path.
        /// </summary>
        /// <value>The application path.</value>
        public override string Path
        {
            get
            {
                // Read on every access, so a later change to the working folder shows up here.
                return System.Environment.CurrentDirectory;
            }
        }
    }
}
