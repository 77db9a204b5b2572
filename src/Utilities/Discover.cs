/*
 * Makes TLS trust decisions for mail connections and finds Exchange Web Services endpoints.
 * Verifier answers Rebex certificate checks, either accepting everything or turning chain
 * validation failures into an acceptance code. Discover runs EWS Autodiscover for a construct,
 * writes the found URL and Exchange version back onto that construct, and caches them under the
 * current user's registry key, with its own server-certificate and redirect checks in force during
 * the lookup.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Win32;
using Rebex.Net;
using Rebex.Security.Certificates;
using BelveNex.Constructs.v11;
using BelveNex.Utilities.v11;

namespace BelveNex.Triggers.Email.Utilities
{
    /// <summary>
    /// Rebex certificate verifier; a true constructor flag makes Verify accept any server
    /// certificate without validating the chain.
    /// </summary>
    public class Verifier : ICertificateVerifier
    {
        private readonly bool _acceptCert;
        public Verifier(bool accept)
        {
            _acceptCert = accept;
        }

        public TlsCertificateAcceptance Verify(TlsSocket socket, string commonName, Rebex.Security.Certificates.CertificateChain certificateChain)
        {
           
            if (_acceptCert)
                return TlsCertificateAcceptance.Accept;
            // perform standard validation
            var validationResult = certificateChain.Validate(commonName, ValidationOptions.None);
            if (validationResult.Valid)
                return TlsCertificateAcceptance.Accept;
            // Status is a flag set tested in a fixed order where the first hit wins: a chain both
            // outside its validity period and revoked reports Expired.
            if ((validationResult.Status & ValidationStatus.TimeNotValid) != 0)
                return TlsCertificateAcceptance.Expired;
            if ((validationResult.Status & ValidationStatus.Revoked) != 0)
                return TlsCertificateAcceptance.Revoked;
            if ((validationResult.Status & (ValidationStatus.UnknownCA | ValidationStatus.RootNotTrusted | ValidationStatus.IncompleteChain)) != 0)
                return TlsCertificateAcceptance.UnknownAuthority;
            if ((validationResult.Status & (ValidationStatus.Expired | ValidationStatus.UnknownError)) != 0)
                return TlsCertificateAcceptance.Other;
            // Any failure whose flags none of the tests above caught ends up as Bad.
            return TlsCertificateAcceptance.Bad;
        }
    }

    public class Discover
    {
        /// <summary>
        /// Finds the EWS address and Exchange version for the construct's mailbox through
        /// Autodiscover and saves them under the current user's registry key. Only the failure to
        /// locate the Autodiscover service is swallowed, so the caller must read ExternalEWSUrl to find
        /// out whether discovery worked; any other failure is thrown.
        /// </summary>
        public static void AutoDiscoverEWSUrl(EmailConstruct emailConstruct)
        {
            // Logs each discovery attempt at Warning level before any network work.
            StringManager.GuardedWriteToEventLog("Belvenex Email Trigger", "Auto discovering email server info", EventLogEntryType.Warning);
            // Sets the process-wide ServicePointManager callback, so later HTTPS requests
            // elsewhere in the process are also held to certificates with no SSL policy errors.
            ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallBack;
            try
            {
                // An AuthenticationType of "default" in any case uses the logged-on Windows
                // identity; anything else, including null or blank, sends UserName and Password,
                // adding DomainName only when it is non-empty.
                var service = new ExchangeService();
                //Overidding the default authentication specification of Exchnage Web Services
                if (!string.IsNullOrWhiteSpace(emailConstruct.AuthenticationType) && emailConstruct.AuthenticationType.Equals("default", StringComparison.OrdinalIgnoreCase))
                {
                    service.UseDefaultCredentials = true;
                }
                else
                {
                    //EWS with domain
                    if (String.IsNullOrEmpty(emailConstruct.DomainName))
                        service.Credentials = new WebCredentials(emailConstruct.UserName, emailConstruct.Password);
                    else
                        service.Credentials = new WebCredentials(emailConstruct.UserName, emailConstruct.Password, emailConstruct.DomainName);
                }
                // With Impersonate set, requests act as the mailbox named by EmailAddress.
                if (emailConstruct.Impersonate)
                    service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, emailConstruct.EmailAddress);
                // Redirects are followed only where RedirectionUrlValidationCallback approves,
                // which means absolute HTTPS URLs.
                service.AutodiscoverUrl(emailConstruct.EmailAddress, RedirectionUrlValidationCallback);
                if (service.Url != null)
                {
                    emailConstruct.ExternalEWSUrl = service.Url.ToString();
                    // ExchangeVersion changes only when ServerInfo came back; otherwise it keeps
                    // its earlier value.
                    if (service.ServerInfo != null)
                    {
                        // Maps major/minor to an EWS enum name: 15 gives Exchange2013, 14.1
                        // Exchange2010_SP1, 14.0 Exchange2010, any other 14.x such as 14.3
                        // Exchange2010_SP2, and every other major, older or newer,
                        // Exchange2007_SP1.
                        switch (service.ServerInfo.MajorVersion)
                        {
                            case 15:
                                emailConstruct.ExchangeVersion = ExchangeVersion.Exchange2013.ToString();
                                break;
                            case 14:
                                if (service.ServerInfo.MinorVersion == 1)
                                    emailConstruct.ExchangeVersion = ExchangeVersion.Exchange2010_SP1.ToString();
                                else if (service.ServerInfo.MinorVersion == 0)
                                    emailConstruct.ExchangeVersion = ExchangeVersion.Exchange2010.ToString();
                                else
                                    emailConstruct.ExchangeVersion = ExchangeVersion.Exchange2010_SP2.ToString();
                                break;
                            default:
                                emailConstruct.ExchangeVersion = ExchangeVersion.Exchange2007_SP1.ToString();
                                break;
                        }
                    }
                }

                // The construct's field is tested, not service.Url, so a URL the construct already
                // held is saved even when discovery found none.
                if (!string.IsNullOrWhiteSpace(emailConstruct.ExternalEWSUrl))
                {
                    RegistryKey belvenexKey = null;
                    try
                    {
                        // Opens the key writable, or creates it with read-write access when it
                        // doesn't exist yet.
                        belvenexKey = Registry.CurrentUser.OpenSubKey(@"Software\Belvenex\Belvenex 2022\Triggers\EmailTrigger", true) ??
                            Registry.CurrentUser.CreateSubKey(@"Software\Belvenex\Belvenex 2022\Triggers\EmailTrigger", RegistryKeyPermissionCheck.ReadWriteSubTree);
                        // One value per mailbox, named by its address and holding
                        // "<address>|<url>|Exchange2013" for example; a null version leaves the
                        // last field empty.
                        var data = string.Format("{0}|{1}|{2}", emailConstruct.EmailAddress, emailConstruct.ExternalEWSUrl, emailConstruct.ExchangeVersion ?? string.Empty);
                        belvenexKey.SetValue(emailConstruct.EmailAddress, data);
                    }
                    finally
                    {
                        // Closed in finally so the handle is released even when SetValue throws.
                        if (belvenexKey != null)
                            belvenexKey.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                //if Internal URL is available then Exchange server always returns "the autodiscover service couldn't be located" exception 
                // as the EWS index page is not indexed by Exchange Autodiscover service
                if ((string.IsNullOrEmpty(ex.Message) ? string.Empty : ex.Message.ToLower()).Contains("the autodiscover service couldn't be located"))
                {
                    // The message is lower-cased before the test because the phrase is stored in
                    // lower case.
                    return;
                }
                throw;
            }
        }


        /// <summary>
        /// Name mismatches, untrusted chains and any other SslPolicyErrors flag all refuse the
        /// connection.
        /// </summary>
        private static bool CertificateValidationCallBack(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        private static bool RedirectionUrlValidationCallback(string redirectionUrl)
        {
            Uri redirectionUri;
            return Uri.TryCreate(redirectionUrl, UriKind.Absolute, out redirectionUri)
                && string.Equals(redirectionUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }
    }
}
