/*
 * Copies one file over another during install. The source and target paths come from custom action
 * data when any is present, and otherwise from session properties.
 */
namespace DalmeZo
{
    using System;
    using System.IO;
    using Microsoft.Deployment.WindowsInstaller;

    public static class FileOperations
    {
        [CustomAction]
        public static ActionResult CopyWithOverwrite(Session session)
        {
            // Non-empty CustomActionData means the SourceFile and TargetFile keys are read from it
            // rather than from the session.
            if (session.CustomActionData != null && session.CustomActionData.Count > 0)
            {
                copy((k) => session.CustomActionData[k], true);
            }
            else
            {
                copy((k) => session[k], true);
            }

            return ActionResult.Success;
        }

        private static void copy(Func<string, string> lookup, bool overwrite)
        {
            var source = lookup("SourceFile");
            var target = lookup("TargetFile");

            File.Copy(source, target, overwrite);
        }
    }
}
