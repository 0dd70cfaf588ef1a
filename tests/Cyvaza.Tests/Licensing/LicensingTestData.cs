using System;
using Cyvaza.Licensing;

namespace Cyvaza.Tests.Licensing
{
    internal static class LicensingTestData
    {
        // 35 characters ending in Z: the serial format License accepts.
        public const string Serial = "ABCDE-12345-FGHIJ-67890-KLMNO-PQR9Z";

        // Not a serial (no trailing Z), long enough to be taken as licence text.
        public const string LicenseText = "PFJlcXVlc3Q+bm90IGEgcmVhbCBsaWNlbmNlIHRleHQ8L1JlcXVlc3Q+";

        // Passes only for the web portal's refusal, which OAuth2Credentials.VerifyCaller throws.
        public static void AssertRefusedByVerifyCaller(Exception refusal)
        {
            Xunit.Assert.IsType<InvalidOperationException>(refusal);
            // The first frame is where it was thrown; an await keeps the original frames.
            Xunit.Assert.StartsWith("at AntiDebugging.OAuth2Credentials.VerifyCaller ()", refusal.StackTrace.TrimStart());
        }

        public static ValidationKey GenesisKey => ProductRegistry.GetKeyForProduct(LicensedProducts.Genesis, LicenseProfiles.Normal, new Version(10, 0));
    }
}
