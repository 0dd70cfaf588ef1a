namespace Cyvaza.Core.Paths
{
    using System;

    public sealed class ProgramDataApplicationPath : ApplicationPathBase
    {
        public override string Path
        {
            // Null when the variable is undefined, in which case Exists is false.
            get { return Environment.GetEnvironmentVariable("ProgramData"); }
        }
    }
}
