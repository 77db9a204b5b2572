/*
 * Reads messages from an IMAP mailbox with the Rebex Imap client, configured from an
 * EmailConstruct. Connect must run first: it sets TLS and proxy options, connects, optionally logs
 * in, applies the timeout and selects the construct's current folder. GetAllMessages turns the
 * filters into a server-side search through SearchImapMessages. For each hit it fetches the full
 * message or only header fields, checks every filter again in memory and returns a small
 * dictionary for each match. The returned sequence numbers refer to the mailbox opened by Connect.
 */
using BelveNex.Constructs.v11;
using BelveNex.Triggers.Email.Core;
using BelveNex.Triggers.Email.Enums;
using Rebex.Mail;
using Rebex.Net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BelveNex.Utilities.v11;
using BelveNex.Triggers.Email.Utilities;
using ProxyType = Rebex.Net.ProxyType;

namespace BelveNex.Triggers.Email.Clients
{
    public class ImapClient : IGetEmail
    {
        private readonly Imap _imap;
        private readonly EmailConstruct _emailConstruct;

        public ImapClient(EmailConstruct emailConstruct)
        {
            this._imap = new Imap();
            _emailConstruct = emailConstruct;
        }

        public void Connect()
        {
            try
            {
                // The Security value is matched to an SslMode by name, with SslMode.None passed as
                // the default. The TLS parameters built next are attached to the socket even when
                // no TLS is used.
                var sslMode = StringUtilities.StringToEnum(_emailConstruct.Security.ToString(), SslMode.None);
                var tls = new TlsParameters
                {
                    Version = TlsVersion.TLS10 | TlsVersion.TLS11 | TlsVersion.TLS12,
                    AllowedSuites = (TlsCipherSuite)873698327709876223L
                };
                if (sslMode != SslMode.None)
                {
                    // Server certificates are checked by Verifier using the construct's
                    // IgnoreCertificate flag. A client certificate, with its passphrase, is
                    // offered only when one is configured.
                    tls.CertificateVerifier = new Verifier(_emailConstruct.IgnoreCertificate);
                    if (!string.IsNullOrEmpty(_emailConstruct.Certificate))
                    {
                        tls.CertificateRequestHandler = new CustomRequestHandler(_emailConstruct.Certificate, _emailConstruct.Passphrase);
                    }
                    else
                    {
                        tls.CertificateRequestHandler = CertificateRequestHandler.NoCertificate;
                    }
                }

                // The proxy type name is mapped to a Rebex ProxyType name and then parsed with
                // ProxyType.None as the default. A proxy is set only when that type is not None
                // and a server is given.
                var proxyType = StringUtilities.StringToEnum(StringUtilities.MapToRebexProxyType(_emailConstruct.ProxyType.ToString()), ProxyType.None);
                if (proxyType != ProxyType.None)
                {
                    if (!string.IsNullOrEmpty(_emailConstruct.ProxyServer))
                    {
                        // int.Parse throws on an empty or non-numeric ProxyPort, and the same goes
                        // for Port below; either failure lands in the catch block like any other
                        // connect error.
                        _imap.Proxy = new Proxy(proxyType, _emailConstruct.ProxyServer, int.Parse(_emailConstruct.ProxyPort));
                        if (!string.IsNullOrEmpty(_emailConstruct.ProxyUserName) && !string.IsNullOrEmpty(_emailConstruct.ProxyPassword))
                        {
                            _imap.Proxy.AuthenticationMethod = ProxyAuthentication.Basic;
                            _imap.Proxy.Credentials = new System.Net.NetworkCredential(_emailConstruct.ProxyUserName, _emailConstruct.ProxyPassword);
                        }
                    }
                }
               
                _imap.TlsSocket.Parameters = tls;
                _imap.Connect(_emailConstruct.Server, int.Parse(_emailConstruct.Port), sslMode); // Connect to the server 

                if (!string.IsNullOrEmpty(_emailConstruct.UserName)) /* Credentials are optional, depending on the email server */
                {
                    var authenticationType = StringUtilities.StringToEnum(_emailConstruct.AuthenticationType, ImapAuthentication.Auto);
                    _imap.Login(_emailConstruct.UserName, _emailConstruct.Password, authenticationType); // Login with username and password
                }

                // Timeout is taken as seconds, so 30 becomes 30000 ms. It is set after Connect and
                // Login, so those two steps run with the client's earlier timeout.
                _imap.Timeout = (int)_emailConstruct.Timeout * 1000; // to milliseconds
                _imap.SelectFolder(_emailConstruct.CurrentFolder);
                // Peek fetches leave the IMAP \Seen flag unchanged, so reading messages here does
                // not mark them as read.
                _imap.Settings.UsePeekForGetMessage = true; // for Gmail
            }
            catch (Exception ex)
            {
                // On a protocol error the session is closed without checking IsConnected; for any
                // other error Disconnect runs only while a connection is open. Both paths rethrow,
                // so the caller sees the failure.
                if (ex is ImapException e && e.Status == ImapExceptionStatus.ProtocolError)
                {
                    _imap.Disconnect();
                    throw;
                }
                else
                {
                    if (_imap.IsConnected) _imap.Disconnect();
                    throw ex;
                }
            }
        }

