/*
 * Installer custom actions that coordinate with a separately started control process through named
 * events. StartLauncherListen treats an existing MSI-complete event as proof that the launcher is
 * running; when the event is missing, it extracts an embedded executable to the temp folder and
 * starts it in Listen mode. WaitForPostInstallDependencies sets that MSI-complete event and then
 * waits on the post-install-complete event while advancing the progress bar. ExitOnCancel and
 * ExitOnFatalError write an exit status file and set that same post-install-complete event, which
 * ends the wait. InstallRemainingDependencies chooses a deferred or session-backed context and
 * hands the configured keys to Launcher.LaunchAll. Because EventWaitHandle.OpenExisting throws
 * when no process has created the event, the wait and exit actions depend on the events already
 * existing.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;

namespace DalmeZo
{
    public static class PostInstallChain
    {
        /// <summary>
        /// Any exception from the check, extraction or process start is logged and turned into
        /// Failure. Success is returned both when a new listener is started and when one is already
        /// running.
        /// </summary>
        [CustomAction]
        public static ActionResult StartLauncherListen(Session session)
        {
            try
            {
                doStartLauncherListen(new SessionActionExecContext(session));

            }
            catch (Exception ex)
            {
                session.Log(ex.ToString());
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// A closed session fails at once. Exceptions from doInstallRemainingDependencies, such as
        /// the ArgumentException for blank keys, are not caught here and leave the action.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallRemainingDependencies(Session session)
        {
            if (session.IsClosed)
            {
                return ActionResult.Failure;
            }

            IActionExecContext context;
            if (session.CustomActionData != null && session.CustomActionData.Any())
            {
                //if custom action data has values, then it was invoked from a deferred action which means that
                //accessing any property from session is *not allowed*. Instead, a custom dictionary-based context is used
                context = new DictionaryActionExecContext(session.CustomActionData, session.Log);
            }
            else
            {
                //if there is no custom action data, then this is not supposed to run as deferred 
                //and it is ok to get values directly from session
                context = new SessionActionExecContext(session, "InstallRemainingDependencies");
            }
            // In the session branch, Keys contains only "InstallRemainingDependencies", so the
            // logging loop in doInstallRemainingDependencies prints just that one property.
            doInstallRemainingDependencies(context);

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult WaitForPostInstallDependencies(Session session)
        {
            session.Log("Executing WaitForPostInstallDependencies");
            // The MSI-complete event is set before any other step, including the bootstrapper
            // check, so it is signalled on every path through this action. OpenExisting here sits
            // outside any try block.
            using (var msiCompleteHandle = EventWaitHandle.OpenExisting(LaunchControlProcess.ProcessList.MsiInstallCompleteEventName))
            {
                msiCompleteHandle.Set();
            }

            // Under the bootstrapper, the progress display and the wait are skipped. finishWaiting
            // then only sets IsWaitingComplete, because it also skips ExitDialog in this case.
            if (session[Properties.IsLaunchedFromBootstrapper] == "1")
            {
                finishWaiting(session);
                return ActionResult.Success;
            }

            // IsWaitingComplete stays "0" for the whole wait. finishWaiting sets it to "1" on
            // every path after the event is opened.
            session[Properties.IsWaitingComplete] = "0";

            // session.Message is bound as a delegate so that ProgressDisplay can send UI messages
            // without holding the Session.
            var messageFunc = (Func<InstallMessage, Record, MessageResult>) session.Message;

            ProgressDisplay.StartActionProgress("postInstallProcessExecution",
                "Waiting for all post-install processes to complete.", "[1]", messageFunc);
            // The bar is set to 100 ticks, and each 10-second timeout below adds one tick. The bar
            // is therefore full after about 1000 seconds, well before the 60-minute limit.
            ProgressDisplay.SetTotalExpectedTicks(100, ProgressBarDirection.LeftToRight, ProgressExecutionState.Executing,
                messageFunc);

            session.Log("Opening event named: " + LaunchControlProcess.ProcessList.PostInstallCompleteEventName);

            EventWaitHandle exitEvent;
            try
            {
                // If the event cannot be opened, the action returns NotExecuted. Because this
                // happens before the try/finally, finishWaiting is not called on that path.
                exitEvent = EventWaitHandle.OpenExisting(LaunchControlProcess.ProcessList.PostInstallCompleteEventName);
            }
            catch (Exception ex)
            {
                session.Log("Can't open event {0}; just quitting. Exception: {1}",
                    LaunchControlProcess.ProcessList.PostInstallCompleteEventName, ex);
                return ActionResult.NotExecuted;
            }
            try
            {
                // The elapsed time is checked only after each 10-second attempt. The timeout
                // therefore fires on the first timed-out wait once 60 minutes have passed, roughly
                // after 360 attempts. The general catch turns it into Failure.
                TimeSpan maximumWaitTime = TimeSpan.FromMinutes(60);
                TimeSpan waitAttemptTime = TimeSpan.FromSeconds(10);

                Stopwatch waitStopwatch = Stopwatch.StartNew();
                session.Log("Waiting on signal that post-install processes are complete");
                while (!exitEvent.WaitOne(waitAttemptTime))
                {
                    ProgressDisplay.IncrementBy(1, messageFunc);

                    if (waitStopwatch.Elapsed >= maximumWaitTime)
                    {
                        string errorMessage = $"Post-install dependencies install timeout after {maximumWaitTime}";
                        throw new TimeoutException(errorMessage);
                    }
                }

                session.Log("Post-install processes completion signal detected. Exiting install...");
            }
            catch (System.Runtime.Remoting.RemotingException ex)
            {
                session.Log(ex.ToString());
                //process exited ungracefully
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                // Every other exception, including the TimeoutException above, is reported through
                // BugzScout and logged before the action fails.
                LaunchControlProcess.BugzScout.Send("Exception waiting for post-install processes: " + ex.GetType().Name,
                    ex, null);
                session.Log(ex.ToString());
                return ActionResult.Failure;
            }
            finally
            {
                // The finally block runs on the success path and after both catch returns.
                // IsWaitingComplete therefore always ends as "1" and the handle is disposed.
                finishWaiting(session);
                exitEvent.Dispose();
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Writes status 2 to a fixed file name in the temp folder, replacing any earlier file.
        /// BinaryWriter.Write(int) stores it as four little-endian bytes. Setting the
        /// post-install-complete event then releases a WaitForPostInstallDependencies loop that is
        /// waiting on it.
        /// </summary>
        [CustomAction]
        public static ActionResult ExitOnCancel(Session session)
        {
            session.Log("Executing ExitOnCancel");

            var exitStatusFileFullPath = Path.Combine(Path.GetTempPath(), "CYVAZA_Installer_ExitStatus_C2E82D3893234E34A2FA3223A45F8146.txt");

            using (var writer = new BinaryWriter(File.Create(exitStatusFileFullPath)))
            {
                writer.Write(2);
            }

            using (var exitEvent = EventWaitHandle.OpenExisting(LaunchControlProcess.ProcessList.PostInstallCompleteEventName))
            {
                exitEvent.Set();
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Same sequence as ExitOnCancel, but with status 3 and the same file path. Whichever
        /// action runs last decides the file's contents.
        /// </summary>
        [CustomAction]
        public static ActionResult ExitOnFatalError(Session session)
        {
            session.Log("Executing ExitOnFatalError");

            var exitStatusFileFullPath = Path.Combine(Path.GetTempPath(), "CYVAZA_Installer_ExitStatus_C2E82D3893234E34A2FA3223A45F8146.txt");

            using (var writer = new BinaryWriter(File.Create(exitStatusFileFullPath)))
            {
                writer.Write(3);
            }

            using (var exitEvent = EventWaitHandle.OpenExisting(LaunchControlProcess.ProcessList.PostInstallCompleteEventName))
            {
                exitEvent.Set();
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Every exception is swallowed, so a failure in setting the property or starting
        /// ExitDialog never changes the calling action's result.
        /// </summary>
        static void finishWaiting(Session session)
        {
            session.Log("Executing finishWaiting");
            try
            {
                session[Properties.IsWaitingComplete] = "1";

                if (session[Properties.IsLaunchedFromBootstrapper] != "1")
                {
                    session.DoAction("ExitDialog");
                }
            }
            catch (Exception)
            {
                //Suppress the UserInterfaceDisabledException
                //this will be thrown if the UI has been closed or if there is no UI displayed during install
                //in either of these cases, it is advised to Exit because we wanted to wait for post-install processes to complete
            }
        }

        /// <summary>
        /// Logs the context's listed keys and the process identity, then reads the "Keys" property
        /// as a comma-separated list. RemoveEmptyEntries drops only empty pieces, not whitespace.
        /// For example, ", ," splits to [" "], trims to [""], and is rejected. "A, ,B" trims to
        /// ["A","","B"] and passes, because not every entry is blank.
        /// </summary>
        static void doInstallRemainingDependencies(IActionExecContext context)
        {
            context.Log("Launching with parameters: ");
            foreach (var key in context.Keys)
            {
                var value = context[key];
                context.Log("\t{0} = {1}", key, value);
            }
            context.Log("==== And:");
            context.Log("\tUser name = {0}", Environment.UserName);
            context.Log("\tInteractive = {0}", Environment.UserInteractive);
            context.Log("\tElevated = {0}", UacHelper.IsCurrentProcessElevated);

            var keysProperty = context["Keys"];
            if (string.IsNullOrWhiteSpace(keysProperty))
            {
                context.Log(
                    $"Not installing remaining dependencies because no keys are set to install.");
                return;
            }
            var keys =
                keysProperty.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries);
            var trimmedKeys = keys.Select(s => s.Trim()).ToArray();
            if (Array.TrueForAll(trimmedKeys, string.IsNullOrWhiteSpace))
            {
                throw new ArgumentException("`Keys` components are empty.");
            }

            context.Log("Executing dependency actions...");
            // The context indexer is passed as the property lookup, so each launched key reads its
            // values through the same deferred or session context.
            Launcher.LaunchAll(trimmedKeys, key => context[key], context.Log, null);
        }

        /// <summary>
        /// Uses whether the MSI-complete event exists as the test for a running launcher. Any
        /// failure to open it, not only a missing event, counts as not running and leads to a new
        /// launch.
        /// </summary>
        static void doStartLauncherListen(IActionExecContext context)
        {
            bool? isLauncherRunning = null;
            try
            {
                using (EventWaitHandle.OpenExisting(LaunchControlProcess.ProcessList.MsiInstallCompleteEventName))
                {
                }
                isLauncherRunning = true;
            }
            catch (Exception)
            {
                // ignored
            }

            if (isLauncherRunning == true)
            {
                context.Log("Post-install Launcher determined to be already running.");
                // no need to start a new listener, already running
                return;
            }

            // The command line becomes the verb name followed by "-p" and the CLIENTPROCESSID
            // property, for example "Listen -p 1234".
            extractControlExeAndRun(LaunchControlProcess.LaunchControlVerb.Listen,
                "-p " + context["CLIENTPROCESSID"],
                context.Log);
        }

        /// <summary>
        /// Copies the embedded executable to a randomly named .exe in the temp folder and starts it
        /// without waiting for it. Disposing the Process object releases only the handle, not the
        /// process. GetManifestResourceStream(Type, string) prefixes the name with the type's
        /// namespace, so the resource is looked up as
        /// "DalmeZo.LaunchControlProcess.bin.Release.LaunchControl.exe".
        /// </summary>
        static void extractControlExeAndRun(LaunchControlProcess.LaunchControlVerb verb, string args,
            Action<string> log)
        {
            var thisType = typeof (PostInstallChain);
            var thisAssembly = thisType.Assembly;
            var resourceName = "LaunchControlProcess.bin.Release.LaunchControl.exe";
            var tempPath = Path.GetTempPath();
            var exeFullPath = Path.Combine(tempPath, Path.GetRandomFileName() + @".exe");

            log(string.Format("Writing LaunchControlProcess.exe to {0} and running...", exeFullPath));

            using (Stream resourceStream = thisAssembly.GetManifestResourceStream(thisType, resourceName))
            {
                using (Stream fileOut = File.Create(exeFullPath))
                {
                    resourceStream.CopyTo(fileOut);
                }
            }

            var argStr = verb + " " + args;

            log("Starting LaunchControlProcess.exe");
            var startInfo = new ProcessStartInfo(exeFullPath, argStr);
            using (Process.Start(startInfo))
            {
            }
        }
    }
}
