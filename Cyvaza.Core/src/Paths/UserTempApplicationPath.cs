/*
 * The current user's temporary folder, read again from Path.GetTempPath on each access.
 */
namespace Cyvaza.Core.Paths
{
    using System.IO;

    public sealed class UserTempApplicationPath : ApplicationPathBase
    {
        public override string Path
        {
            get { return System.IO.Path.GetTempPath(); }
        }
    }
}
