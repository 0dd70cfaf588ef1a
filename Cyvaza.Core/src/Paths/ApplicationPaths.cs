/*
 * Static access to well-known locations. The static constructor creates the three path objects
 * once and all callers share them, while DataDirectory builds a new AbsoluteApplicationPath from
 * the AppDomain slot on each read.
 */
namespace Cyvaza.Core.Paths
{
    using System;

    public static class ApplicationPaths
    {
        static ApplicationPaths()
        {
            ProgramData = new ProgramDataApplicationPath();
            UserLocalAppData = new UserLocalApplicationPath();
            UserTemp = new UserTempApplicationPath();
        }

        public static ProgramDataApplicationPath ProgramData { get; private set; }

        public static UserLocalApplicationPath UserLocalAppData { get; private set; }

        public static UserTempApplicationPath UserTemp { get; private set; }

        public static IApplicationPath DataDirectory
        {
            get
            {
                // The direct cast throws InvalidCastException if the slot holds a non-string; an
                // unset slot gives null, and the property then returns null.
                var dir = (string)AppDomain.CurrentDomain.GetData(ApplicationPathBase.DataDirectoryMacro);
                if (dir != null)
                {
                    return new AbsoluteApplicationPath(dir);
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
