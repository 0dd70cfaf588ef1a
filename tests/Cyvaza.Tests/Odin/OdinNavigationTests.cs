using System;
using Cyvaza.Licensing;
using Cyvaza.Odin.Controls.About;
using Xunit;
using static Cyvaza.Tests.Licensing.LicensingTestData;

namespace Cyvaza.Tests.Odin
{
    [Collection("Odin")]
    public class OdinNavigationTests
    {
        [Theory]
        [InlineData(true, typeof(EnterSerialViewModel), "Enter Serial")]
        [InlineData(false, typeof(EnterLicenseTextViewModel), "Enter License Text")]
        public void EntryScreensShowBack(bool serial, Type screen, string title)
        {
            var dialog = Odin.Dialog(null, out var ui, out _);
            var home = (UnlicensedViewModel)dialog.ActiveItem;
            Assert.False(dialog.IsBackVisible);

            if (serial) home.EnterSerial(); else home.EnterLicenseText();
            ui.Pump();

            Assert.IsType(screen, dialog.ActiveItem);
            Assert.Single(dialog.Items);
            Assert.Equal(title, dialog.Title);
            Assert.True(dialog.IsBackVisible);
        }

        [Fact]
        public void InvalidLicenceCountsAsNone()
        {
            var dialog = Odin.Dialog(new InvalidLicense(LicensedProducts.Genesis, new Version(10, 0), InvalidStatus.Expired), out _, out _);
            Assert.IsType<UnlicensedViewModel>(dialog.ActiveItem);
        }

        [Fact]
        public void RenewalStepsMoveForwardAndBackAndCloseAfterTheLast()
        {
            using (var license = new License(LicenseText, GenesisKey))
            {
                var dialog = Odin.Dialog(license, out var ui, out var view);
                var about = Assert.IsType<AboutViewModel>(dialog.ActiveItem);
                Assert.Equal(4, dialog.Items.Count);
                Assert.False(dialog.IsBackVisible);

                about.NavigateToRenewal();
                ui.Pump();
                var renew = Assert.IsType<RenewLicenseViewModel>(dialog.ActiveItem);
                Assert.True(dialog.IsBackVisible);
                renew.Previous();
                ui.Pump();
                Assert.Same(about, dialog.ActiveItem);
                about.NavigateToRenewal();
                renew.Next();
                ui.Pump();
                var review = Assert.IsType<RenewLicenseReviewViewModel>(dialog.ActiveItem);
                review.Next();
                ui.Pump();
                var confirm = Assert.IsType<RenewLicenseConfirmViewModel>(dialog.ActiveItem);
                Assert.Equal(0, view.Closed);

                confirm.Next();
                ui.Pump();
                Assert.Equal(1, view.Closed);
                Assert.Same(confirm, dialog.ActiveItem);
                ui.PumpUntil(() => about.IsLicenseLoaded);
            }
        }

        [Fact]
        public void BackGoesHomeAndDialogCloseClosesTheView()
        {
            using (var license = new License(LicenseText, GenesisKey))
            {
                var dialog = Odin.Dialog(license, out var ui, out var view);
                ((AboutViewModel)dialog.ActiveItem).NavigateToRenewal();
                ui.Pump();

                dialog.Back();
                ui.Pump();
                var about = Assert.IsType<AboutViewModel>(dialog.ActiveItem);
                Assert.Equal(4, dialog.Items.Count);
                Assert.False(dialog.IsBackVisible);

                dialog.DialogClose();
                ui.Pump();
                Assert.Equal(1, view.Closed);
                ui.PumpUntil(() => about.IsLicenseLoaded);
            }
        }
    }
}
