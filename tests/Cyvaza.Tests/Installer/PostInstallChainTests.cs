using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Threading;
using DalmeZo;
using LaunchControlProcess;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;
using static Cyvaza.Tests.Installer.InstallerHost;

namespace Cyvaza.Tests.Installer
{
    /// <summary>
    /// The post-install chain with the launcher. Named events cross no process boundary under Mono,
    /// so the launcher listens on a thread of this process; its named events are process-wide, so
    /// every test that touches them is in this class.
    /// </summary>
    public class PostInstallChainTests
    {
        private static readonly string StatusFile =
            Path.Combine(Path.GetTempPath(), "CYVAZA_Installer_ExitStatus_C2E82D3893234E34A2FA3223A45F8146.txt");

        /// <summary>LaunchControl's Listen on a thread, following a child process as its client.</summary>
        private sealed class HostedLauncher : IDisposable
        {
            private readonly Process _client = Process.Start(new ProcessStartInfo("sleep", "300") { UseShellExecute = false });
            private readonly Thread _thread;

            public HostedLauncher()
            {
                _thread = new Thread(() => LaunchControlProcess.Program.Listen(_client.Id, s => { })) { IsBackground = true };
                _thread.Start();
                Assert.True(SpinWait.SpinUntil(() =>
                {
                    try
                    {
                        return ProcessList.GetRemoteProcessList().MsiCompleteEvent != null;
                    }
                    catch (RemotingException)
                    {
                        return false;
                    }
                }, 10000));
            }

            public static bool PostInstallComplete(int millisecondsTimeout)
            {
                using (var handle = EventWaitHandle.OpenExisting(ProcessList.PostInstallCompleteEventName))
                {
                    return handle.WaitOne(millisecondsTimeout);
                }
            }

            public void Dispose()
            {
                _client.Kill();
                _client.WaitForExit();
                Assert.True(_thread.Join(10000));
            }
        }

        private static string appendCommand(string file, string text)
        {
            return "-c \"echo " + text + " >> '" + file + "'\"";
        }

        [Fact]
        public void ChainRunsTheQueuedProcessesInOrderThenEndsTheWait()
        {
            var output = Path.Combine(TempDirectory(), "out.txt");
            var session = Immediate("Keys=NOVAPDF, CRYSTALREPORTS", "VersionNT=601", "ServicePackLevel=0", "IS_X64=0",
                "NOVAPDF_EXEC=/bin/sh", "NOVAPDF_ARGUMENTS=" + appendCommand(output, "first"),
                "CRYSTALREPORTS_601_X86_EXEC=/bin/sh", "CRYSTALREPORTS_601_X86_ARGUMENTS=" + appendCommand(output, "second"));
            using (new HostedLauncher())
            {
                Assert.Equal(ActionResult.Success, PostInstallChain.StartLauncherListen(session));
                Assert.Equal(ActionResult.Success, PostInstallChain.InstallRemainingDependencies(session));
                Assert.Equal(ActionResult.Success, PostInstallChain.WaitForPostInstallDependencies(session));
            }

            Assert.Contains("Post-install Launcher determined to be already running.", session.LogLines);
            Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(output));
            Assert.Equal("1", session["IsWaitingComplete"]);
            Assert.Contains("DoAction: ExitDialog", session.LogLines);
        }

        [Fact]
        public void DeferredInstallReadsEverythingFromCustomActionData()
        {
            var output = Path.Combine(TempDirectory(), "out.txt");
            var session = Deferred("Keys=SMO;VersionNT=601;ServicePackLevel=0;IS_X64=1;SMO_X64_EXEC=/bin/sh;SMO_X64_ARGUMENTS="
                                   + appendCommand(output, "deferred"));
            using (new HostedLauncher())
            {
                Assert.Equal(ActionResult.Success, PostInstallChain.InstallRemainingDependencies(session));
                Assert.True(HostedLauncher.PostInstallComplete(10000));
            }

            Assert.Equal(new[] { "deferred" }, File.ReadAllLines(output));
            Assert.Contains("\tKeys = SMO", session.LogLines);
        }

        [Theory]
        [InlineData("ExitOnCancel", 2)]
        [InlineData("ExitOnFatalError", 3)]
        public void ExitActionsWriteTheirStatusAndEndTheWait(string action, int status)
        {
            var session = Immediate("IS_LAUNCHED_FROM_BOOTSTRAPPER=1");
            using (new HostedLauncher())
            {
                Assert.Equal(ActionResult.Success, typeof(PostInstallChain).GetMethod(action).Invoke(null, new object[] { session }));
                Assert.True(HostedLauncher.PostInstallComplete(0));
                Assert.Equal(ActionResult.Success, PostInstallChain.WaitForPostInstallDependencies(session));
            }

            Assert.Equal(BitConverter.GetBytes(status), File.ReadAllBytes(StatusFile));
            Assert.Equal("1", session["IsWaitingComplete"]);
            Assert.DoesNotContain("DoAction: ExitDialog", session.LogLines);
        }

        [Fact]
        public void WithoutALauncherTheChainFails()
        {
            var session = Immediate("Keys=NOVAPDF", "VersionNT=601", "ServicePackLevel=0", "IS_X64=0", "NOVAPDF_EXEC=/bin/true");

            Assert.Throws<WaitHandleCannotBeOpenedException>(() => PostInstallChain.WaitForPostInstallDependencies(session));
            Assert.Throws<WaitHandleCannotBeOpenedException>(() => PostInstallChain.ExitOnCancel(session));
            Assert.Equal(BitConverter.GetBytes(2), File.ReadAllBytes(StatusFile));
            Assert.Throws<RemotingException>(() => PostInstallChain.InstallRemainingDependencies(session));
        }

        [Fact]
        public void StartLauncherListenExtractsTheEmbeddedLauncher()
        {
            var session = Immediate();

            Assert.Equal(ActionResult.Success, PostInstallChain.StartLauncherListen(session));

            var written = session.LogLines[0];
            var exe = written.Substring(written.IndexOf(" to ") + 4).Replace(" and running...", "");
            Assert.Equal(File.ReadAllBytes(typeof(ProcessList).Assembly.Location), File.ReadAllBytes(exe));
            File.Delete(exe);
        }

        [Theory]
        [InlineData("", null)]
        [InlineData(" , ", typeof(ArgumentException))]
        public void EmptyKeysInstallNothing(string keys, Type thrown)
        {
            var session = Immediate("Keys=" + keys);

            if (thrown == null)
            {
                Assert.Equal(ActionResult.Success, PostInstallChain.InstallRemainingDependencies(session));
                Assert.Contains(session.LogLines, l => l.StartsWith("Not installing remaining dependencies"));
            }
            else
            {
                Assert.Throws(thrown, () => PostInstallChain.InstallRemainingDependencies(session));
            }
        }
    }
}
