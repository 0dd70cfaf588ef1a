using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DalmeZo;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;
using static Cyvaza.Tests.Installer.InstallerHost;

namespace Cyvaza.Tests.Installer
{
    public class FetcherTests
    {
        private static readonly byte[] Payload = Enumerable.Range(0, 50000).Select(i => (byte) (i * 7)).ToArray();
        private static readonly string PayloadHash =
            BitConverter.ToString(SHA1.Create().ComputeHash(Payload)).Replace("-", "").ToLowerInvariant();

        private static Session serverSession(string target, params string[] more)
        {
            var session = Immediate(new[]
            {
                "IS_X64=0", "IS_SERVER_LOCALDB=0", "IS_SERVER_SQL2008=1", "VersionNT=501", "ServicePackLevel=3",
                "CyvazaPrerequisites=" + target
            }.Concat(more).ToArray());
            session.Features.Add("Server", InstallState.Local);
            session.Features.Add("Client", InstallState.Absent);
            return session;
        }

        [Fact]
        public void FetchDependenciesExtractsAndDownloads()
        {
            var target = TempDirectory();
            using (var server = new LoopbackFileServer(Payload))
            {
                // Keys here: SQLNCLI10_X86, SMO_X86, SQLSYSCLRTYPES_X86, SQL2008_X86, POWERSHELL_501.
                var session = serverSession(target,
                    "SQLNCLI10_X86_EXEC=sqlncli.msi",
                    "POWERSHELL_501_URL=" + server.BaseUrl + "WindowsXP-KB968930-x86.exe",
                    "POWERSHELL_501_HASH=" + PayloadHash,
                    "POWERSHELL_501_EXEC=powershell.exe",
                    "CRYSTALREPORTS_URL=" + server.BaseUrl + "crystal.msi",
                    "CRYSTALREPORTS_EXEC=crystal.msi");
                session.Database.AddBinary("SQLNCLI10_X86", new byte[] { 1, 2, 3 });

                Assert.Equal(ActionResult.Success, Fetcher.FetchDependencies(session));
            }

            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(target, "sqlncli.msi")));
            Assert.Equal(Payload, File.ReadAllBytes(Path.Combine(target, "powershell.exe")));
            Assert.False(File.Exists(Path.Combine(target, "crystal.msi")));   // client feature absent
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData("lower", true)]     // the hash is hex: its case does not matter
        [InlineData("upper", true)]
        [InlineData("0000000000000000000000000000000000000000", false)]
        public void DownloadIsKeptOnlyWhenTheHashMatches(string hash, bool kept)
        {
            var target = TempDirectory();
            hash = hash == "lower" ? PayloadHash : hash == "upper" ? PayloadHash.ToUpperInvariant() : hash;
            using (var server = new LoopbackFileServer(Payload))
            {
                var session = serverSession(target, "SMO_X86_URL=" + server.BaseUrl + "smo.msi", "SMO_X86_EXEC=smo.msi",
                    "SMO_X86_HASH=" + hash);

                Assert.Equal(ActionResult.Success, Fetcher.FetchDependencies(session));
            }

            Assert.Equal(kept, File.Exists(Path.Combine(target, "smo.msi")));
        }

        [Fact]
        public void MatchingLocalCopyIsNotDownloadedAgain()
        {
            var target = TempDirectory();
            File.WriteAllBytes(Path.Combine(target, "smo.msi"), Payload);
            var session = serverSession(target, "SMO_X86_URL=http://127.0.0.1:1/smo.msi", "SMO_X86_EXEC=smo.msi",
                "SMO_X86_HASH=" + PayloadHash);

            Assert.Equal(ActionResult.Success, Fetcher.FetchDependencies(session));
            Assert.Contains(session.LogLines, l => l.Contains("skipping download"));
        }

        [Fact]
        public void FailedDownloadIsNotKept()
        {
            var target = TempDirectory();
            var session = serverSession(target, "SMO_X86_URL=http://127.0.0.1:1/smo.msi", "SMO_X86_EXEC=smo.msi");

            Fetcher.FetchDependencies(session);

            Assert.False(File.Exists(Path.Combine(target, "smo.msi")));
            Assert.Contains(session.LogLines, l => l.StartsWith("Download of http://127.0.0.1:1/smo.msi failed!"));
        }

        [Theory]
        [InlineData(typeof(ArgumentException), "SMO_X86_URL=http://127.0.0.1:1/smo.msi", "SMO_X86_HASH=abc")]
        [InlineData(typeof(InvalidOperationException), "IS_SERVER_SQL2008=0")]
        public void FetchMistakesThrowAfterReporting(Type expected, params string[] properties)
        {
            var session = serverSession(TempDirectory(), properties);

            Assert.Throws(expected, () => Fetcher.FetchDependencies(session));
            // The report goes to this machine, where nothing listens: WebException, logged.
            Assert.Contains(session.LogLines, l => l.StartsWith("Error sending BugzScout report: System.Net.WebException"));
        }

        [Fact]
        public void NonNumericIsX64FailsTheAction()
        {
            Assert.Equal(ActionResult.Failure, Fetcher.FetchDependencies(Immediate("IS_X64=yes")));
        }

        [Fact]
        public void UnsetIsX64AndLocalDbMean32BitAndSqlNativeClient10()
        {
            var target = TempDirectory();
            var session = Immediate("CyvazaPrerequisites=" + target, "SQLNCLI10_X86_EXEC=sqlncli.msi");
            session.Features.Add("Server", InstallState.Absent);
            session.Features.Add("Client", InstallState.Absent);
            session.Database.AddBinary("SQLNCLI10_X86", new byte[] { 1, 2, 3 });

            Assert.Equal(ActionResult.Success, Fetcher.FetchDependencies(session));
            Assert.True(File.Exists(Path.Combine(target, "sqlncli.msi")));
        }
    }
}
