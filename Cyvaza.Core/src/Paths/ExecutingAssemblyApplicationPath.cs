using System.IO;
using System.Reflection;

namespace Cyvaza.Core.Paths
{
    /// <summary>
    /// The directory of the calling assembly is specified as the application path 
    /// for probing file paths.
    /// </summary>
    public sealed class ExecutingAssemblyApplicationPath : ApplicationPathBase
    {
        /// <summary>
        /// Gets the application path.
        /// </summary>
        /// <value>The application path.</value>
        public override string Path
        {
            get
            {
                // The calling assembly is the one that invokes this getter, so the result depends
                // on who reads the property, not on where this class lives.
                return System.IO.Path.GetDirectoryName(Assembly.GetCallingAssembly().Location); 
            }
        }
    }
}
