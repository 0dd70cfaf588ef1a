namespace Cyvaza.Core.Paths
{
    using System;

    public sealed class ProgramDataApplicationPath : ApplicationPathBase
    {
        public override string Path
        {
            // The framework's common application data folder (ProgramData on Windows, /usr/share under Mono on Linux).
            get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); }
        }
    }
}
