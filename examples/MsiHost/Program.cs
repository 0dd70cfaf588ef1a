using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;

namespace MsiHost
{
    /// <summary>
    /// Plays msiexec for DalmeZo.dll and no more: builds a Session from the command line, calls the
    /// named custom actions in order on it, and prints the log, each ActionResult and the properties
    /// that changed.
    /// </summary>
    public static class Program
    {
        private const string Usage =
@"Usage: MsiHost <Action>[,<Action>...] [NAME=value ...] [options]
  <Action>                      a [CustomAction] of DalmeZo.dll: Method or Class.Method
  NAME=value                    a property (also a row of the Property table)
  --data ""k=v;k2=v2""            CustomActionData (';;' stands for ';')
  --deferred                    deferred action: only CustomActionData, ProductCode, UserSID can be read
  --closed                      the session is closed before the action runs
  --binary Name=file            a Binary table row holding the file's bytes
  --feature Name=Local|Absent   a feature's request state
  --product {code}=Name,1.2.3   an installed product (ProductInstallation.AllProducts)
  --launcher                    host the launcher's listening (LaunchControl Listen) in this process";

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            var properties = new Dictionary<string, string>();
            var binaries = new List<KeyValuePair<string, string>>();
            var features = new List<KeyValuePair<string, string>>();
            bool deferred = false, closed = false, launcher = false;
            try
            {
                for (var i = 1; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--data": properties["CustomActionData"] = args[++i]; break;
                        case "--deferred": deferred = true; break;
                        case "--closed": closed = true; break;
                        case "--launcher": launcher = true; break;
                        case "--binary": binaries.Add(split(args[++i])); break;
                        case "--feature": features.Add(split(args[++i])); break;
                        case "--product":
                            var product = split(args[++i]);
                            var nameVersion = product.Value.Split(',');
                            ProductInstallation.Register(new ProductInstallation(product.Key, nameVersion[0],
                                new Version(nameVersion[1])));
                            break;
                        default:
                            var property = split(args[i]);
                            properties[property.Key] = property.Value;
                            break;
                    }
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException)
            {
                Console.Error.WriteLine("Bad argument: " + ex.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }

            var actions = args[0].Split(',').Select(findAction).ToList();
            if (actions.Contains(null))
            {
                return 2;
            }

            var session = new Session(properties, deferred, line => Console.WriteLine("log: " + line));
            foreach (var binary in binaries)
            {
                session.Database.AddBinary(binary.Key, File.ReadAllBytes(binary.Value));
            }
            foreach (var feature in features)
            {
                session.Features.Add(feature.Key, (InstallState) Enum.Parse(typeof (InstallState), feature.Value, true));
            }
            if (launcher)
            {
                hostLauncher();
            }
            if (closed)
            {
                session.Close();
            }

            var before = session.Snapshot();
            var allSucceeded = true;
            foreach (var action in actions)
            {
                var result = run(action, session);
                Console.WriteLine("ActionResult {0}.{1}: {2}", action.DeclaringType.Name, action.Name, result);
                allSucceeded &= result == ActionResult.Success;
            }
            printChanges(before, session.Snapshot());
            if (launcher)
            {
                awaitLauncherRun();
            }
            return allSucceeded ? 0 : 1;
        }

        private static ActionResult run(MethodInfo action, Session session)
        {
            try
            {
                return (ActionResult) action.Invoke(null, new object[] { session });
            }
            catch (TargetInvocationException ex)
            {
                // The installer turns an exception escaping a custom action into a failure.
                Console.WriteLine("Custom action threw: " + ex.InnerException);
                return ActionResult.Failure;
            }
        }

        private static MethodInfo findAction(string name)
        {
            var assembly = typeof (DalmeZo.Properties).Assembly;
            var matches = (from type in assembly.GetExportedTypes()
                           from method in type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                           where method.IsDefined(typeof (CustomActionAttribute), false)
                                 && (method.Name == name || type.Name + "." + method.Name == name)
                           select method).ToList();
            if (matches.Count != 1)
            {
                Console.Error.WriteLine("{0} custom action(s) named {1} in {2}.", matches.Count, name,
                    assembly.GetName().Name);
                return null;
            }
            return matches[0];
        }

        /// <summary>
        /// Named events cross no process boundary under Mono, so the launcher listens on a thread
        /// of this process, following this process as its client.
        /// </summary>
        private static void hostLauncher()
        {
            var pid = Process.GetCurrentProcess().Id;
            new Thread(() => LaunchControlProcess.Program.Listen(pid, line => Console.WriteLine("launcher: " + line)))
            {
                IsBackground = true
            }.Start();
            for (var attempt = 0; attempt < 100; attempt++)
            {
                EventWaitHandle handle;
                if (EventWaitHandle.TryOpenExisting(LaunchControlProcess.ProcessList.MsiInstallCompleteEventName, out handle))
                {
                    handle.Dispose();
                    try
                    {
                        // The list answers once the launcher has published it.
                        LaunchControlProcess.ProcessList.GetRemoteProcessList().MsiCompleteEvent.GetType();
                        return;
                    }
                    catch (System.Runtime.Remoting.RemotingException)
                    {
                    }
                }
                Thread.Sleep(50);
            }
            Console.WriteLine("The launcher did not start listening.");
        }

        /// <summary>
        /// The launcher would outlive msiexec: once the MSI-complete signal is given, let it finish
        /// running the queued processes before this process ends.
        /// </summary>
        private static void awaitLauncherRun()
        {
            EventWaitHandle msiComplete, postInstallComplete;
            if (EventWaitHandle.TryOpenExisting(LaunchControlProcess.ProcessList.MsiInstallCompleteEventName, out msiComplete)
                && msiComplete.WaitOne(0)
                && EventWaitHandle.TryOpenExisting(LaunchControlProcess.ProcessList.PostInstallCompleteEventName, out postInstallComplete)
                && !postInstallComplete.WaitOne(TimeSpan.FromMinutes(5)))
            {
                Console.WriteLine("The launcher did not finish within 5 minutes.");
            }
        }

        private static void printChanges(IDictionary<string, string> before, IDictionary<string, string> after)
        {
            Console.WriteLine("Changed properties:");
            foreach (var name in before.Keys.Union(after.Keys).OrderBy(k => k, StringComparer.Ordinal))
            {
                string was, now;
                before.TryGetValue(name, out was);
                after.TryGetValue(name, out now);
                if (was != now)
                {
                    Console.WriteLine("  {0}: {1} -> {2}", name, was == null ? "(unset)" : "'" + was + "'",
                        now == null ? "(unset)" : "'" + now + "'");
                }
            }
        }

        private static KeyValuePair<string, string> split(string nameValue)
        {
            var equals = nameValue.IndexOf('=');
            if (equals <= 0)
            {
                throw new FormatException("expected NAME=value: " + nameValue);
            }
            return new KeyValuePair<string, string>(nameValue.Substring(0, equals), nameValue.Substring(equals + 1));
        }
    }
}
