using System;
using System.IO;
using System.Threading.Tasks;
using Cyvaza.Licensing;
using Xunit;
using static Cyvaza.Licensing.LicenseOrder;
using static Cyvaza.Tests.Licensing.LicensingTestData;

namespace Cyvaza.Tests.Licensing
{
    public class LicensingOrderTests
    {
        private static LicenseOrder NewOrder() =>
            new LicenseOrder(LicenseTypes.Online, 3, LicensedProducts.Genesis, new FeatureSet(), new Version(10, 0), new Version(10, 0), total: 12.5m, notes: "test order")
            {
                Card = new BankCard { CardNumber = "4111 1111 1111 1111", ExpireMonth = Month.May, ExpireYear = 2030, VerificationCode = "123" },
                BillingAddress = new Address { FirstName = "Ada", City = "Paris" },
            };

        [Fact]
        public async Task RenewalOfARefusedLicenceStopsAtItsOrder()
        {
            // The licence engine refuses the serial, so the licence has no users to renew.
            using (var license = new License(Serial, GenesisKey))
            {
                var service = new DefaultSubscriptionService(license);
                await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.RenewAsync(license));
                await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.GetRenewalCostAsync(license));
            }
        }

        [Fact]
        public async Task PricingEndsAtTheWebPortalCallerCheck()
        {
            using (var license = new License(Serial, GenesisKey))
            {
                var pricing = new LicenseWebPricingService(license);
                AssertRefusedByVerifyCaller(await Record.ExceptionAsync(() => pricing.PriceNewAsync(LicenseTypes.Online, LicensedProducts.Genesis, new FeatureSet(), userCount: 2)));
                AssertRefusedByVerifyCaller(await Record.ExceptionAsync(() => pricing.YearlySubscriptionPriceAsync(LicensedProducts.Genesis, new FeatureSet(), DateTime.Today)));
            }
        }

        [Theory]
        [InlineData(LicenseTypes.Online, typeof(ArgumentNullException))]       // no user count
        [InlineData(LicenseTypes.Offline, typeof(ArgumentNullException))]      // no user count
        [InlineData(LicenseTypes.Subscription, typeof(ArgumentNullException))] // no expiry
        [InlineData(LicenseTypes.Trial, typeof(ArgumentOutOfRangeException))]  // not sold
        public async Task PricingRefusesIncompleteOrders(LicenseTypes type, Type error)
        {
            using (var license = new License(Serial, GenesisKey))
            {
                var pricing = new LicenseWebPricingService(license);
                Assert.IsType(error, await Record.ExceptionAsync(() => pricing.PriceNewAsync(type, LicensedProducts.Genesis, new FeatureSet())));
            }
        }

        [Fact]
        public void OrderKeepsItsFeaturesThroughTheDataContractSerializer()
        {
            var order = NewOrder();
            order.Features = new FeatureSet(new[] { new FeatureDescriptor(FeatureDomain.Universal, FeatureName.BilingualLabel) });
            var serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(LicenseOrder));
            using (var stream = new System.IO.MemoryStream())
            {
                serializer.WriteObject(stream, order);
                stream.Position = 0;
                Assert.Equal(order.Features, ((LicenseOrder)serializer.ReadObject(stream)).Features);
            }
        }

        [Fact]
        public void PaymentProcessorsChargeTheOrder()
        {
            var order = NewOrder();
            var free = NullPaymentProcessor.Instance.Charge(order);
            Assert.True(free.IsSuccessful);
            Assert.Equal(TransactionType.Charge, free.TransactionType);
            Assert.Equal(order.ReferenceNumber, free.OrderReferenceNumber);
            Assert.Equal(12.5m, free.Amount);

            var development = new DevelopmentPaymentProcessor();
            var approval = development.Authorize(order);
            var charge = development.Charge(order, approval);
            var refund = development.Refund(charge, order);
            Assert.Equal(charge, development.Lookup(charge.ProcessorTransactionId));
            Assert.Equal(TransactionType.Refund, development.Lookup(refund.ProcessorTransactionId).TransactionType);
            Assert.Throws<ArgumentException>(() => development.Lookup("not a number"));
            development.Dispose();
        }

        [Theory]
        [InlineData("4111 1111 1111 1111", BankCardType.Visa)]
        [InlineData("4111-1111-1111-1111", BankCardType.Visa)]
        [InlineData("4026000000000002", BankCardType.VisaElectron)]
        [InlineData("5200828282828210", BankCardType.MasterCard)]
        [InlineData("502000000005", BankCardType.Maestro)]
        [InlineData("6221260000000000", BankCardType.Discover)]
        [InlineData("6706000000000004", BankCardType.Laser)]
        [InlineData("3528000000000007", BankCardType.Jcb)]
        [InlineData("378282246310005", BankCardType.AmericanExpress)]
        [InlineData("30569309025904", BankCardType.DinersClubInternational)]
        public void CardTypeComesFromTheLongestMatchingPrefix(string number, BankCardType type)
        {
            var card = new BankCard { CardNumber = number };
            Assert.Equal(type, card.Type);
            Assert.Equal(number.Replace(" ", "").Replace("-", ""), card.CardNumber);
        }

        [Fact]
        public void ThumbnailIsTheEmbeddedImageOfTheCardType()
        {
            var visa = new MemoryStream();
            using (var stream = typeof(BankCard).Assembly.GetManifestResourceStream("Cyvaza.Licensing.BankCardImages.Visa.png"))
                stream.CopyTo(visa);
            Assert.Equal(visa.ToArray(), new BankCard { CardNumber = "4111111111111111" }.Thumbnail);
            Assert.Null(new BankCard { CardNumber = "502000000005" }.Thumbnail);
        }

        [Theory]
        [InlineData("4111111111111112")]    // Luhn check fails
        [InlineData("4111 1111 111")]       // too short
        [InlineData("9111111111111111")]    // no network has the prefix
        [InlineData("41111111x1111111")]    // not a digit
        public void BadCardNumbersAreRefusedAndClearTheCard(string number)
        {
            var card = new BankCard { CardNumber = "4111111111111111", VerificationCode = "123" };
            Assert.Throws<ArgumentException>(() => card.CardNumber = number);
            Assert.Null(card.CardNumber);
            Assert.Null(card.VerificationCode);
            Assert.Equal(BankCardType.Unknown, card.Type);
        }
    }
}
