// Stand-in for Rebex.Net (a paid library): IMAP and POP3 sessions with TLS, certificate checks,
// client certificates and proxies. It hands the work on to MailKit's ImapClient and Pop3Client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using MailKit;
using MailKit.Net.Proxy;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using Rebex.Mail;
using Rebex.Security.Certificates;

namespace Rebex.Net
{
    public enum SslMode
    {
        None,
        Explicit,
        Implicit
    }

    [Flags]
    public enum TlsVersion
    {
        TLS10 = 1,
        TLS11 = 2,
        TLS12 = 4
    }

    /// <summary>Cipher suite flags. MailKit on .NET Framework leaves the suites to the platform.</summary>
    [Flags]
    public enum TlsCipherSuite : long
    {
    }

    public enum TlsCertificateAcceptance
    {
        Accept,
        Bad,
        Expired,
        Revoked,
        UnknownAuthority,
        Other
    }

    public interface ICertificateVerifier
    {
        TlsCertificateAcceptance Verify(TlsSocket socket, string commonName, CertificateChain certificateChain);
    }

    public interface ICertificateRequestHandler
    {
        CertificateChain Request(TlsSocket socket, DistinguishedName[] issuers);
    }

    /// <summary>Request handlers that the library provides.</summary>
    public class CertificateRequestHandler : ICertificateRequestHandler
    {
        /// <summary>Sends no client certificate.</summary>
        public static ICertificateRequestHandler NoCertificate { get; } = new CertificateRequestHandler();

        public CertificateChain Request(TlsSocket socket, DistinguishedName[] issuers) => null;
    }

    public class TlsParameters
    {
        public TlsVersion Version { get; set; } = TlsVersion.TLS12;
        /// <summary>
        /// Connect never reads this, so any value leaves the choice of cipher suites to the
        /// platform, whereas Rebex offers only the allowed suites.
        /// </summary>
        public TlsCipherSuite AllowedSuites { get; set; }
        public ICertificateVerifier CertificateVerifier { get; set; }
        public ICertificateRequestHandler CertificateRequestHandler { get; set; }
    }

    /// <summary>The TLS layer of a session.</summary>
    public class TlsSocket
    {
        public TlsParameters Parameters { get; set; } = new TlsParameters();
    }

    public enum ProxyType
    {
        None,
        Socks4,
        Socks4a,
        Socks5,
        HttpConnect
    }

    public enum ProxyAuthentication
    {
        Basic
    }

    public class Proxy
    {
        public Proxy(ProxyType type, string host, int port)
        {
            ProxyType = type;
            Host = host;
            Port = port;
        }

        public ProxyType ProxyType { get; }
        public string Host { get; }
        public int Port { get; }
        public ProxyAuthentication AuthenticationMethod { get; set; }
        public NetworkCredential Credentials { get; set; }

        internal IProxyClient ToProxyClient()
        {
            switch (ProxyType)
            {
                case ProxyType.Socks4: return Credentials == null ? new Socks4Client(Host, Port) : new Socks4Client(Host, Port, Credentials);
                case ProxyType.Socks4a: return Credentials == null ? new Socks4aClient(Host, Port) : new Socks4aClient(Host, Port, Credentials);
                case ProxyType.Socks5: return Credentials == null ? new Socks5Client(Host, Port) : new Socks5Client(Host, Port, Credentials);
                case ProxyType.HttpConnect: return Credentials == null ? new HttpProxyClient(Host, Port) : new HttpProxyClient(Host, Port, Credentials);
                default: return null;
            }
        }
    }

    /// <summary>What a session's login uses: Auto lets the server's mechanisms decide, ClearText is the plain
    /// LOGIN (IMAP) or USER/PASS (POP3) command, Plain is SASL PLAIN.</summary>
    public enum ImapAuthentication
    {
        Auto,
        ClearText,
        Plain
    }

    public enum Pop3Authentication
    {
        Auto,
        ClearText,
        Plain
    }

    public enum SmtpAuthentication
    {
        Auto,
        Plain,
        Login
    }

