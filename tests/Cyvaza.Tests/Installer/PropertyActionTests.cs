using System;
using System.IO;
using DalmeZo;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;
using static Cyvaza.Tests.Installer.InstallerHost;

namespace Cyvaza.Tests.Installer
{
    /// <summary>
    /// Condition properties and property helpers. The installed-product list is process-wide, so
    /// everything that reads it stays in this class.
    /// </summary>
    public class PropertyActionTests
    {
        private const string SysClrTypesX64 = "{F1949145-EB64-4DE7-9D81-E6D27937146C}";

        [Fact]
        public void SetConditionPropertiesChoosesServerAndFindsProducts()
        {
            ProductInstallation.Register(new ProductInstallation(SysClrTypesX64, "CLR Types", new Version(11, 0, 2100)));
            try
            {
                var session = Immediate("VersionNT=601", "ServicePackLevel=1", "IS_X64=1",
                    "INSTALLED_LOCALDB_X64_VERSION=0", "INSTALLED_LOCALDB_X86_VERSION=11.0.2100.60");

                Assert.Equal(ActionResult.Success, Conditioner.SetConditionProperties(session));

                Assert.Equal("1", session["IS_SERVER_LOCALDB"]);
                Assert.Equal("0", session["IS_SERVER_SQL2008"]);
                Assert.Equal("1", session["IS_LOCALDB_INSTALLED"]);
                Assert.Equal("1", session["IS_SQLSYSCLRTYPES_INSTALLED"]);
                Assert.Equal("0", session["IS_SQLNATIVECLIENT_INSTALLED"]);
                Assert.Equal("0", session["IS_SMO_INSTALLED"]);
            }
            finally
            {
                ProductInstallation.Clear();
            }
        }

        [Fact]
        public void SwitchToSql2008RecomputesClientConditions()
        {
            var session = Immediate("IS_X64=0", "IS_SERVER_LOCALDB=1", "IS_SERVER_SQL2008=0",
                "IS_SQLSYSCLRTYPES_INSTALLED=1", "IS_SQLNATIVECLIENT_INSTALLED=1", "IS_SMO_INSTALLED=1");

            Assert.Equal(ActionResult.Success, Conditioner.SwitchToSql2008(session));

            Assert.Equal("0", session["IS_SERVER_LOCALDB"]);
            Assert.Equal("1", session["IS_SERVER_SQL2008"]);
            Assert.Equal("0", session["IS_SQLSYSCLRTYPES_INSTALLED"]);
            Assert.Equal("0", session["IS_SQLNATIVECLIENT_INSTALLED"]);
            Assert.Equal("1", session["IS_SMO_INSTALLED"]);
        }

        [Theory]
        [InlineData("600", "1", "0", "1")]   // Vista SP1: SQL 2008
        [InlineData("600", "2", "1", "0")]   // Vista SP2: LocalDB
        [InlineData("602", "0", "1", "0")]
        public void ServerChoiceFollowsWindowsVersion(string versionNt, string servicePack, string localDb, string sql2008)
        {
            var session = Immediate("VersionNT=" + versionNt, "ServicePackLevel=" + servicePack, "IS_X64=0",
                "IS_LOCALDB_INSTALLED=0", "IS_SQLSYSCLRTYPES_INSTALLED=0", "IS_SQLNATIVECLIENT_INSTALLED=0", "IS_SMO_INSTALLED=0");

            Conditioner.SetConditionProperties(session);

            Assert.Equal(localDb, session["IS_SERVER_LOCALDB"]);
            Assert.Equal(sql2008, session["IS_SERVER_SQL2008"]);
        }

        [Theory]
        [InlineData(typeof(InvalidOperationException), "IS_X64=1", "VersionNT=601", "ServicePackLevel=0", "IS_SERVER_SQL2008=1")]
        [InlineData(typeof(FormatException), "IS_X64=1", "ServicePackLevel=0")]
        public void ConditionMistakesThrow(Type expected, params string[] properties)
        {
            Assert.Throws(expected, () => Conditioner.SetConditionProperties(Immediate(properties)));
        }

        [Fact]
        public void PropertyHelpersFillTheirProperties()
        {
            var directory = TempDirectory();
            var ini = Path.Combine(directory, "odin.ini");
            File.WriteAllText(ini, "[Other]\nServerName=wrong\n[databaseconnection]\n ServerName = .\\SQLEXPRESS \nDatabaseName=Odin\n");
            var session = Immediate("INIFILE=" + ini, "ProductName=Odin & Co", "SQLPROVIDER=old",
                "INSTALLDIR=/opt/odin", "DBUTIL_EXEC=[INSTALLDIR]/dbutil", "SETUP_ARGUMENTS=/q [MISSING]", "NOTE=[INSTALLDIR]");

            Assert.Equal(ActionResult.Success, DalmeZo.Properties.ReadIniProperties(session));
            Assert.Equal(ActionResult.Success, DalmeZo.Properties.FormatProductName(session));
            Assert.Equal(ActionResult.Success, DalmeZo.Properties.SetDbBackupFilename(session));
            Assert.Equal(ActionResult.Success, DalmeZo.Properties.ExpandProperties(session));

            Assert.Equal(@".\SQLEXPRESS", session["SERVERNAME"]);
            Assert.Equal("Odin", session["DATABASENAME"]);
            Assert.Equal("", session["SQLPROVIDER"]);   // missing INI key clears the property
            Assert.Equal("Odin && Co", session["FormattedProductName"]);
            Assert.Matches(@"^Odin\.\d{4}_\d\d_\d\d-\d\d_\d\d_\d\d\.bak$", session["DBBACKUPFILENAME"]);
            Assert.Equal("/opt/odin/dbutil", session["DBUTIL_EXEC"]);
            Assert.Equal("/q ", session["SETUP_ARGUMENTS"]);
            Assert.Equal("[INSTALLDIR]", session["NOTE"]);   // only _EXEC and _ARGUMENTS are expanded
        }

        [Theory]
        [InlineData("1", "SQLNCLI", "SQLNCLI_601", "SQLNCLI_X64", "SQLNCLI_601_X64", "SQLNCLI_X86", "SQLNCLI_601_X86")]
        [InlineData("0", "SQLNCLI", "SQLNCLI_601", "SQLNCLI_X86", "SQLNCLI_601_X86")]
        public void DependencyKeysGoFromGeneralToSpecific(string isX64, params string[] expected)
        {
            var session = Immediate("VersionNT=601", "ServicePackLevel=0", "IS_X64=" + isX64);

            Assert.Equal(expected, DependencyKeys.ConstructKeys("SQLNCLI", k => session[k], s => { }));
        }
    }
}
