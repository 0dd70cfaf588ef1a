using System;
using System.IO;
using Caliburn.Micro;
using Cyvaza.Licensing;
using Cyvaza.Odin.Controls.About;
using Xunit;
using static Cyvaza.Tests.Licensing.LicensingTestData;

namespace Cyvaza.Tests.Odin
{
    [Collection("Odin")]
    public class OdinScreenTests
    {
        [Fact]
        public void DialogWithoutLicenceLeadsToSerialEntryAndBack()
        {
            using (var ui = Odin.Ui())
            {
                var dialog = Odin.Dialog(null, out _);
                var home = Assert.IsType<UnlicensedViewModel>(dialog.ActiveItem);
                Assert.Equal("About Genesis R&D 10.0", dialog.Title);

                home.EnterSerial();
                ui.Pump();
                Assert.IsType<EnterSerialViewModel>(dialog.ActiveItem);
                Assert.Equal("Enter Serial", dialog.Title);
                Assert.True(dialog.IsBackVisible);

                dialog.Back();
                ui.Pump();
                Assert.IsType<UnlicensedViewModel>(dialog.ActiveItem);
                Assert.False(dialog.IsBackVisible);
            }
        }

        [Fact]
        public void AboutScreenLoadsStoredLicenceRefreshesAndDeactivates()
        {
            var storage = new HeldStorage();
            using (var ui = Odin.Ui())
            using (var license = new License(LicenseText, GenesisKey))
            {
                Assert.True(storage.Save(license));
                var about = new AboutViewModel(new EventAggregator(), license, storage, new TestDeployment());
                Assert.Equal(LicenseText, about.LicenseText);
                Assert.Equal("Genesis R&D", about.ProductName);
                Assert.StartsWith("Genesis R&D", about.BadgeCopyAndCredits.CopyAndCredits);

                var loaded = false; // the load ends by refreshing every property
                about.PropertyChanged += (sender, e) => loaded |= e.PropertyName == string.Empty;
                storage.Released.Set(); // only now may the load end
                ui.PumpUntil(() => loaded);
                Assert.True(about.IsLicenseLoaded);
                Assert.Equal("10.0.0", about.ProductVersion);
                Assert.Equal("3.2.1", about.SchemaVersion);
                Assert.Equal(string.Empty, about.ContentVersion);
                Assert.False(about.IsActivated); // the licence engine stand-in refuses every licence

                Assert.NotNull(about.RefreshActivations());
                ui.PumpUntil(() => !about.IsRefreshing);
                Assert.True(about.HasActivationDetails); // a licence text is an offline licence: one activation
                Assert.Equal("1 computer", about.ActivationCountDescription);

                about.Deactivate();
                Assert.Null(storage.Load());
            }
        }

        [Fact]
        public void AboutScreenWithAnEmptyStoreKeepsTheLicenceHandedIn()
        {
            var storage = new HeldStorage(); // nothing stored, as after Deactivate
            using (var ui = Odin.Ui())
            using (var license = new License(LicenseText, GenesisKey))
            {
                var about = new AboutViewModel(new EventAggregator(), license, storage, new TestDeployment());
                var loaded = false;
                about.PropertyChanged += (sender, e) => loaded |= e.PropertyName == string.Empty;
                storage.Released.Set();
                ui.PumpUntil(() => loaded);
                Assert.True(about.IsLicenseLoaded);
                Assert.False(about.IsActivated);
                Assert.Equal(LicenseText, about.LicenseText);

                Assert.NotNull(about.RefreshActivations()); // works on the licence handed in
                ui.PumpUntil(() => !about.IsRefreshing);
                Assert.Equal("1 computer", about.ActivationCountDescription);
            }
        }

        [Theory]
        [InlineData(2024, 1, -8)]
        [InlineData(2024, 7, -7)]
        public void BuildDateIsShownInPacificTime(int year, int month, int offsetHours)
        {
            var built = new DateTime(year, month, 15, 20, 0, 0, DateTimeKind.Utc);
            var header = new byte[4096];
            BitConverter.GetBytes(128).CopyTo(header, 60);
            BitConverter.GetBytes((int)(built - new DateTime(1970, 1, 1)).TotalSeconds).CopyTo(header, 136);
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, header);

            var stamp = DeploymentInfoHelper.RetrieveLinkerTimestamp(path);

            Assert.Equal(TimeSpan.FromHours(offsetHours), stamp.Offset);
            Assert.Equal(built, stamp.UtcDateTime);
        }

        [Fact]
        public void EnteredSerialIsRefusedAndNotSaved()
        {
            var storage = Odin.EmptyStorage();
            using (var ui = Odin.Ui())
            {
                var screen = new EnterSerialViewModel(storage, new TestDeployment());
                Assert.Equal("C1001", screen.CustomerNumber);

                screen.Serial = " " + Serial + " ";
                Assert.True(screen.IsActivating);
                ui.PumpUntil(() => !screen.IsActivating);

                Assert.False(screen.IsValidSerial);
                Assert.True(screen.IsNotValidSerial);
                Assert.False(screen.IsNotValidCustomerNumber);
                Assert.Null(storage.Load());
            }
        }

        [Fact]
        public void EnteredLicenceTextIsCheckedAgainstTheProductKeys()
        {
            var storage = Odin.EmptyStorage();
            var screen = new EnterLicenseTextViewModel(new TestDeployment(), storage);
            Assert.Equal("C1001", screen.CustomerNumber);

            screen.LicenseText = LicenseText;

            Assert.False(screen.IsValidLicenseText);
            Assert.True(screen.IsNotValidLicenseText);
            Assert.Null(storage.Load());
            Assert.False(string.IsNullOrEmpty(screen.MachineId));
        }
    }
}