    /// <summary>The part that IMAP and POP3 sessions share: connect with TLS and proxy, log in, disconnect.</summary>
    public abstract class MailSession<TClient> where TClient : MailService
    {
        protected readonly TClient Client;

        protected MailSession(TClient client) { Client = client; }

        public TlsSocket TlsSocket { get; } = new TlsSocket();
        public Proxy Proxy { get; set; }
        public bool IsConnected => Client.IsConnected;

        /// <summary>Milliseconds an operation may take.</summary>
        public int Timeout
        {
            get => Client.Timeout;
            set => Client.Timeout = value;
        }

        protected abstract Exception ProtocolError(Exception inner);

        public void Connect(string serverName, int serverPort, SslMode security)
        {
            TlsParameters tls = TlsSocket.Parameters;
            Client.SslProtocols = (tls.Version.HasFlag(TlsVersion.TLS10) ? SslProtocols.Tls : 0)
                | (tls.Version.HasFlag(TlsVersion.TLS11) ? SslProtocols.Tls11 : 0)
                | (tls.Version.HasFlag(TlsVersion.TLS12) ? SslProtocols.Tls12 : 0);
            Client.CheckCertificateRevocation = false;
            Client.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            {
                if (tls.CertificateVerifier == null)
                    return errors == System.Net.Security.SslPolicyErrors.None;
                var certificates = new List<X509Certificate2> { new X509Certificate2(certificate) };
                certificates.AddRange(chain.ChainElements.Cast<X509ChainElement>().Skip(1).Select(e => e.Certificate));
                return tls.CertificateVerifier.Verify(TlsSocket, serverName, new CertificateChain(certificates)) == TlsCertificateAcceptance.Accept;
            };
            // The handler is asked before the handshake; the platform sends the certificate when the server requests one.
            Client.ClientCertificates = new X509CertificateCollection();
            // The issuers are always an empty array, and the handler is called whether or not the
            // server asks for a certificate, unlike Rebex, which calls it during the handshake
            // with the issuers the server accepts.
            CertificateChain own = tls.CertificateRequestHandler?.Request(TlsSocket, new DistinguishedName[0]);
            if (own != null)
                Client.ClientCertificates.AddRange(own.Certificates.ToArray());
            Client.ProxyClient = Proxy?.ToProxyClient();
            var options = security == SslMode.Implicit ? SecureSocketOptions.SslOnConnect
                : security == SslMode.Explicit ? SecureSocketOptions.StartTls : SecureSocketOptions.None;
            Run(() => Client.Connect(serverName, serverPort, options));
        }

        protected void Login(string userName, string password, bool clearText, bool plain)
        {
            var credentials = new NetworkCredential(userName, password);
            if (clearText)
                Client.AuthenticationMechanisms.Clear();
            Run(() =>
            {
                if (plain)
                    Client.Authenticate(new SaslMechanismPlain(credentials));
                else
                    Client.Authenticate(credentials);
            });
        }

        public void Disconnect()
        {
            if (Client.IsConnected)
                Client.Disconnect(true);
        }

        /// <summary>Reports the server's refusals (NO/BAD answers, -ERR, failed logins) as protocol errors.</summary>
        protected T Run<T>(Func<T> action)
        {
            // Only failed logins and refused commands become ImapException or Pop3Exception here;
            // connection, TLS and timeout failures leave as MailKit or socket exceptions, whereas
            // Rebex reports those as its own session exceptions as well.
            try
            {
                return action();
            }
            catch (Exception ex) when (ex is MailKit.Security.AuthenticationException || ex is MailKit.Net.Imap.ImapCommandException || ex is MailKit.Net.Pop3.Pop3CommandException)
            {
                throw ProtocolError(ex);
            }
        }

        protected void Run(Action action) => Run(() => { action(); return 0; });
    }

    public enum ImapExceptionStatus
    {
        ProtocolError
    }

