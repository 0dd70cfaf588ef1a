using System;
using System.Collections.Generic;
using System.IO;
using DalmeZo;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;
using static Cyvaza.Tests.Installer.InstallerHost;

namespace Cyvaza.Tests.Installer
{
    /// <summary>Database maintenance, file copy and licence validation.</summary>
    public class DeferredActionTests
    {
        [Theory]
        [InlineData("Backup", "DBBACKUPFILE=/var/backups/Odin.bak;ATTACHDBFILENAME=/data/odin.mdf",
            "/server|srv1|/database|Odin;;Live|/backup|/var/backups/Odin.bak|/attachdbfilename|/data/odin.mdf")]
        [InlineData("Update", "SCRIPTSFOLDER=/opt/scripts;STRUCTUREVERSION=5.2",
            "/server|srv1|/database|Odin;;Live|/updateStructure|/opt/scripts|/target|5.2")]
        [InlineData("Attach", "DATABASEFILE=/data/odin.mdf",
            "/attach|/data/odin.mdf|/database|Odin;;Live")]
        public void DbUtilGetsItsArguments(string action, string data, string expected)
        {
            var script = ArgumentRecorder(TempDirectory());
            var session = Deferred("DBUTIL_EXEC=" + script + ";SERVERNAME=srv1;DATABASENAME=Odin;;Live;" + data);
            var run = (Func<Session, ActionResult>) Delegate.CreateDelegate(typeof(Func<Session, ActionResult>),
                typeof(DbUtilRunner).GetMethod(action));

            Assert.Equal(ActionResult.Success, run(session));

            Assert.Equal(expected.Replace(";;", ";").Split('|'), File.ReadAllLines(script + ".args"));
            Assert.Contains(session.LogLines, l => l.EndsWith("exited with code: 0"));
        }

        [Theory]
        [InlineData("Backup")]
        [InlineData("Update")]
        [InlineData("Attach")]
        public void DbUtilFailureFailsTheAction(string action)
        {
            var session = Deferred("DBUTIL_EXEC=/bin/false;DATABASENAME=Odin");
            var run = (Func<Session, ActionResult>) Delegate.CreateDelegate(typeof(Func<Session, ActionResult>),
                typeof(DbUtilRunner).GetMethod(action));

            Assert.Equal(ActionResult.Failure, run(session));
            Assert.Contains(session.LogLines, l => l.EndsWith("exited with code: 1"));
        }

        [Theory]
        [InlineData(@"C:\Backups\", @"/backup ""C:\Backups\\""")]
        [InlineData(@"C:\My ""old"" db.bak", @"/backup ""C:\My \""old\"" db.bak""")]
        [InlineData(@"a\\""b", @"/backup ""a\\\\\""b""")]
        [InlineData("", @"/backup """"")]
        public void DbUtilArgumentsAreQuotedForTheWindowsCommandLine(string backupFile, string expected)
        {
            var script = ArgumentRecorder(TempDirectory());
            var session = Deferred("DBUTIL_EXEC=" + script + ";DBBACKUPFILE=" + backupFile);

            DbUtilRunner.Backup(session);

            Assert.Contains(session.LogLines, l => l.StartsWith("DoDatabaseBackup Args: ") && l.EndsWith(expected));
        }

        [Fact]
        public void UpdateTrimsTheScriptsFolderBackslash()
        {
            var script = ArgumentRecorder(TempDirectory());
            var session = Deferred("DBUTIL_EXEC=" + script + @";SCRIPTSFOLDER=C:\Odin\Scripts\\");

            DbUtilRunner.Update(session);

            Assert.Contains(session.LogLines, l => l.Contains(@"/updateStructure ""C:\Odin\Scripts"" /target"));
        }

        [Fact]
        public void UpdateFailsWithoutCustomActionDataOrOnAClosedSession()
        {
            Assert.Equal(ActionResult.Failure, DbUtilRunner.Update(Deferred("")));
            var closed = Deferred("DBUTIL_EXEC=/bin/true");
            closed.Close();
            Assert.Equal(ActionResult.Failure, DbUtilRunner.Update(closed));
        }

        [Fact]
        public void MissingDbUtilIsLoggedAndThrown()
        {
            var session = Deferred("DBUTIL_EXEC=/nonexistent/dbutil.exe;DATABASEFILE=x");

            Assert.ThrowsAny<Exception>(() => DbUtilRunner.Attach(session));
            Assert.Contains(session.LogLines, l => l.StartsWith("Error running dbutil"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CopyWithOverwriteReplacesTheTarget(bool deferred)
        {
            var directory = TempDirectory();
            var source = Path.Combine(directory, "new.config");
            var target = Path.Combine(directory, "app.config");
            File.WriteAllText(source, "new");
            File.WriteAllText(target, "old");
            var session = deferred
                ? Deferred("SourceFile=" + source + ";TargetFile=" + target)
                : Immediate("SourceFile=" + source, "TargetFile=" + target);

            Assert.Equal(ActionResult.Success, FileOperations.CopyWithOverwrite(session));
            Assert.Equal("new", File.ReadAllText(target));
        }

        [Fact]
        public void DeferredCopyNeedsBothKeys()
        {
            Assert.Throws<KeyNotFoundException>(() => FileOperations.CopyWithOverwrite(Deferred("SourceFile=/etc/hostname")));
        }

        [Fact]
        public void ValidateReachesTheLicenceEngineWhichRefuses()
        {
            var session = Immediate("ProductName=GenesisDietetics", "ProductVersion=10.2",
                "SERIALKEY=ABCDE-12345-FGHIJ-67890-KLMNO-PQRZ", "LICENSEURL=http://127.0.0.1:1/license", "CUSTOMERNUM=42");

            Assert.Equal(ActionResult.Success, LicenseValidation.Validate(session));

            Assert.Contains("Serial Key: ****PQRZ", session.LogLines);
            Assert.Contains(session.LogLines, l => l.StartsWith("Unable to validate serial Key") || l.StartsWith("Error validating serial Key"));
        }

        [Fact]
        public void ValidateSkipsAnUnknownProduct()
        {
            var session = Immediate("ProductName=Notepad", "ProductVersion=1.0", "SERIALKEY=x");

            Assert.Equal(ActionResult.NotExecuted, LicenseValidation.Validate(session));
        }
    }
}
