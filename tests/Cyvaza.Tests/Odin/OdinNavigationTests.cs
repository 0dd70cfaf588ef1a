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
        [Fact]
        public void LicenceTextEntryShowsBack()
        {
            using (var ui = Odin.Ui())
            {
                var dialog = Odin.Dialog(null, out _);
                Assert.False(dialog.IsBackVisible);

                ((UnlicensedViewModel)dialog.ActiveItem).EnterLicenseText();
                ui.Pump();

                Assert.IsType<EnterLicenseTextViewModel>(Assert.Single(dialog.Items));
                Assert.Same(dialog.Items[0], dialog.ActiveItem);
                Assert.Equal("Enter License Text", dialog.Title);
                Assert.True(dialog.IsBackVisible);
            }
        }

        [Theory]
        [InlineData("ABCDE-12345-FGHIJ-67890", "C1001")]
        [InlineData(Serial, " ")]
        public void ActivationWaitsForASerialAndACustomerNumber(string serial, string customerNumber)
        {
            using (Odin.Ui())
            {
                var screen = new EnterSerialViewModel(Odin.EmptyStorage(), new TestDeployment { CustomerNumber = customerNumber });
                screen.Serial = serial;
                Assert.False(screen.IsActivating);
                Assert.Null(screen.IsValidSerial);
            }
        }

        [Fact]
        public void InvalidLicenceCountsAsNone()
        {
            using (Odin.Ui())
            {
                var dialog = Odin.Dialog(new InvalidLicense(LicensedProducts.Genesis, new Version(10, 0), InvalidStatus.Expired), out _);
                Assert.IsType<UnlicensedViewModel>(dialog.ActiveItem);
            }
        }

        [Fact]
        public void RenewalStepsMoveForwardAndBackAndCloseAfterTheLast()
        {
            using (var ui = Odin.Ui())
            using (var license = new License(LicenseText, GenesisKey))
            {
                var dialog = Odin.Dialog(license, out var view);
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
                Assert.False(dialog.IsBackVisible);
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
            }
        }

        [Fact]
        public void BackGoesHomeAndDialogCloseClosesTheView()
        {
            using (var ui = Odin.Ui())
            using (var license = new License(LicenseText, GenesisKey))
            {
                var dialog = Odin.Dialog(license, out var view);
                ((AboutViewModel)dialog.ActiveItem).NavigateToRenewal();
                ui.Pump();

                dialog.Back();
                ui.Pump();
                Assert.IsType<AboutViewModel>(dialog.ActiveItem);
                Assert.Equal(4, dialog.Items.Count);
                Assert.False(dialog.IsBackVisible);

                dialog.DialogClose();
                ui.Pump();
                Assert.Equal(1, view.Closed);
            }
        }
    }
}
