/*
 * Reads messages from a POP3 mailbox with the Rebex Pop3 client, configured from an EmailConstruct
 * the same way as the IMAP reader: TLS, an optional proxy, connect, then an optional login.
 * Connect must run before GetAllMessages. No server-side search is built, so GetAllMessages lists
 * every message and fetches each one in full or as header fields, depending on the filters. It
 * keeps those that pass Utility.IsMailMessageMatchAllCriteria. POP3 message numbers belong to the
 * current session, so the returned SequenceNumber values are usable only before Disconnect.
 */
using BelveNex.Constructs.v11;
using BelveNex.Triggers.Email.Core;
using BelveNex.Triggers.Email.Enums;
using Rebex.Mail;
using Rebex.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using BelveNex.Utilities.v11;
using BelveNex.Triggers.Email.Utilities;
using ProxyType = Rebex.Net.ProxyType;

namespace BelveNex.Triggers.Email.Clients
{
    public class Pop3Client : IGetEmail
    {
        private readonly Pop3 _pop3;
        private readonly EmailConstruct _emailConstruct;

        public Pop3Client(EmailConstruct emailConstruct)
        {
            this._pop3 = new Pop3();
            _emailConstruct = emailConstruct;
        }
        public void Connect()
        {
            try
            {
                // TLS setup repeats ImapClient.Connect: SslMode is matched by name with None as
                // the default, and a client certificate is offered only when one is configured.
                var sslMode = StringUtilities.StringToEnum(_emailConstruct.Security.ToString(), SslMode.None);
                var tls = new TlsParameters
                {
                    Version = TlsVersion.TLS10 | TlsVersion.TLS11 | TlsVersion.TLS12,
                    AllowedSuites = (TlsCipherSuite)873698327709876223L
                };
                if (sslMode != SslMode.None)
                {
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
                // A proxy is used only when the mapped type is not None and a server is named. The
                // port goes through int.Parse, so a non-numeric value throws into the catch block.
                var proxyType = StringUtilities.StringToEnum(StringUtilities.MapToRebexProxyType(_emailConstruct.ProxyType.ToString()), ProxyType.None);
                if (proxyType != ProxyType.None)
                {
                    if (!string.IsNullOrEmpty(_emailConstruct.ProxyServer))
                    {
                        _pop3.Proxy = new Proxy(proxyType, _emailConstruct.ProxyServer, int.Parse(_emailConstruct.ProxyPort));
                        if (!string.IsNullOrEmpty(_emailConstruct.ProxyUserName) && !string.IsNullOrEmpty(_emailConstruct.ProxyPassword))
                        {
                            _pop3.Proxy.AuthenticationMethod = ProxyAuthentication.Basic;
                            _pop3.Proxy.Credentials = new System.Net.NetworkCredential(_emailConstruct.ProxyUserName, _emailConstruct.ProxyPassword);
                        }
                    }
                }
                
                _pop3.TlsSocket.Parameters = tls;
                _pop3.Connect(_emailConstruct.Server, int.Parse(_emailConstruct.Port), sslMode); // Connect to the server 

                // With no user name, no login is attempted. With one, the authentication type
                // string is parsed with Pop3Authentication.Auto as the default. Unlike the IMAP
                // path, no timeout or folder is set.
                if (!string.IsNullOrEmpty(_emailConstruct.UserName)) /* Credentials are optional, depending on the email server */
                {
                    var authenticationType = StringUtilities.StringToEnum(_emailConstruct.AuthenticationType, Pop3Authentication.Auto);
                    _pop3.Login(_emailConstruct.UserName, _emailConstruct.Password, authenticationType); // Login with username and password
                }
            }
            catch (Exception ex)
            {
                // Protocol errors disconnect without checking IsConnected; other failures
                // disconnect only while connected. Both paths rethrow to the caller.
                if (ex is Pop3Exception e && e.Status == Pop3ExceptionStatus.ProtocolError)
                {
                    _pop3.Disconnect();
                    throw;
                }
                else
                {
                    if (_pop3.IsConnected) _pop3.Disconnect();
                    throw ex;
                }
            }
        }

        public List<IDictionary<string, object>> GetAllMessages(List<EmailFilter> emailFilters)
        {
            List<IDictionary<string, object>> retval = new List<IDictionary<string, object>>();
            bool containsFilterBody = emailFilters.Any(f => f.FieldName == EmailFilterEnum.Body.ToString());
            bool containsFilterAttachment = emailFilters.Any(f => f.FieldName == EmailFilterEnum.AttachmentName.ToString()
                || f.FieldName == EmailFilterEnum.AttachmentExtension.ToString()
                || f.FieldName == EmailFilterEnum.AttachmentCount.ToString()
                || f.FieldName == EmailFilterEnum.AttachmentSize.ToString());

            // Every message in the mailbox is listed, so each call touches all of them, with one
            // header fetch or one full download per message.
            Pop3MessageCollection list = _pop3.GetMessageList(Pop3ListFields.UniqueId); // will sorted be ascending by seq number. we want modified desc.

            for (int i = list.Count - 1; i >= 0; i--)
            {
                //APN-13699: Don't just use GetMessageInfo because we're attempting to retrieve the MailMessage
                Pop3MessageInfo messageInfo = list[i];

                MailMessage mailMessage;
                // A full download happens only when a body or attachment filter needs it.
                // Otherwise the header info fills a MailMessage with only From, To, CC, Subject
                // and Date.
                if (containsFilterBody || containsFilterAttachment)
                    mailMessage = _pop3.GetMailMessage(messageInfo.SequenceNumber);
                else
                {
                    Pop3MessageInfo message = _pop3.GetMessageInfo(messageInfo.SequenceNumber, (Pop3ListFields)15);
                    mailMessage = new MailMessage
                    {
                        From = message.From,
                        To = message.To,
                        CC = message.CC,
                        Subject = message.Subject,
                        Date = message.Date
                    };
                }

                // When any attachment filter is present, messages without attachments are skipped
                // before the criteria run.
                if (containsFilterAttachment && mailMessage.Attachments.Count == 0)
                    continue;//exclude messages with no Attachment.
                bool match = Utility.IsMailMessageMatchAllCriteria(mailMessage, emailFilters);
                if (match) //add emails/notifications that match the filter...
                {
                    Dictionary<string, object> messageValues = new Dictionary<string, object>();
                    // The result has the same four entries as the IMAP reader's: the sequence
                    // number plus From, To and Subject.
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
            if (_pop3 != null)
                _pop3.Disconnect();
        }
    }
}