        public List<IDictionary<string, object>> GetAllMessages(List<EmailFilter> emailFilters)
        {
            List<IDictionary<string, object>> retval = new List<IDictionary<string, object>>();
            // Body and attachment filters need the whole message, so these flags decide between
            // downloading each message and fetching only its header fields.
            bool containsFilterBody = emailFilters.Any(f => f.FieldName == EmailFilterEnum.Body.ToString());
            bool containsFilterAttachment = emailFilters.Any(f => f.FieldName == EmailFilterEnum.AttachmentName.ToString()
                || f.FieldName == EmailFilterEnum.AttachmentExtension.ToString()
                || f.FieldName == EmailFilterEnum.AttachmentCount.ToString()
                || f.FieldName == EmailFilterEnum.AttachmentSize.ToString());

            ImapMessageCollection list = SearchImapMessages(emailFilters);

            // The loop walks the search result from its last entry to its first, so results come
            // out in the reverse of the list's order.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                //APN-13699: Don't just use GetMessageInfo because we're attempting to retrieve the MailMessage
                ImapMessageInfo messageInfo = list[i];

                MailMessage mailMessage;
                if (containsFilterBody || containsFilterAttachment)
                    mailMessage = _imap.GetMailMessage(messageInfo.SequenceNumber);
                else
                {
                    // On the header-only path a MailMessage is built with only From, To, CC,
                    // Subject and Date set; it carries no body and no attachments.
                    ImapMessageInfo message = _imap.GetMessageInfo(messageInfo.SequenceNumber, (ImapListFields)799);
                    mailMessage = new MailMessage
                    {
                        From = message.From,
                        To = message.To,
                        CC = message.CC,
                        Subject = message.Subject,
                        Date = message.Date
                    };
                }

                // When any attachment filter is present, messages without attachments are dropped
                // before the criteria run, whatever operator that filter uses.
                if (containsFilterAttachment && mailMessage.Attachments.Count == 0)
                    continue;//exclude messages with no Attachment.
                // Every filter is checked again against the MailMessage, including those the
                // server search already applied.
                bool match = Utility.IsMailMessageMatchAllCriteria(mailMessage, emailFilters);
                if (match) //add emails/notifications that match the filter...
                {
                    // Only the sequence number, From, To and Subject are returned, under the enum
                    // member names "From", "To" and "Subject".
                    Dictionary<string, object> messageValues = new Dictionary<string, object>();
                    messageValues.Add("SequenceNumber", messageInfo.SequenceNumber);
                    messageValues.Add(EmailFilterEnum.From.ToString(), mailMessage.From);
                    messageValues.Add(EmailFilterEnum.To.ToString(), mailMessage.To);
                    messageValues.Add(EmailFilterEnum.Subject.ToString(), mailMessage.Subject);
                    retval.Add(messageValues);
                }
            }

            return retval;
        }

        public void Disconnect()
        {
            if (_imap != null)
                _imap.Disconnect();
        }


