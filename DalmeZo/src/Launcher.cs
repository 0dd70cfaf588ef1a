/*
 * Turns dependency keys into process start data and hands it to a remote ProcessList. It can start
 * the remote runner on a background task first. Whenever a list was obtained, its MsiCompleteEvent
 * is set before returning.
 */
namespace DalmeZo
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.ServiceProcess;
    using System.Threading.Tasks;

    using LaunchControlProcess;

    public static class Launcher
    {
        public static ProcessList LaunchAll(
            IEnumerable<string> keys,
            Func<string, string> propertyLookup,
            Action<string> log,
            Action startClient = null)
        {
            // Each key is expanded by ConstructKeys, and entries whose _EXEC property is blank are
            // dropped. For example, the expanded key "SMO_X64" runs the value of "SMO_X64_EXEC"
            // with the value of "SMO_X64_ARGUMENTS". ToArray makes all the lookups happen once,
            // before the length check.
            var processStartData = (from key in keys
                                    from suffixedKey in DependencyKeys.ConstructKeys(key, propertyLookup, log)
                                    let exec = propertyLookup(suffixedKey + "_EXEC")
                                    where !string.IsNullOrWhiteSpace(exec)
                                    let arguments = propertyLookup(suffixedKey + "_ARGUMENTS")
                                    select new ProcessStartData(new ProcessStartInfo(exec, arguments))).ToArray();

            ProcessList processes = null;
            try
            {
                if (processStartData.Length == 0)
                {
                    // There is nothing for us to run, so let's send back a completed dummy.
                    log("No processes to run post-install.");
                    // The list is still fetched when there is nothing to run, so the finally block
                    // can set its completion event.
                    processes = ProcessList.GetRemoteProcessList();

                    return processes;
                }

                foreach (var processData in processStartData)
                {
                    log(string.Format("Process to run: {0} {1}", processData.FileName, processData.Arguments));
                }

                if (startClient != null)
                {
                    log("Starting remote runner.");
                    // startClient runs on a task that is not awaited, and the list is fetched
                    // right after it starts.
                    Task.Factory.StartNew(startClient);
                }
                else
                {
                    log("Remote process runner should be running.");
                }


                processes = ProcessList.GetRemoteProcessList();
                log("Adding start data to remote ProcessList.");
                processes.AddRange(processStartData);
                log("Setting complete to start process run.");

                return processes;
            }
            finally
            {
                // The finally block runs on both return paths. It is skipped only when no list was
                // obtained.
                if (processes != null)
                {
                    processes.MsiCompleteEvent.Set();
                }
            }
        }
    }
}
