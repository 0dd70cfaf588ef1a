/*
 * Sets process-wide HTTPS rules once: TLS 1.1 and 1.2 are added to the allowed protocols, SSL 3.0
 * is removed, and a server certificate callback is attached. The callback accepts any certificate
 * with no policy errors. Otherwise it logs a warning and accepts only a host-name mismatch, on a
 * certificate with one of two listed subjects, when the request host is one of the three
 * configured licensing hosts. Initialize may be called many times and from several threads; a flag
 * checked before and inside a lock makes every call after the first do nothing.
 */
using System.Linq;
using System.Net;

namespace AntiDebugging {
    static class TlsSetup {
        /// <summary>
        /// Set last, inside the lock, after both settings are applied; the unlocked check lets
        /// later calls skip the lock.
        /// </summary>
        private static bool _isInited;
        private static readonly object _syncObj = new object();

        public static void Initialize() {
            if (_isInited) {
                return;
            }

            lock (_syncObj) {
                // Two threads can both pass the first check; without this second one the callback
                // would be attached twice.
                if (_isInited) {
                    return;
                }

                var logger = NLog.LogManager.GetLogger(typeof(TlsSetup).FullName);

                // Enable TLS 1.1 and 1.2 and disable SSL 3.0 for secure connection.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // The |= and &= change only these bits, so other protocols that were already
                // enabled stay enabled.
                ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Ssl3;

                // The += adds to callbacks already registered instead of replacing them.
                ServicePointManager.ServerCertificateValidationCallback +=
                    (sender, certificate, chain, sslPolicyErrors) => {
                        if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None) {
                            return true;
                        }

                        string subject = certificate.Subject;
                        if (logger.IsWarnEnabled) {
                            logger.Warn("Could not validate certificate: {0}. ssl errors: {1}", subject, sslPolicyErrors);
                        }

                        // The vendor's certificate is let past a host-name mismatch only on the
                        // licensing hosts this program is set to reach, never on other hosts.
                        var config = Cyvaza.Licensing.Config.LicensingConfig.Current();
                        // Host is null when the sender is not a WebRequest, so no configured host
                        // can match and the certificate is refused.
                        var host = (sender as WebRequest)?.RequestUri.Host;
                        // Example: errors equal to RemoteCertificateNameMismatch alone, a listed
                        // subject, and a request host that equals a configured URL's host ignoring
                        // case give true. A mismatch combined with a chain error is a different
                        // flags value, so it fails this equality.
                        bool ok = sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch &&
                            (null != subject && (subject == "CN=*.licensing-vendor.example" || subject.StartsWith("CN=Example Vendor"))) &&
                            new[] { config.LicenseServiceUrl, config.LicenseWebUrl, config.IdServerOAuth2TokenEndpoint }
                                .Any(url => url != null && string.Equals(url.Host, host, System.StringComparison.OrdinalIgnoreCase));
                        if (!ok) {
                            if (logger.IsErrorEnabled) {
                                logger.Error("Since certificate subject is {0}, closing connection", subject);
                            }
                        }

                        return ok;
                    };

                _isInited = true;
            }
        }
    }
}
