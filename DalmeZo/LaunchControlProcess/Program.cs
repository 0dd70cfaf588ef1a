using System;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Threading;

namespace LaunchControlProcess
{
    /// <summary>
    /// LaunchControl.exe: "Listen -p &lt;client pid&gt;" creates both named events, hosts the
    /// process list, waits for the MSI-complete signal, runs the queued processes in order and then
    /// sets the post-install-complete event. It stays (keeping the events) until the client process
    /// exits, and gives up early if the client exits before the MSI completes.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            LaunchControlVerb verb;
            int clientProcessId;
            if (args.Length != 3 || !Enum.TryParse(args[0], true, out verb) || args[1] != "-p"
                || !int.TryParse(args[2], out clientProcessId))
            {
                Console.Error.WriteLine("Usage: LaunchControl Listen -p <client pid>");
                return 2;
            }
            return Listen(clientProcessId, Console.WriteLine);
        }

        public static int Listen(int clientProcessId, Action<string> log)
        {
            Process client;
            try
            {
                client = Process.GetProcessById(clientProcessId);
            }
            catch (ArgumentException)
            {
                log(string.Format("Client process {0} is not running.", clientProcessId));
                return 1;
            }

            bool created;
            using (client)
            using (var msiComplete = new EventWaitHandle(false, EventResetMode.ManualReset,
                ProcessList.MsiInstallCompleteEventName, out created))
            using (var postInstallComplete = new EventWaitHandle(false, EventResetMode.ManualReset,
                ProcessList.PostInstallCompleteEventName))
            {
                if (!created)
                {
                    log("A launcher is already listening.");
                    return 1;
                }

                var processes = new ProcessList(msiComplete);
                ProcessList.EnsureChannel(true);
                RemotingServices.Marshal(processes, ProcessList.ObjectUri);
                try
                {
                    log(string.Format("Listening for client {0}.", clientProcessId));
                    while (!msiComplete.WaitOne(500))
                    {
                        if (client.HasExited)
                        {
                            log("Client exited before the MSI completed.");
                            return 1;
                        }
                    }

                    foreach (var data in processes.TakeAll())
                    {
                        run(data, log);
                    }
                    postInstallComplete.Set();
                    log("Post-install processes complete.");

                    while (!client.HasExited)
                    {
                        Thread.Sleep(500);
                    }
                    return 0;
                }
                finally
                {
                    RemotingServices.Disconnect(processes);
                }
            }
        }

        private static void run(ProcessStartData data, Action<string> log)
        {
            log(string.Format("Running: {0} {1}", data.FileName, data.Arguments));
            try
            {
                using (var process = Process.Start(data.ToStartInfo()))
                {
                    process.WaitForExit();
                    log(string.Format("{0} exited with code {1}.", data.FileName, process.ExitCode));
                }
            }
            catch (Exception ex)
            {
                log(string.Format("Cannot run {0}: {1}", data.FileName, ex.Message));
            }
        }
    }
}
