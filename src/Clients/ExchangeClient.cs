/*
 * Reads mail for a trigger from an Exchange mailbox through EWS. Connect builds the
 * ExchangeService either for Exchange Online, with an app-only OAuth token and impersonation, or
 * for an on-premises server. For on-premises servers the endpoint comes from autodiscovery, from a
 * per-user registry entry, or from a URL built from the server name; a built URL that fails its
 * check is retried once through autodiscovery. GetAllMessages must follow Connect. It resolves the
 * folder path, which also chooses whether dates are matched on sent or received time, then pages
 * through that folder with a server-side search filter. Each hit is then bound and checked locally
 * against the From, To, CC, body and attachment filters, and matches come back as small
 * dictionaries.
 */
using BelveNex.Constructs.v11;
using BelveNex.Resources.Triggers.Email;
using BelveNex.Triggers.Email.Core;
using BelveNex.Triggers.Email.Enums;
using BelveNex.Triggers.Email.Utilities;
using BelveNex.Utilities.v11;
using Independentsoft.Webdav.Exchange;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Identity.Client;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace BelveNex.Triggers.Email.Clients
{
    /// <summary>
    /// EWS implementation of IGetEmail driven entirely by one EmailConstruct. Connect assigns
    /// Service and may write the resolved endpoint back into the construct; every other public
    /// method uses that Service, so Connect has to be called first.
    /// </summary>
    public class ExchangeClient : IGetEmail
    {
        /// <summary>
        /// Records where the current endpoint came from. Connect reads it to decide what to do
        /// next, and TestServiceInitialization reads it to decide whether a failed check may be
        /// retried. The field keeps its value across Connect calls on the same instance.
        /// </summary>
        private enum ConnectionSource
        {
            Undefined = 0,       //no endpoint information exists
            PerpetualAutoDiscovery = 1, //perform autodiscovery on every connection
            ManualConstruction = 2,     // connect via manually constructed endpoint
            InitialAutoDiscovery = 3,   // connect via autodiscovery
            /// <summary>
            /// Endpoint URL and version were read from the per-user registry entry that an earlier
            /// successful manual connection saved.
            /// </summary>
            Registry = 4,

        }

        /// <summary>
        /// Number of items requested per FindItems page; GetAllMessages advances its offset by this
        /// amount.
        /// </summary>
        const int PageSize = 20;
        readonly EmailConstruct _emailConstruct;
        private ExchangeService Service { get; set; }
        /// <summary>
        /// Exact format for the LastChecked filter value: month/day/year, a 12-hour clock with
        /// milliseconds, and an AM/PM designator, parsed with the invariant culture.
        /// </summary>
        private string DATE_FORMAT = "MM/dd/yyyy hh:mm:ss.fff tt";
        /// <summary>
        /// Starts Undefined and advances only inside Connect. For example, after a manual
        /// connection succeeds the field stays ManualConstruction, so a later Connect on the same
        /// instance goes straight to the autodiscovery branch.
        /// </summary>
        private ConnectionSource _ConnectionSource = ConnectionSource.Undefined;
        /// <summary>
        /// Date property that all Date, Time and LastChecked filters compare against.
        /// GetFolderIdFromPath switches it to DateTimeSent for the sent items folder, so it must
        /// run before GetSearchFilter.
        /// </summary>
        private PropertyDefinition m_DateToScan = ItemSchema.DateTimeReceived;
        /// <summary>
        /// Source name used when a slow FindItems call is written to the event log.
        /// </summary>
        private string EventLogSource = "Belvenex Email Trigger";

        public ExchangeClient(EmailConstruct emailConstruct)
        {
            _emailConstruct = emailConstruct;
        }

        /// <summary>
        /// Loops until TestServiceInitialization reports success. Only a manually built on-premises
        /// URL can return false, and that sets up one more pass through autodiscovery. Every other
        /// failure leaves through an exception, either from the test or from autodiscovery finding
        /// no URL.
        /// </summary>
        public void Connect()
        {
            bool result = false;

            while (result == false)
            {
                // Exchange Online path: fixed Office 365 EWS URL, credentials from a
                // client-credentials token, and access to the mailbox always through impersonation
                // of EmailAddress.
                if(_emailConstruct.ProtocolType == GetEmailProtocol.EWSOnline)
                {
                    Service = new ExchangeService()
                    {
                        Url = new Uri("https://outlook.office365.com/EWS/Exchange.asmx"),
                        Credentials = new OAuthCredentials(GetOAuthAccessToken()),
                        ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, _emailConstruct.EmailAddress)
                    };
                    // Both headers name the impersonated mailbox on every request this service
                    // sends.
                    Service.HttpHeaders.Add("X-AnchorMailbox", _emailConstruct.EmailAddress);
                    Service.HttpHeaders.Add("X-PublicFolderMailbox", _emailConstruct.EmailAddress);

                    if (_emailConstruct.ProxyType != ProxyType.None)
                    {
                        // int.Parse throws here if ProxyPort is empty or not numeric, whereas
                        // GetOAuthAccessToken's TryParse falls back to 0 for the same value.
                        WebProxy proxy = new WebProxy(_emailConstruct.ProxyServer, int.Parse(_emailConstruct.ProxyPort));
                        if (!string.IsNullOrEmpty(_emailConstruct.ProxyUserName) && !string.IsNullOrEmpty(_emailConstruct.ProxyPassword))
                        {
                            proxy.Credentials = new NetworkCredential(_emailConstruct.ProxyUserName, _emailConstruct.ProxyPassword);
                        }
                        Service.WebProxy = proxy;
                    }
                                       

                    // _ConnectionSource is still Undefined on this path, so a failing test throws
                    // instead of returning false and the loop runs at most once.
                    result = TestServiceInitialization();
                }
                else
                {
                    // With autodiscovery requested, it runs on every call and a failing test
                    // throws, because the source is not ManualConstruction.
                    if (_emailConstruct.UseAutoDiscovery)
                    {
                        _ConnectionSource = ConnectionSource.PerpetualAutoDiscovery;
                        Discover.AutoDiscoverEWSUrl(_emailConstruct);

                        if (string.IsNullOrWhiteSpace(_emailConstruct.ExternalEWSUrl))
                            throw new Exception(R.ErrorAutoDiscoveryFailed1);
                    }
                    else
                    {
                        #region Determine How to build Endpoint
                        RegistryKey triggerDataKey = null;

                        try
                        {
                            // Opens the key writable, creating it under HKCU if absent, because
                            // the same key is written after a successful manual connection.
                            triggerDataKey = Registry.CurrentUser.OpenSubKey("Software\\Belvenex\\Belvenex 2022\\Triggers\\EmailTrigger", true) ??
                                        Registry.CurrentUser.CreateSubKey("Software\\Belvenex\\Belvenex 2022\\Triggers\\EmailTrigger", RegistryKeyPermissionCheck.ReadWriteSubTree);

                            // Values are keyed by mailbox address, so one user profile can hold
                            // endpoints for several mailboxes.
                            string value = (string)triggerDataKey.GetValue(_emailConstruct.EmailAddress);
                            if (triggerDataKey != null && value != null)
                            {
                                // Stored format is address|url|version, as written further down;
                                // only the URL and version parts are used. A value that splits
                                // into any count other than three is ignored, and the construct's
                                // own URL is kept.
                                string[] regValue = value.Split('|');
                                if (regValue.Length == 3)
                                {
                                    _emailConstruct.ExternalEWSUrl = regValue[1];
                                    _emailConstruct.ExchangeVersion = regValue[2];
                                }
                            }
                        }
                        finally
                        {
                            if(triggerDataKey != null)
                                triggerDataKey.Close();
                        }

                        // First pass: an empty URL leads to building one from the server name,
                        // otherwise the URL (from the registry or the construct) is used as is.
                        // Second pass after a failed manual URL: switch to autodiscovery.
                        if (_ConnectionSource == ConnectionSource.Undefined)
                        {
                            if (string.IsNullOrWhiteSpace(_emailConstruct.ExternalEWSUrl))
                            {
                                _emailConstruct.ExternalEWSUrl = _emailConstruct.HttpProtocol.ToString().ToLower() + "://" + _emailConstruct.Server + "/ews/exchange.asmx";
                                // Clearing the version makes the code below use the parameterless
                                // ExchangeService constructor, so the library's default version
                                // applies.
                                _emailConstruct.ExchangeVersion = string.Empty;
                                _ConnectionSource = ConnectionSource.ManualConstruction;
                            }
                            else
                            {
                                _ConnectionSource = ConnectionSource.Registry;
                            }
                        }
                        else if (_ConnectionSource == ConnectionSource.ManualConstruction)
                        {
                            _ConnectionSource = ConnectionSource.InitialAutoDiscovery;
                            // Any URL read from the registry on this pass is overwritten by the
                            // discovered one. A test failure after this throws, because the source
                            // is no longer ManualConstruction.
                            Discover.AutoDiscoverEWSUrl(_emailConstruct);

                            if (string.IsNullOrWhiteSpace(_emailConstruct.ExternalEWSUrl))
                                throw new Exception(R.ErrorAutoDiscoveryFailed1);

                        }
                        #endregion
                    }

                    // ServerCertificateValidationCallback is a static, process-wide setting. The
                    // delegate captures this instance, so the construct of the client that
                    // connected last decides for every request that goes through
                    // ServicePointManager.
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CertificateValidationCallBack);

                    if (string.IsNullOrEmpty(_emailConstruct.ExchangeVersion))
                    {
                        Service = new ExchangeService();
                    }
                    else
                    {
                        // Enum.Parse is case-sensitive here and throws for a version string that
                        // is not an ExchangeVersion name.
                        ExchangeVersion version = (ExchangeVersion)Enum.Parse(typeof(ExchangeVersion), _emailConstruct.ExchangeVersion);
                        Service = new ExchangeService(version);
                    }

                    // Only the text default, in any case, selects the process's own Windows
                    // credentials; any other value, including empty, uses the user name and
                    // password, with the domain when one is given.
                    if (!string.IsNullOrWhiteSpace(_emailConstruct.AuthenticationType) && _emailConstruct.AuthenticationType.Equals("default", StringComparison.OrdinalIgnoreCase))
                    {
                        Service.UseDefaultCredentials = true;
                    }
                    else
                    { 
                        Service.Credentials = string.IsNullOrEmpty(_emailConstruct.DomainName) ?
                            new WebCredentials(_emailConstruct.UserName, _emailConstruct.Password) :
                            new WebCredentials(_emailConstruct.UserName, _emailConstruct.Password, _emailConstruct.DomainName);
                    }

                    // Unlike the Online path, impersonation on-premises only happens when the
                    // construct asks for it.
                    if (_emailConstruct.Impersonate)
                        Service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, _emailConstruct.EmailAddress);

                    Service.Url = new Uri(_emailConstruct.ExternalEWSUrl);

                    if (!string.IsNullOrWhiteSpace(_emailConstruct.UserAgent))
                        Service.UserAgent = _emailConstruct.UserAgent;

                    if (_emailConstruct.ProxyType != ProxyType.None)
                    {
                        WebProxy proxy = new WebProxy(_emailConstruct.ProxyServer, int.Parse(_emailConstruct.ProxyPort));
                        if (!string.IsNullOrEmpty(_emailConstruct.ProxyUserName) && !string.IsNullOrEmpty(_emailConstruct.ProxyPassword))
                        {
                            proxy.Credentials = new NetworkCredential(_emailConstruct.ProxyUserName, _emailConstruct.ProxyPassword);
                        }
                        Service.WebProxy = proxy;
                    }

                    // For a ManualConstruction source a failure returns false and the while loop
                    // runs again through autodiscovery; for other sources the test throws.
                    result = TestServiceInitialization();

                    // Only a built URL that worked is saved, so the next Connect on a new instance
                    // finds it in the registry and takes the Registry source instead of rebuilding
                    // it.
                    if (result && _ConnectionSource == ConnectionSource.ManualConstruction)
                    {
                        RegistryKey triggerDataKey = null;

                        try
                        {
                            triggerDataKey = Registry.CurrentUser.OpenSubKey("Software\\Belvenex\\Belvenex 2022\\Triggers\\EmailTrigger", true) ??
                                Registry.CurrentUser.CreateSubKey("Software\\Belvenex\\Belvenex 2022\\Triggers\\EmailTrigger", RegistryKeyPermissionCheck.ReadWriteSubTree);

                            // Writes the three-part value that the registry read splits on a pipe;
                            // a null version is stored as an empty third part.
                            string data = _emailConstruct.EmailAddress + "|" + _emailConstruct.ExternalEWSUrl + "|" + (_emailConstruct.ExchangeVersion ?? string.Empty);

                            triggerDataKey.SetValue(_emailConstruct.EmailAddress, data);
                        }
                        finally
                        {
                            if(triggerDataKey != null)
                                triggerDataKey.Close();
                        }
                    }
                }
            }
        }

        // Returns a list of emails dictionaryC
        public List<IDictionary<string, object>> GetAllMessages(List<EmailFilter> emailFilters)
        {
            // Collects one dictionary per message that passes both the server search and every
            // local filter, across all pages.
            var messageList = new List<IDictionary<string, object>>();
            // Define PropertySet to retrieve emails. 
            var propertyCollectionBase = new List<PropertyDefinitionBase>
            { ItemSchema.InternetMessageHeaders,
                 EmailMessageSchema.From,
                 ItemSchema.Subject,
                 EmailMessageSchema.CcRecipients,
                 EmailMessageSchema.ToRecipients,
                 ItemSchema.DateTimeReceived,
                 EmailMessageSchema.InternetMessageId,
                 ItemSchema.Body,
                 ItemSchema.Attachments,
                 ItemSchema.HasAttachments,
                 new ExtendedPropertyDefinition(0x1013, MapiPropertyType.Binary)
             };


            // Full property set used for binding. The text body type means the body filters below
            // compare plain text rather than HTML.
            var propertySetAll = new PropertySet(propertyCollectionBase.ToArray())
            {
                RequestedBodyType = BodyType.Text
            };

            // Same set without Attachments, used only when binding with the full set throws. The
            // Where compares references, which works because both lists hold the same static
            // ItemSchema.Attachments instance.
            var propertySetNoAttachments = new PropertySet(propertyCollectionBase.Where(p => p != ItemSchema.Attachments).ToArray())
            {
                RequestedBodyType = BodyType.Text
            };

            // Get the folder id from path
            var folderId = GetFolderIdFromPath(_emailConstruct.CurrentFolder);

            int offset = 0;

            bool moreFolders = true;

            // Pages by offset: with 45 matching items, pages start at 0, 20 and 40, and the third
            // page reports MoreAvailable false, which ends the loop.
            while (moreFolders)
            {
                // The search returns only ids, plus sent time, sorted newest received first; full
                // properties come from the per-item Bind below.
                ItemView view = new ItemView(PageSize, offset)
                {
                    PropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.DateTimeSent)
                };
                view.OrderBy.Add(ItemSchema.DateTimeReceived, SortDirection.Descending);
                FindItemsResults<Item> findResults = null;

                #region Query Email
                var startTime = DateTime.Now;
                // With no filters the whole folder is listed; otherwise the server narrows items
                // first. The search filter is rebuilt for each page from the same filters.
                if(!emailFilters.Any())
                { 
                    findResults = Service.FindItems(folderId, view);
                }
                else
                {
                    var searchFilter = GetSearchFilter(emailFilters);
                    findResults = Service.FindItems(folderId, searchFilter, view);
                }
                var endTime = DateTime.Now;

                // A query that takes longer than ten seconds is recorded as an Error event with
                // its start and end times; the results are still used.
                if(endTime - startTime > new TimeSpan(0,0,10))
                {
                    var str = $"Started email query at: {startTime}\r\nResults returned at: {endTime}\r\n";
                    StringManager.GuardedWriteToEventLog(EventLogSource, str, EventLogEntryType.Error);
                }

                #endregion


                #region Filter Emails from Found Items
                foreach (var item in findResults.Items)
                {
                    EmailMessage message = null;

                    try
                    {
                        // If the fallback Bind without attachments also throws, that exception
                        // ends GetAllMessages.
                        message = EmailMessage.Bind(Service, item.Id, propertySetAll);
                    }
                    catch
                    {
                        // Without this, some messages return invalid change key errors, even if new messages always have valid change keys.
                        // It seems like the body/size of the email was the problem
                        message = EmailMessage.Bind(Service, item.Id, propertySetNoAttachments);
                    }

                    // All five checks must pass; each one returns true when no filter targets its
                    // field, so an empty filter list accepts every bound message.
                    if (Utility.IsEmailMessageMatchAttachments(message, emailFilters) &&
                            IsEmailMessageMatchFrom(message, emailFilters) &&
                            IsEmailMessageMatchTo(message, emailFilters) &&
                            IsEmailMessageMatchCC(message, emailFilters) &&
                            IsEmailMessageMatchBody(message, emailFilters))
                    {
                        // SequenceNumber holds the EWS unique id; From and To hold the EWS address
                        // objects as they are, not strings.
                        Dictionary<string, object> dict = new Dictionary<string, object>()
                        {
                            {"SequenceNumber", message.Id.UniqueId },
                            {EmailFilterEnum.From.ToString(), message.From },
                            {EmailFilterEnum.To.ToString(), message.ToRecipients },
                            {EmailFilterEnum.Subject.ToString(), message.Subject },
                            {"InternetMessageId", message.InternetMessageId }
                        };
                        messageList.Add(dict);
                    }
                }
                #endregion

                if (findResults.MoreAvailable == false)
                {
                    moreFolders = false;
                }

                // The offset only grows when another page exists, so offset is the last page's
                // start when the loop ends.
                if (moreFolders)
                {
                    offset += PageSize;
                }
            }

            return messageList;
        }

        /// <summary>
        /// Disconnects from Exchange server
        /// </summary>
        public void Disconnect()
        {
            //no need to close exchange connection
        }

        /// <summary>
        /// Gets an app-only token through MSAL's client-credentials flow for the tenant, with the
        /// .default scope for Exchange Online. The proxy settings are always passed to the HTTP
        /// client factory, with a port of 0 when ProxyPort does not parse.
        /// </summary>
        private string GetOAuthAccessToken()
        {
            int.TryParse(_emailConstruct.ProxyPort, out int proxyPort);

            string[] scopes = { "https://outlook.office.com/.default" };

            var app = ConfidentialClientApplicationBuilder
                .Create(_emailConstruct.ClientId)
                .WithAuthority(AzureCloudInstance.AzurePublic, _emailConstruct.TenantId)
                .WithClientSecret(_emailConstruct.ClientSecret)
                .WithHttpClientFactory(new CustomMSALHttpClientFactory(_emailConstruct.ProxyServer, proxyPort, _emailConstruct.ProxyUserName, _emailConstruct.ProxyPassword))
                .Build();


            try
            {
                // Blocks on the async call because Connect and RefreshOAuthToken are synchronous.
                var result = app.AcquireTokenForClient(scopes).ExecuteAsync().GetAwaiter().GetResult();
                return result.AccessToken;
            }
            catch (MsalException ex)
            {
                // MsalException is caught before the general handler because it derives from
                // Exception. Both handlers rethrow a plain Exception carrying only the message, so
                // the original type and stack are not kept.
                throw new Exception("Error acquiring access token: " + ex.Message);
            }
            catch (Exception ex)
            {
                throw new Exception("Unexpected error: " + ex.Message);
            }
        }

        /// <summary>
        /// Counts the service as ready when reading its TimeZone property does not throw. The
        /// outcome of a failure depends on _ConnectionSource.
        /// </summary>
        private bool TestServiceInitialization()
        {
            try
            {
                var tz = Service.TimeZone;
                return true;
            }
            catch
            {
                // Only a manually built endpoint has another source to try, autodiscovery; any
                // other endpoint that fails ends Connect with the service's error.
                if (_ConnectionSource != ConnectionSource.ManualConstruction)
                    throw;
                return false;
            }
        }

        private bool CertificateValidationCallBack(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Servers with certificates of their own are accepted only when the construct asks for it.
            if (_emailConstruct.IgnoreServerCertificate)
                return true;

            // Otherwise the platform's validation result decides: only a valid, signed certificate is accepted.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Each From filter is ANDed into the result. Contains and NotContains compare lowercased
        /// address and display name; Equal and NotEqual use case-sensitive ordinal equality.
        /// Expression and any other operator leave the result unchanged, and an operator name that
        /// is not a CompareOperator makes Enum.Parse throw.
        /// </summary>
        private bool IsEmailMessageMatchFrom(EmailMessage message, List<EmailFilter> emailFilters)
        {
            bool isMatch = true;
            foreach (var filter in emailFilters.Where(f => f.FieldName == EmailFilterEnum.From.ToString()))
            {
                var Operator = (CompareOperator)Enum.Parse(typeof(CompareOperator), filter.Operator);
                string value = filter.FieldValue;
                switch (Operator)
                {
                    case CompareOperator.Contains:
                        isMatch &= message.From.Address.ToLower().Contains(value.ToLower()) ||
                                           message.From.Name.ToLower().Contains(value.ToLower());
                        break;
                    case CompareOperator.NotContains:
                        // NotContains needs both address and name to lack the value, so a sender
                        // whose name alone contains it is rejected.
                        isMatch &= !message.From.Address.ToLower().Contains(value.ToLower()) &&
                                           !message.From.Name.ToLower().Contains(value.ToLower());
                        break;
                    case CompareOperator.Equal:
                        isMatch &= message.From.Address.Equals(value) || message.From.Name.Equals(value);
                        break;
                    case CompareOperator.NotEqual:
                        isMatch &= !message.From.Address.Equals(value) && !message.From.Name.Equals(value);
                        break;
                    case CompareOperator.Expression:
                        //not implemented
                        break;
                    default:
                        break;
                }
            }
            return isMatch;
        }

        /// <summary>
        /// Contains and Equal pass if any To recipient matches by address or name. NotContains and
        /// NotEqual require all recipients to miss. With no To recipients, the negative operators
        /// pass only when the filter value is not blank. For example, NotContains bob on a message
        /// with no recipients is true, but with an empty value it is false.
        /// </summary>
        private bool IsEmailMessageMatchTo(EmailMessage message, List<EmailFilter> emailFilters)
        {
            bool isMatch = true;
            foreach (var filter in emailFilters.Where(f => f.FieldName == EmailFilterEnum.To.ToString()))
            {
                var Operator = (CompareOperator)Enum.Parse(typeof(CompareOperator), filter.Operator);
                string value = filter.FieldValue;
                switch (Operator)
                {
                    case CompareOperator.Contains:
                        isMatch &= message.ToRecipients.Any(x =>
                                           x.Address.ToLower().Contains(value.ToLower()) ||
                                           x.Name.ToLower().Contains(value.ToLower()));
                        break;
                    case CompareOperator.NotContains:
                        // All() on an empty list would be true, so the empty case is decided
                        // separately by whether the value has any text.
                        if (message.ToRecipients.Count == 0)
                            isMatch &= !string.IsNullOrWhiteSpace(value);
                        else
                            isMatch &= message.ToRecipients.All(x =>
                                           !x.Address.ToLower().Contains(value.ToLower()) &&
                                           !x.Name.ToLower().Contains(value.ToLower()));
                        break;
                    case CompareOperator.Equal:
                        isMatch &= message.ToRecipients.Any(x =>
                                           x.Address.Equals(value) ||
                                           x.Name.Equals(value));
                        break;
                    case CompareOperator.NotEqual:
                        if (message.ToRecipients.Count == 0)
                            isMatch &= !string.IsNullOrWhiteSpace(value);
                        else
                            isMatch &= message.ToRecipients.All(x =>
                                           !x.Address.Equals(value) &&
                                           !x.Name.Equals(value));
                        break;
                    case CompareOperator.Expression:
                        //not implemented
                        break;
                    default:
                        break;
                }
            }
            return isMatch;
        }

        /// <summary>
        /// Same rules as the To check, applied to the CC recipients: any recipient for Contains and
        /// Equal, all recipients for the negative forms, and a non-blank value required when the
        /// list is empty.
        /// </summary>
        private bool IsEmailMessageMatchCC(EmailMessage message, List<EmailFilter> emailFilters)
        {
            bool isMatch = true;
            foreach (var filter in emailFilters.Where(f => f.FieldName == EmailFilterEnum.CC.ToString()))
            {
                var Operator = (CompareOperator)Enum.Parse(typeof(CompareOperator), filter.Operator);
                string value = filter.FieldValue;
                switch (Operator)
                {
                    case CompareOperator.Contains:
                        isMatch &= message.CcRecipients.Any(x =>
                                           x.Address.ToLower().Contains(value.ToLower()) ||
                                           x.Name.ToLower().Contains(value.ToLower()));
                        break;
                    case CompareOperator.NotContains:
                        if (message.CcRecipients.Count == 0)
                            isMatch &= !string.IsNullOrWhiteSpace(value);
                        else
                            isMatch &= message.CcRecipients.All(x =>
                                           !x.Address.ToLower().Contains(value.ToLower()) &&
                                           !x.Name.ToLower().Contains(value.ToLower()));
                        break;
                    case CompareOperator.Equal:
                        isMatch &= message.CcRecipients.Any(x =>
                                           x.Address.Equals(value) ||
                                           x.Name.Equals(value));
                        break;
                    case CompareOperator.NotEqual:
                        if (message.CcRecipients.Count == 0)
                            isMatch &= !string.IsNullOrWhiteSpace(value);
                        else
                            isMatch &= message.CcRecipients.All(x =>
                                           !x.Address.Equals(value) &&
                                           !x.Name.Equals(value));
                        break;
                    case CompareOperator.Expression:
                        //not implemented
                        break;
                    default:
                        break;
                }
            }
            return isMatch;
        }

        /// <summary>
        /// Compares against the plain-text body. Contains is case-insensitive. Equal also accepts a
        /// body equal to the value followed by a CRLF, so a body of hello followed by a line break
        /// equals a filter value of hello. NotEqual rejects both forms.
        /// </summary>
        private bool IsEmailMessageMatchBody(EmailMessage message, List<EmailFilter> emailFilters)
        {
            bool isMatch = true;
            foreach (var filter in emailFilters.Where(f => f.FieldName == EmailFilterEnum.Body.ToString()))
            {
                var Operator = (CompareOperator)Enum.Parse(typeof(CompareOperator), filter.Operator);
                string value = filter.FieldValue;
                switch (Operator)
                {
                    case CompareOperator.Contains:
                        isMatch &= message.Body.Text.ToLower().Contains(value.ToLower()) ||
                                            message.Body.Text.ToLower().Contains(value.ToLower() + "\r\n");
                        break;
                    case CompareOperator.NotContains:
                        isMatch &= !message.Body.Text.ToLower().Contains(value.ToLower()) &&
                                            !message.Body.Text.ToLower().Contains(value.ToLower() + "\r\n");
                        break;
                    case CompareOperator.Equal:
                        isMatch &= message.Body.Text.Equals(value) ||
                                            message.Body.Text.Equals(value + "\r\n");
                        break;
                    case CompareOperator.NotEqual:
                        isMatch &= !message.Body.Text.Equals(value) &&
                                            !message.Body.Text.Equals(value + "\r\n");
                        break;
                    case CompareOperator.Expression:
                        //not implemented
                        break;
                    default:
                        break;
                }
            }
            return isMatch;
        }

        /// <summary>
        /// gets folder id from a path
        /// </summary>
        /// <param name="path">Path use a syntax path/path/subpath format like shown below
        /// Folder Alias       -> Actual Folder Name
        /// msgfolderroot      -> Parent Folder (rarely used)
        /// inbox              -> Inbox
        /// outbox             -> Outbox
        /// deleteditems       -> Deleted Items
        /// sentitems          -> Sent Items
        /// drafts             -> Drafts
        /// junkemail          -> Junk Email
        /// searchfolders      -> Search Folders
        /// calendar           -> Calendar
        /// contacts           -> Contacts
        /// notes              -> Notes
        /// journal            -> Journal
        /// tasks              -> Tasks
        /// voicemail          -> Voice Mail
        /// recoverableitems   -> Recoverable Items (or Dumpster)
        /// I.e. a path of drafts/bob would attempt to find a folder named 'bob' within folder 'drafts'.
        /// A path of foo/bin would attempt to find folder bin within foo.
        /// INBOX is any folder with a name of INBOX ignoring case...a custom folder can also be named INBOX directly under the root... and it's ok.
        /// </param>
        /// <returns>Returns the folder id</returns>
        private FolderId GetFolderIdFromPath(string path)
        {
            // Splits on a forward slash only, so a path such as inbox/a/b gives three segments.
            var folders = path.Split(Path.AltDirectorySeparatorChar);
            var alias = folders[0].Replace(" ", "");
            // Spaces are removed only for this test, so Sent Items and sentitems both switch date
            // matching to the sent time for the whole query.
            if (alias.ToLower() == "sentitems")
                m_DateToScan = ItemSchema.DateTimeSent;
            else
                m_DateToScan = ItemSchema.DateTimeReceived;

            FolderId folderId;
            //check if the specified start folder is a well known folder, if so start from there 
            if (Enum.TryParse(folders[0], true, out WellKnownFolderName wellKnownFolderName))
            {
                folderId = wellKnownFolderName;
            }
            else //if not, use the msgfolderroot and find the folder specified
            {
                var msgRoot = Folder.Bind(Service, WellKnownFolderName.MsgFolderRoot);
                folderId = GetChildFolderId(msgRoot.Id, folders[0]);
            }

            //start at 1 because we took care of the root above
            var startFolderId = folderId;
            // Walks one level per remaining segment. For inbox/a/b it finds a under Inbox and then
            // b under a. If a is missing, it returns Inbox itself rather than the deepest folder
            // found.
            for (var i = 0; i < folders.Length - 1; i++)
            {
                var folderToFind = folders[i + 1];
                folderId = GetChildFolderId(folderId, folderToFind);
                if (folderId == null)
                    return startFolderId; // just give up and go to the start folder then.
            }

            return folderId;
        }



        /// <summary>
        /// Gets folder id from parent folder name and child folder name
        /// </summary>
        /// <param name="parent">Folder.Id for parent folder</param>
        /// <param name="child">Name of child folder</param>
        /// <returns>Returns the folder id (Folder.Id)</returns>
        private FolderId GetChildFolderId(FolderId parent, string child)
        {
            // Returns the id of at most one direct child whose display name equals the given name,
            // or null when none matches.
            var view = new FolderView(1)
            {
                PropertySet = new PropertySet(BasePropertySet.IdOnly)
            };

            view.PropertySet.Add(FolderSchema.DisplayName);
            view.Traversal = FolderTraversal.Shallow;
            var searchFilter = new SearchFilter.IsEqualTo(FolderSchema.DisplayName, child);
            var response = Service.FindFolders(parent, searchFilter, view);
            return response.Folders.Select(myFolder => myFolder.Id).FirstOrDefault();
        }

        /// <summary>
        /// Builds one AND of server-side conditions. Expression filters are left out. From, To, CC
        /// and Body parse as EmailFilterEnum but have no case here, so they are checked only
        /// locally. The attachment filters only require HasAttachments on the server, and their
        /// actual comparison happens per message. A field name that is neither LastChecked nor an
        /// EmailFilterEnum name throws.
        /// </summary>
        private SearchFilter GetSearchFilter(List<EmailFilter> emailFilters)
        {
            IList<SearchFilter> propFilters = new List<SearchFilter>();
            foreach (var filter in emailFilters.Where(f => f.Operator != CompareOperator.Expression.ToString()))
            {
                if (filter.FieldName == "LastChecked")
                {
                    // LastChecked keeps only items strictly newer than the stored time, measured
                    // on the sent or received date chosen by the folder.
                    propFilters.Add(new SearchFilter.IsGreaterThan(m_DateToScan,DateTime.ParseExact(filter.FieldValue, DATE_FORMAT, CultureInfo.InvariantCulture)));
                    continue;
                }

                EmailFilterEnum filterType = (EmailFilterEnum)Enum.Parse(typeof(EmailFilterEnum), filter.FieldName);
                CompareOperator Operator = (CompareOperator)Enum.Parse(typeof(CompareOperator), filter.Operator);
                switch (filterType)
                {
                    case EmailFilterEnum.Subject:
                        propFilters.Add(GetBaseSearchFilter(ItemSchema.Subject, Operator, filter.FieldValue));
                        break;
                    case EmailFilterEnum.Date:
                        // .Date cuts the value to midnight, and each operator is mapped onto
                        // whole-day bounds. For day D: Equal means at least D and before D+1;
                        // NotEqual means before D or at least D+1. Less and GreaterOrEqual fall to
                        // the last branch and compare with D itself.
                        DateTime Date = DateTime.Parse(filter.FieldValue, CultureInfo.InvariantCulture).Date;
                        if (Operator == CompareOperator.Equal)
                        {
                            propFilters.Add(new SearchFilter.IsGreaterThanOrEqualTo(m_DateToScan, Date));
                            propFilters.Add(new SearchFilter.IsLessThan(m_DateToScan, Date.AddDays(1)));
                        }
                        else if (Operator == CompareOperator.NotEqual)
                        {
                            var NotEqualPropFilter = new List<SearchFilter>();
                            NotEqualPropFilter.Add(new SearchFilter.IsLessThan(m_DateToScan, Date));
                            NotEqualPropFilter.Add(new SearchFilter.IsGreaterThanOrEqualTo(m_DateToScan, Date.AddDays(1)));
                            // The two outer ranges are wrapped in an OR collection so that they
                            // become a single member of the outer AND.
                            propFilters.Add(new SearchFilter.SearchFilterCollection(LogicalOperator.Or, NotEqualPropFilter.ToArray()));
                        }
                        else if (Operator == CompareOperator.Greater || Operator == CompareOperator.LessOrEqual)
                        {
                            // After the day starts at the next midnight, and up to the day ends there.
                            propFilters.Add(GetBaseSearchFilter(m_DateToScan, Operator == CompareOperator.Greater ? CompareOperator.GreaterOrEqual : CompareOperator.Less, Date.AddDays(1)));
                        }
                        else
                        {
                            propFilters.Add(GetBaseSearchFilter(m_DateToScan, Operator, Date));
                        }
                        break;
                    case EmailFilterEnum.Time:
                        // Time filters keep the full parsed date and time and apply the operator
                        // to it unchanged.
                        propFilters.Add(GetBaseSearchFilter(m_DateToScan, Operator, DateTime.Parse(filter.FieldValue, CultureInfo.InvariantCulture)));
                        break;
                    case EmailFilterEnum.AttachmentName:
                        // All four attachment filters add the same condition; repeating it in the
                        // AND changes nothing.
                        propFilters.Add(GetBaseSearchFilter(ItemSchema.HasAttachments, CompareOperator.Equal, true));
                        break;
                    case EmailFilterEnum.AttachmentExtension:
                        propFilters.Add(GetBaseSearchFilter(ItemSchema.HasAttachments, CompareOperator.Equal, true));
                        break;
                    case EmailFilterEnum.AttachmentSize:
                        propFilters.Add(GetBaseSearchFilter(ItemSchema.HasAttachments, CompareOperator.Equal, true));
                        break;
                    case EmailFilterEnum.AttachmentCount:
                        propFilters.Add(GetBaseSearchFilter(ItemSchema.HasAttachments, CompareOperator.Equal, true));
                        break;
                }
            }

            return new SearchFilter.SearchFilterCollection(LogicalOperator.And, propFilters.ToArray());
        }


        /// <summary>
        /// Translates a CompareOperator into the matching EWS search filter. Contains and
        /// NotContains use the value's string form as a case-insensitive substring. Any other
        /// operator, including Expression, returns null.
        /// </summary>
        private static SearchFilter GetBaseSearchFilter(PropertyDefinition propertyDefinition, CompareOperator cmpOperator, object value)
        {
            switch (cmpOperator)
            {
                case CompareOperator.Equal:
                    return new SearchFilter.IsEqualTo(propertyDefinition, value);
                case CompareOperator.NotEqual:
                    return new SearchFilter.IsNotEqualTo(propertyDefinition, value);
                case CompareOperator.Contains:
                    return new SearchFilter.ContainsSubstring(propertyDefinition, value.ToString(), ContainmentMode.Substring, ComparisonMode.IgnoreCase);
                case CompareOperator.NotContains:
                    return new SearchFilter.Not(new SearchFilter.ContainsSubstring(propertyDefinition, value.ToString(), ContainmentMode.Substring, ComparisonMode.IgnoreCase));
                case CompareOperator.Greater:
                    return new SearchFilter.IsGreaterThan(propertyDefinition, value);
                case CompareOperator.GreaterOrEqual:
                    return new SearchFilter.IsGreaterThanOrEqualTo(propertyDefinition, value);
                case CompareOperator.Less:
                    return new SearchFilter.IsLessThan(propertyDefinition, value);
                case CompareOperator.LessOrEqual:
                    return new SearchFilter.IsLessThanOrEqualTo(propertyDefinition, value);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Replaces only the credentials on the existing service with a new app token, so Connect
        /// must have run first to assign Service.
        /// </summary>
        public void RefreshOAuthToken()
        {
            Service.Credentials = new OAuthCredentials(GetOAuthAccessToken());
        }

        /// <summary>
        /// Makes a one-folder FindFolders call on the message root and turns any exception into
        /// false; a missing Service also ends up as false.
        /// </summary>
        public bool Test()
        {
            try
            {
                Service.FindFolders(WellKnownFolderName.MsgFolderRoot, new FolderView(1));
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
