using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using AntiDebugging;
using Cyvaza.Licensing;
using Xunit;

namespace Cyvaza.Tests.Licensing
{
    /// <summary>Reaches the library's internal types, which have no InternalsVisibleTo.</summary>
    internal static class LicensingInternals
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static object New(string type, params object[] args)
        {
            try { return Activator.CreateInstance(typeof(License).Assembly.GetType(type, true), Any, null, args, null); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static object Call(object target, string method, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            var found = type.GetMethods(Any).Single(m => m.Name == method && m.GetParameters().Length == args.Length
                && m.GetParameters().Zip(args, (p, a) => a == null || p.ParameterType.IsInstanceOfType(a)).All(ok => ok));
            try { return found.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static object Static(string type, string method, params object[] args) =>
            Call(typeof(License).Assembly.GetType(type, true), method, args);
    }

    public class LicensingPiecesTests
    {
        // Self-signed certificates made for these tests (openssl, EC P-256).
        private const string VendorCertificate = "MIIBnTCCAUOgAwIBAgIUTRaEc9Mi+NYigZ1vS4M83TxgwdUwCgYIKoZIzj0EAwIwIzEhMB8GA1UEAwwYRXhhbXBsZSBWZW5kb3IgTGljZW5zaW5nMCAXDTI2MTIxMzE2MzcxMFoYDzIxMjYxMTE5MTYzNzEwWjAjMSEwHwYDVQQDDBhFeGFtcGxlIFZlbmRvciBMaWNlbnNpbmcwWTATBgcqhkjOPQIBBggqhkjOPQMBBwNCAAQdECi559ce+iS0z96k/Cev+vEQB+A66lNz9eB4+U/OoNpdY3oVATUe3zJ5rHKdoHYAFI5WlveAYxsY2ziTBjsZo1MwUTAdBgNVHQ4EFgQUBkeqv8FTsKdQG/2rrRVRk6WHZFQwHwYDVR0jBBgwFoAUBkeqv8FTsKdQG/2rrRVRk6WHZFQwDwYDVR0TAQH/BAUwAwEB/zAKBggqhkjOPQQDAgNIADBFAiBSdWPamLFR8Lohn3WCzbMgVvnIky9uHFWL5nKyKsjciQIhALu868P9nPUAANuqB3aLcpRNOZaXqpm8aINIixWbOzF+";
        private const string OtherCertificate = "MIIBhzCCAS2gAwIBAgIUMUOCFpu0ul8560rNM2jGSwQ0XB8wCgYIKoZIzj0EAwIwGDEWMBQGA1UEAwwNb3RoZXIuZXhhbXBsZTAgFw0yNjEyMTMxNjM3MTBaGA8yMTI2MTExOTE2MzcxMFowGDEWMBQGA1UEAwwNb3RoZXIuZXhhbXBsZTBZMBMGByqGSM49AgEGCCqGSM49AwEHA0IABH7yN1103QVlyfbpO602jM8W/n9UVVC0rfppIMq22+ONgtTVt6V9QsfEH+nmW3D6SA1pVBQKjct/eKAN9XkH0zujUzBRMB0GA1UdDgQWBBRu0eOXQZ1d1yJS69Te6clctTerfDAfBgNVHSMEGDAWgBRu0eOXQZ1d1yJS69Te6clctTerfDAPBgNVHRMBAf8EBTADAQH/MAoGCCqGSM49BAMCA0gAMEUCIAceQkVPsybg6Oj9o7+lhNaz+j4HYO5koT+F7l/O0y11AiEA+yp5pCCEFdQfeuyCo3sYzLQ3klBdzm2HmI2j4sfUBSE=";

        [Fact]
        public void EnumRegistryReadsDescriptionsNamesAndFlags()
        {
            Assert.Equal("Serial Code Invalid", InvalidStatus.SerialCodeInvalid.ToDescription());
            Assert.Equal("Unspecified", InvalidStatus.Unspecified.ToDescription()); // no description: its name
            Assert.Null(InvalidStatus.None.ToDescription());                          // "None" entries are left out
            Assert.Equal(InvalidStatus.SerialCodeInvalid, EnumRegistry.GetValue<InvalidStatus>("Serial Code Invalid"));
            Assert.Equal(InvalidStatus.Expired, EnumRegistry.GetValue<InvalidStatus>("Expired"));
            Assert.Equal(new[] { LicenseStatus.SerialCodeInvalid, LicenseStatus.Expired },
                (LicenseStatus.Expired | LicenseStatus.SerialCodeInvalid).GetIndependentFlags());
            Assert.Equal(new[] { LicenseStatus.Valid }, LicenseStatus.Valid.GetIndependentFlags());
            Assert.Throws<InvalidOperationException>(() => EnumRegistry.GetValue<InvalidStatus>("No Such Status"));
            Assert.Throws<ArgumentException>(() => InvalidStatus.Expired.GetIndependentFlags());
        }

        [Fact]
        public void EveryFeatureDomainHasItsInfo()
        {
            Assert.All(EnumRegistry.GetValues<FeatureDomain>(), d => Assert.Equal(d, FeatureDomainInfoRegistry.GetInfo(d).FeatureDomain));
            var eu = FeatureDomainInfoRegistry.GetInfo(FeatureDomain.EuropeanUnion);
            Assert.Equal("European Union", eu.Name);
            Assert.Equal("EU", eu.Abbreviation);
            Assert.Equal("CA", FeatureDomainInfoRegistry.GetInfo(FeatureDomain.Canada).Abbreviation);
        }

        [Theory]
        [InlineData(null, SslPolicyErrors.None, "https://other.example/", true)]
        [InlineData(VendorCertificate, SslPolicyErrors.RemoteCertificateNameMismatch, "https://localhost:5380/LicenseService/", true)]
        [InlineData(VendorCertificate, SslPolicyErrors.RemoteCertificateNameMismatch, "https://other.example/", false)]
        [InlineData(OtherCertificate, SslPolicyErrors.RemoteCertificateNameMismatch, "https://localhost:5380/LicenseService/", false)]
        [InlineData(VendorCertificate, SslPolicyErrors.RemoteCertificateChainErrors, "https://localhost:5380/LicenseService/", false)]
        public void TlsSetupAcceptsOnlyValidOrVendorCertificates(string certificate, SslPolicyErrors errors, string url, bool accepted)
        {
            LicensingInternals.Static("AntiDebugging.TlsSetup", "Initialize");
            Assert.True((ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) != 0);
            var cert = certificate == null ? null : new X509Certificate(Convert.FromBase64String(certificate));
            Assert.Equal(accepted, ServicePointManager.ServerCertificateValidationCallback(WebRequest.Create(url), cert, null, errors));
        }

        [Fact]
        public void TokenResponseReadsAndWritesItsJson()
        {
            var token = LicensingInternals.New("AntiDebugging.TokenResponse", "{\"access_token\":\"abc\",\"token_type\":\"Bearer\",\"expires_in\":3600,\"other\":1}");
            var again = LicensingInternals.New("AntiDebugging.TokenResponse", token.ToString());
            Assert.Equal("{\"access_token\":\"abc\",\"token_type\":\"Bearer\",\"expires_in\":3600,\"refresh_token\":null}", token.ToString());
            Assert.Equal(token, again);
            Assert.Equal(token.GetHashCode(), again.GetHashCode());
            Assert.Throws<ArgumentNullException>(() => LicensingInternals.New("AntiDebugging.TokenResponse", new object[] { null }));
        }

        [Fact]
        public void ConfigNodeParsesElementsAndTypedAttributes()
        {
            var root = LicensingInternals.Static("AntiDebugging.ConfigNode", "Parse",
                XmlReader.Create(new StringReader("<cfg><item n='12' f='1.5' b='True'/>text<item n='x'><sub/></item><!-- c --></cfg>")));
            var cfg = root.GetType().GetProperty("FirstChild", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(root);
            var items = (ArrayList)LicensingInternals.Call(cfg, "GetChildrenByName", "item");

            Assert.Equal("cfg", cfg.ToString());
            Assert.Equal(2, items.Count);
            Assert.Equal(12, LicensingInternals.Call(items[0], "GetAttribute", "n", 0));
            Assert.Equal(1.5f, LicensingInternals.Call(items[0], "GetAttribute", "f", 0f));
            Assert.Equal(true, LicensingInternals.Call(items[0], "GetAttribute", "b", false));
            Assert.Equal(-1, LicensingInternals.Call(items[1], "GetAttribute", "n", -1));       // not a number
            Assert.Equal("none", LicensingInternals.Call(items[1], "GetAttribute", "missing", "none"));
            Assert.Single((ArrayList)LicensingInternals.Call(items[1], "GetChildrenByName", "sub"));
        }

        [Fact]
        public void ComplementStreamRoundTripsAndAShortReadLeavesTheRestOfTheBuffer()
        {
            var inner = new MemoryStream();
            var written = new byte[] { 1, 2, 3 };
            ((Stream)LicensingInternals.New("AntiDebugging.ComplementStream", inner)).Write(written, 0, 3);
            Assert.Equal(new byte[] { 254, 253, 252 }, inner.ToArray());
            Assert.Equal(new byte[] { 1, 2, 3 }, written); // the caller's buffer is left as it was

            inner.Position = 0;
            var buffer = new byte[] { 9, 9, 9, 9, 9 };
            Assert.Equal(3, ((Stream)LicensingInternals.New("AntiDebugging.ComplementStream", inner)).Read(buffer, 0, 5));
            Assert.Equal(new byte[] { 1, 2, 3, 9, 9 }, buffer);
        }

        [Fact]
        public void Fnv1aHashKeepsItsValues()
        {
            // Machine ids are built from these hashes: a change would change every id issued.
            Assert.Equal(1493338014, LicensingInternals.Static("AntiDebugging.Fnv1aHash", "ComputeHash", new byte[0]));
            Assert.Equal(-649420593, LicensingInternals.Static("AntiDebugging.Fnv1aHash", "ComputeHash", Encoding.ASCII.GetBytes("a")));
        }

        [Fact]
        public void SecureStringsReadBackAndHashAlike()
        {
            var secret = new SecureString();
            foreach (var c in "pässw0rd") secret.AppendChar(c);

            Assert.Equal("pässw0rd", LicensingInternals.Static("AntiDebugging.SecureStringExtensions", "ToPlainString", secret));
            Assert.Equal("pässw0rd", LicensingInternals.Static("Cyvaza.Licensing.SecureStringExtensions", "ToStringInsecure", secret));
            Assert.Equal(-651993302, LicensingInternals.Static("AntiDebugging.SecureStringExtensions", "ComputeHash", secret));
            Assert.Equal(-651993302, LicensingInternals.Static("Cyvaza.Licensing.SecureStringExtensions", "SecureGetHashCode", secret));
            Assert.Null(LicensingInternals.Static("AntiDebugging.SecureStringExtensions", "ToPlainString", new object[] { null }));
        }
    }
}
