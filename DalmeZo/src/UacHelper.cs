using System.Security.Principal;

namespace DalmeZo
{
    /// <summary>
    /// Whether this process runs with administrator rights (an elevated token under UAC); only
    /// logged by the custom actions.
    /// </summary>
    public static class UacHelper
    {
        public static bool IsCurrentProcessElevated
        {
            get
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }
    }
}
