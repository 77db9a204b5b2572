/*
 * Supplies MSAL with one HttpClient, built once in the constructor and returned by every
 * GetHttpClient call, sent through a proxy when a proxy server is given.
 */
using System.Net;
using System.Net.Http;
using Microsoft.Identity.Client;

namespace BelveNex.Triggers.Email.Clients
{
    internal class CustomMSALHttpClientFactory : IMsalHttpClientFactory
    {
        private readonly HttpClient _httpClient;

        public CustomMSALHttpClientFactory(string proxyServer, int proxyPort, string proxyUsername, string proxyPassword)
        {
            // A null or empty server means no proxy. Credentials are attached only when both the
            // user name and the password are non-empty, so a user name alone gives an
            // unauthenticated proxy.
            if (!string.IsNullOrEmpty(proxyServer))
            {
                var proxy = new WebProxy(proxyServer, proxyPort);
                if (!string.IsNullOrEmpty(proxyUsername) && !string.IsNullOrEmpty(proxyPassword))
                {
                    proxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
                }

                var handler = new HttpClientHandler
                {
                    Proxy = proxy,
                    UseProxy = true
                };

                _httpClient = new HttpClient(handler);
            }
            else
            {
                _httpClient = new HttpClient();
            }
        }

        public HttpClient GetHttpClient()
        {
            return _httpClient;
        }
    }
}
