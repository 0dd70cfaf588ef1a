/*
 * Local application data folder read from the LOCALAPPDATA environment variable on each access;
 * null when the variable is unset.
 */
namespace Cyvaza.Core.Paths
{
    using System;

    public sealed class UserLocalApplicationPath : ApplicationPathBase
    {
        public override string Path
        {
            get 
            {
                return Environment.GetEnvironmentVariable("LOCALAPPDATA");
            }
        }
    }
}
