/*
 * Seeds mail for the tests by talking IMAP to the local server on the plain port: Clear empties a
 * user's inbox, and Deliver appends a MIME message built by Message. Construct describes the same
 * user and password for the code under test, so tests seed mail with one client and read it with
 * another.
 */
using System;
using System.IO;
using System.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using BelveNex.Constructs.v11;
using BelveNex.Triggers.Email.Enums;
using MimeKit;

namespace BelveNex.Triggers.Email.Tests
{
    /// <summary>The Dovecot server that tests/servers.sh starts, and its users' maildirs.</summary>
    internal static class MailServer
    {
        /// <summary>
        /// The MAIL_TEST_ROOT environment variable overrides the default folder; the certificate
        /// test reads its client PFX from here.
        /// </summary>
        public static readonly string Root = Environment.GetEnvironmentVariable("MAIL_TEST_ROOT") ?? "/tmp/belvenex-mail";

        /// <summary>
        /// The password is built from the user name the same way as in Login, so seeding and
        /// reading share credentials. The port is stored as text.
        /// </summary>
        public static EmailTriggerConstruct Construct(string user, int port, Security security = Security.None, string host = "127.0.0.1") =>
            new EmailTriggerConstruct
            {
                Server = host,
                Port = port.ToString(),
                Security = security,
                UserName = user,
                Password = "pass-" + user,
                CurrentFolder = "Inbox",
                Timeout = 30
            };

        private static ImapClient Login(string user)
        {
            var client = new ImapClient();
            client.Connect("127.0.0.1", 10143, SecureSocketOptions.None);
            client.Authenticate(user, "pass-" + user);
            // Read-write access is needed so Clear can flag and expunge messages.
            client.Inbox.Open(FolderAccess.ReadWrite);
            return client;
        }

        public static void Clear(string user)
        {
            using (ImapClient client = Login(user))
            {
                // An empty inbox returns early, since there is nothing to flag.
                if (client.Inbox.Count == 0) return;
                // Indices run from 0 to Count-1, so every message is flagged deleted; the final
                // true asks for a silent store, and Expunge then removes the messages.
                client.Inbox.AddFlags(Enumerable.Range(0, client.Inbox.Count).ToList(), MessageFlags.Deleted, true);
                client.Inbox.Expunge();
            }
        }

        /// <summary>Puts a message into the user's maildir inbox, arrived at its date, after those already there.</summary>
        public static void Deliver(string user, string subject, DateTime date, string from = "alice@example.test", string to = "bob@example.test",
            string cc = null, string body = "hello", params (string Name, int Size)[] attachments)
        {
            // The date is passed both as the message's Date header and as the server's arrival
            // date, so both carry the given time; each delivery opens a fresh connection.
            using (ImapClient client = Login(user))
                client.Inbox.Append(Message(subject, date, from, to, cc, body, attachments), MessageFlags.None, new DateTimeOffset(date));
        }

        public static MimeMessage Message(string subject, DateTime date, string from, string to, string cc, string body, (string Name, int Size)[] attachments)
        {
            var message = new MimeMessage { Subject = subject, Date = new DateTimeOffset(date) };
            message.From.Add(MailboxAddress.Parse(from));
            message.To.AddRange(InternetAddressList.Parse(to));
            // CC is added only when given; To may hold several addresses, since it is parsed as a
            // list.
            if (cc != null) message.Cc.AddRange(InternetAddressList.Parse(cc));
            var builder = new BodyBuilder { TextBody = body };
            // Each attachment is a zero-filled byte array of the given size, so only its name and
            // length matter.
            foreach (var (name, size) in attachments)
                builder.Attachments.Add(name, new byte[size]);
            message.Body = builder.ToMessageBody();
            return message;
        }
    }
}
