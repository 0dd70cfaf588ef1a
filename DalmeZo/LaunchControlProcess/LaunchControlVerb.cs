namespace LaunchControlProcess
{
    /// <summary>
    /// What the launcher is started to do; the name is its first command-line argument.
    /// </summary>
    public enum LaunchControlVerb
    {
        /// <summary>
        /// "Listen -p &lt;client pid&gt;": host the process list until the MSI completes, run it,
        /// then signal post-install completion.
        /// </summary>
        Listen
    }
}
