/*
 * Prepares an HttpWebRequest before it is sent: it gives any proxy the current security context's
 * default credentials, then applies basic authorization from the given credential.
 */
using System;
using System.Net;
using System.Net.Http;
using Cyvaza.Licensing.Config;

namespace Cyvaza.Licensing {
    internal static class WebRequestConfiguration {

        public static HttpWebRequest Configure(NetworkCredential credential, HttpWebRequest request) {
            if (request == null) {
                throw new ArgumentNullException("request");
            }

            ConfigureProxy(request);
            // Runs after the proxy setup; request must be non-null, but the credential is passed
            // on without a check here.
            AntiDebugging.OAuth2Credentials.ApplyBasicAuthorization(credential, request);

            return request;
        }

        static void ConfigureProxy(HttpWebRequest request) {
            // authenticate against the proxy with the current user's credentials
            if (request.Proxy != null) {
                // Only set when a proxy is present; requests without one get no proxy credentials.
                request.Proxy.Credentials = CredentialCache.DefaultCredentials;
            }
        }
    }
}