    public class ImapException : Exception
    {
        public ImapException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Status is fixed at ProtocolError in this stub; Rebex sets it to match the failure, such
        /// as a timeout or a refused connection.
        /// </summary>
        public ImapExceptionStatus Status => ImapExceptionStatus.ProtocolError;
    }

    [Flags]
    public enum ImapListFields
    {
        UniqueId = 1
    }

    public class ImapSettings
    {
        public bool UsePeekForGetMessage { get; set; }
    }

    /// <summary>A message's place in the folder and its envelope.</summary>
    public class MessageInfoBase
    {
        public int SequenceNumber { get; internal set; }
        public MailAddressCollection From { get; internal set; }
        public MailAddressCollection To { get; internal set; }
        public MailAddressCollection CC { get; internal set; }
        public string Subject { get; internal set; }
        public MailDateTime Date { get; internal set; }

        internal void SetEnvelope(InternetAddressList from, InternetAddressList to, InternetAddressList cc, string subject, DateTimeOffset? date)
        {
            From = new MailAddressCollection(from);
            To = new MailAddressCollection(to);
            CC = new MailAddressCollection(cc);
            Subject = subject;
            Date = new MailDateTime(date ?? DateTimeOffset.MinValue);
        }
    }

    public class ImapMessageInfo : MessageInfoBase
    {
    }

    public class ImapMessageCollection : List<ImapMessageInfo>
    {
    }

    /// <summary>A search condition; And joins several.</summary>
    public class ImapSearchParameter
    {
        private ImapSearchParameter(SearchQuery query) { Query = query; }
        internal SearchQuery Query { get; }

        public static ImapSearchParameter From(string value) => new ImapSearchParameter(SearchQuery.FromContains(value));
        public static ImapSearchParameter NotFrom(string value) => new ImapSearchParameter(SearchQuery.Not(SearchQuery.FromContains(value)));
        public static ImapSearchParameter To(string value) => new ImapSearchParameter(SearchQuery.ToContains(value));
        public static ImapSearchParameter NotTo(string value) => new ImapSearchParameter(SearchQuery.Not(SearchQuery.ToContains(value)));
        public static ImapSearchParameter CC(string value) => new ImapSearchParameter(SearchQuery.CcContains(value));
        public static ImapSearchParameter NotCC(string value) => new ImapSearchParameter(SearchQuery.Not(SearchQuery.CcContains(value)));
        public static ImapSearchParameter Subject(string value) => new ImapSearchParameter(SearchQuery.SubjectContains(value));
        public static ImapSearchParameter Body(string value) => new ImapSearchParameter(SearchQuery.BodyContains(value));
        /// <summary>Arrived on that day.</summary>
        public static ImapSearchParameter Arrived(DateTime day) => new ImapSearchParameter(SearchQuery.DeliveredOn(day.Date));
        /// <summary>Arrived from the first day to the last, both inclusive.</summary>
        public static ImapSearchParameter Arrived(DateTime from, DateTime to) =>
            new ImapSearchParameter(SearchQuery.DeliveredAfter(from.Date).And(SearchQuery.DeliveredBefore(to.Date.AddDays(1))));
        public static ImapSearchParameter And(params ImapSearchParameter[] parameters) =>
            new ImapSearchParameter(parameters.Select(p => p.Query).Aggregate((a, b) => a.And(b)));
    }

    public class Imap : MailSession<MailKit.Net.Imap.ImapClient>
    {
        private IMailFolder _folder;

        /// <summary>The folder that a listing reads; before any folder is selected on a closed session, the Inbox getter fails with "not connected".</summary>
        private IMailFolder Folder => _folder ?? Client.Inbox;

        public Imap() : base(new MailKit.Net.Imap.ImapClient()) { }

        public ImapSettings Settings { get; } = new ImapSettings();

        protected override Exception ProtocolError(Exception inner) => new ImapException(inner.Message, inner);

        public void Login(string userName, string password, ImapAuthentication method) =>
            Login(userName, password, method == ImapAuthentication.ClearText, method == ImapAuthentication.Plain);

