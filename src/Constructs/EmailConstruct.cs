/*
 * Holds the settings a mail client needs to reach a mailbox: protocol, server and port, TLS
 * security and certificates, sign-in details, Exchange, OAuth and proxy options. Every property is
 * a plain get/set marked DataMember, so all of them take part in data-contract serialization, and
 * the class carries no logic of its own. EmailTriggerConstruct extends it with polling and filter
 * settings, and EmailWatcher hands that object to whichever mail client it creates.
 */
using BelveNex.Triggers.Email.Enums;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The runtime settings for getting email from a server, filled by EmailServerBinder and read by
    /// the mail clients. It is exposed to COM with an auto-dual interface.
    /// </summary>
    [Serializable]
    [DataContract]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class EmailConstruct : TriggerConstruct
    {
        [DataMember]
        public ConnectionType ConnectionType { get; set; }

        [DataMember]
        public string EmailAddress { get; set; }

        /// <summary>
        /// EmailWatcher picks the client from this value: Pop3, Imap and Webdav each get their own
        /// client, and any other value gets ExchangeClient.
        /// </summary>
        [DataMember]
        public GetEmailProtocol ProtocolType { get; set; }

        [DataMember]
        public HttpProtocol HttpProtocol { get; set; }

        [DataMember]
        public bool UseHTTP { get; set; }

        [DataMember]
        public string Server { get; set; }

        /// <summary>
        /// Kept as text rather than a number, so parsing and range checks happen wherever a client
        /// reads it; ProxyPort is held the same way.
        /// </summary>
        [DataMember]
        public string Port { get; set; }

        [DataMember]
        public Security Security { get; set; }

        [DataMember]
        public string Certificate { get; set; }

        [DataMember]
        public string Passphrase { get; set; }

        [DataMember]
        public bool IgnoreCertificate { get; set; }

        [DataMember]
        public bool IgnoreServerCertificate { get; set; }

        [DataMember]
        public WebDavAuthentication WebDavAuthentication { get; set; }

        [DataMember]
        public string MailBoxURL { get; set; }

        [DataMember]
        public bool HasMailBoxURL { get; set; }

        [DataMember]
        public string AuthType { get; set; }

        [DataMember]
        public string AuthenticationType { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string DomainName { get; set; }

        [DataMember]
        public bool UseNTLM { get; set; }

        [DataMember]
        public bool UseForm { get; set; }

        [DataMember]
        public bool AutoDiscover { get; set; }

        [DataMember]
        public bool UseAutoDiscovery { get; set; }

        [DataMember]
        public bool AllowRedirection { get; set; }

        [DataMember]
        public bool EWSUseDefault { get; set; }

        [DataMember]
        public string ExternalEWSUrl { get; set; }

        /// <summary>
        /// Text here, not the ExchangeVersion enum of the Exchange Web Services API, so any
        /// conversion to that enum happens where the value is read.
        /// </summary>
        [DataMember]
        public string ExchangeVersion { get; set; }

        [DataMember]
        public string UserAgent { get; set; }

        /// <summary>
        /// Seconds until connect and get operations fail.
        /// </summary>
        [DataMember]
        public uint Timeout { get; set; }

        [DataMember]
        public string CurrentFolder { get; set; }

        [DataMember]
        public bool Impersonate { get; set; }

        [DataMember]
        public ProxyType ProxyType { get; set; }

        [DataMember]
        public string ProxyServer { get; set; }

        [DataMember]
        public string ProxyPort { get; set; }

        [DataMember]
        public string ProxyUserName { get; set; }

        [DataMember]
        public string ProxyPassword { get; set; }

        [DataMember]
        public string TenantId { get; set; }

        [DataMember]
        public string ClientId { get; set; }

        [DataMember]
        public string ClientSecret { get; set; }
    }
}