        /// <summary>
        /// Builds one IMAP search term for each filter whose field and operator have a server-side
        /// form. Other filters, such as attachment fields, add nothing here and are left to the
        /// in-memory check in GetAllMessages.
        /// </summary>
        ImapMessageCollection SearchImapMessages(List<EmailFilter> emailFilters)
        {
            List<ImapSearchParameter> parameters = new List<ImapSearchParameter>(); // will contain the individual search parameters
            foreach (var criterion in emailFilters)
            {
                // LastChecked is handled before Enum.Parse. Its value is parsed with the invariant
                // culture and searched as an arrival range running from the cutoff to 25 years
                // later.
                if (criterion.FieldName == "LastChecked")
                {
                    DateTime cutoff = DateTime.Parse(criterion.FieldValue, CultureInfo.InvariantCulture);
                    parameters.Add(ImapSearchParameter.Arrived(cutoff, cutoff.AddYears(25))); // arrived within the next 25 years
                    continue;
                }
                // Enum.Parse throws ArgumentException for a field or operator name that is not a
                // member, and that stops the whole search.
                var filterTypeEnum = (EmailFilterEnum)Enum.Parse(typeof(EmailFilterEnum), criterion.FieldName);
                var compareOperator = (CompareOperator)Enum.Parse(typeof(CompareOperator), criterion.Operator);
                // Equal and Contains both map to the IMAP substring terms, and NotEqual and
                // NotContains map to the negated ones. Any other operator adds no term for a text
                // field.
                bool containsFilter = compareOperator == CompareOperator.Equal ||
                    compareOperator == CompareOperator.Contains;
                bool notContainsFilter = compareOperator == CompareOperator.NotEqual ||
                                         compareOperator == CompareOperator.NotContains;

                switch (filterTypeEnum)
                {
                    case EmailFilterEnum.From: // From
                        if (containsFilter) parameters.Add(ImapSearchParameter.From(criterion.FieldValue));
                        else if (notContainsFilter) parameters.Add(ImapSearchParameter.NotFrom(criterion.FieldValue));
                        break;

                    case EmailFilterEnum.To: // To
                        if (containsFilter) parameters.Add(ImapSearchParameter.To(criterion.FieldValue));
                        else if (notContainsFilter) parameters.Add(ImapSearchParameter.NotTo(criterion.FieldValue));
                        break;

                    case EmailFilterEnum.CC: // CC
                        if (containsFilter) parameters.Add(ImapSearchParameter.CC(criterion.FieldValue));
                        else if (notContainsFilter) parameters.Add(ImapSearchParameter.NotCC(criterion.FieldValue));
                        break;

                    // Subject and Body have no negated term, so NotEqual and NotContains on these
                    // fields are left to the in-memory check.
                    case EmailFilterEnum.Subject: // Subject
                        if (containsFilter) parameters.Add(ImapSearchParameter.Subject(criterion.FieldValue));
                        break;

                    case EmailFilterEnum.Body: // Body
                        if (containsFilter) parameters.Add(ImapSearchParameter.Body(criterion.FieldValue));
                        break;

                    case EmailFilterEnum.Date: // Date
                        // Dates compare whole days. Less searches from 25 years before dt up to
                        // the day before it, and Greater from the day after dt to 25 years ahead.
                        // The two if-chains test different operators, so at most one term is
                        // added, and NotEqual adds none.
                        DateTime dt = DateTime.Parse(criterion.FieldValue, CultureInfo.InvariantCulture).Date; // grab date (ignore time)
                        if (compareOperator == CompareOperator.Less) parameters.Add(ImapSearchParameter.Arrived(dt.AddYears(-25), dt.AddDays(-1)));
                        else if (compareOperator == CompareOperator.LessOrEqual) parameters.Add(ImapSearchParameter.Arrived(dt.AddYears(-25), dt));

                        if (compareOperator == CompareOperator.Equal) parameters.Add(ImapSearchParameter.Arrived(dt));
                        else if (compareOperator == CompareOperator.GreaterOrEqual) parameters.Add(ImapSearchParameter.Arrived(dt.Date, dt.AddYears(25)));
                        else if (compareOperator == CompareOperator.Greater) parameters.Add(ImapSearchParameter.Arrived(dt.AddDays(1), dt.AddYears(25)));
                        break;
                }
            }

            // AND all criteria, so only messages matching every one of them will be returned
            return parameters.Count > 0
                ? _imap.Search(ImapListFields.UniqueId, ImapSearchParameter.And(parameters.ToArray())) // search by filters
                : _imap.GetMessageList(ImapListFields.UniqueId); // or retrieve all messages
        }

    }
}
