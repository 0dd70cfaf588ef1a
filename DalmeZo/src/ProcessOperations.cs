/*
 * Custom action that stops the SQLWriter Windows service when it is running; Stop only requests
 * the stop without waiting, and other states are left alone.
 */
using Microsoft.Deployment.WindowsInstaller;
using System.ServiceProcess;

namespace DalmeZo
{
    public static class ProcessOperations
    {
        [CustomAction]
        public static ActionResult StopSqlWriter(Session session)
        {
            using (var svc = new ServiceController("SQLWriter"))
            {
                if (svc.Status == ServiceControllerStatus.Running)
                {
                    svc.Stop();
                }
            }

            return ActionResult.Success;
        }
    }
}