        public void SelectFolder(string folderName) => Run(() =>
        {
            _folder = folderName.Equals("Inbox", StringComparison.OrdinalIgnoreCase) ? Client.Inbox : Client.GetFolder(folderName);
            _folder.Open(FolderAccess.ReadWrite);
        });

        /// <summary>
        /// The fields argument is ignored here and in Search: each entry holds only its sequence
        /// number, whereas Rebex fills the requested fields, such as the unique ID.
        /// </summary>
        public ImapMessageCollection GetMessageList(ImapListFields fields) => Run(() => ToCollection(Folder.Fetch(0, -1, MessageSummaryItems.UniqueId)));

        public ImapMessageCollection Search(ImapListFields fields, ImapSearchParameter parameter) =>
            Run(() => ToCollection(Folder.Fetch(Folder.Search(parameter.Query), MessageSummaryItems.UniqueId)));

        public ImapMessageInfo GetMessageInfo(int sequenceNumber, ImapListFields fields) => Run(() =>
        {
            Envelope envelope = _folder.Fetch(new[] { sequenceNumber - 1 }, MessageSummaryItems.Envelope).Single().Envelope;
            var info = new ImapMessageInfo { SequenceNumber = sequenceNumber };
            info.SetEnvelope(envelope.From, envelope.To, envelope.Cc, envelope.Subject, envelope.Date);
            return info;
        });

        public MailMessage GetMailMessage(int sequenceNumber) => Run(() =>
        {
            var message = new MailMessage(_folder.GetMessage(sequenceNumber - 1));
            if (!Settings.UsePeekForGetMessage)
                _folder.AddFlags(sequenceNumber - 1, MessageFlags.Seen, true);
            return message;
        });

        private static ImapMessageCollection ToCollection(IEnumerable<IMessageSummary> summaries)
        {
            var collection = new ImapMessageCollection();
            collection.AddRange(summaries.OrderBy(s => s.Index).Select(s => new ImapMessageInfo { SequenceNumber = s.Index + 1 }));
            return collection;
        }
    }

    public enum Pop3ExceptionStatus
    {
        ProtocolError
    }

    public class Pop3Exception : Exception
    {
        public Pop3Exception(string message, Exception inner) : base(message, inner) { }
        public Pop3ExceptionStatus Status => Pop3ExceptionStatus.ProtocolError;
    }

    [Flags]
    public enum Pop3ListFields
    {
        UniqueId = 1
    }

    public class Pop3MessageInfo : MessageInfoBase
    {
    }

    public class Pop3MessageCollection : List<Pop3MessageInfo>
    {
    }

    public class Pop3 : MailSession<MailKit.Net.Pop3.Pop3Client>
    {
        public Pop3() : base(new MailKit.Net.Pop3.Pop3Client()) { }

        protected override Exception ProtocolError(Exception inner) => new Pop3Exception(inner.Message, inner);

        public void Login(string userName, string password, Pop3Authentication method) =>
            Login(userName, password, method == Pop3Authentication.ClearText, method == Pop3Authentication.Plain);

        /// <summary>
        /// The fields argument is ignored and each entry holds only its sequence number, with no
        /// unique ID, unlike Rebex.
        /// </summary>
        public Pop3MessageCollection GetMessageList(Pop3ListFields fields) => Run(() =>
        {
            var collection = new Pop3MessageCollection();
            collection.AddRange(Enumerable.Range(1, Client.Count).Select(n => new Pop3MessageInfo { SequenceNumber = n }));
            return collection;
        });

        public Pop3MessageInfo GetMessageInfo(int sequenceNumber, Pop3ListFields fields) => Run(() =>
        {
            MimeMessage headers = MimeMessage.Load(Client.GetStream(sequenceNumber - 1, true));
            var info = new Pop3MessageInfo { SequenceNumber = sequenceNumber };
            info.SetEnvelope(headers.From, headers.To, headers.Cc, headers.Subject, headers.Date);
            return info;
        });

        public MailMessage GetMailMessage(int sequenceNumber) => Run(() => new MailMessage(Client.GetMessage(sequenceNumber - 1)));
    }
}
