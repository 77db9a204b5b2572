/*
 * Runs the email clients end to end against local mail servers. Each test fills a user's inbox
 * through MailServer, points a construct at a port, and reads the mail back with Fetch, which
 * connects, filters and disconnects. IMAP and POP3 rows share one test body through Client. Each
 * user name has its own inbox, so tests do not see each other's mail. The filter class delivers
 * its messages once and then only reads them, and its rows expect subjects newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelveNex.Constructs.v11;
using BelveNex.Triggers.Email.Clients;
using BelveNex.Triggers.Email.Core;
using BelveNex.Triggers.Email.Enums;
using BelveNex.Triggers.Email.Utilities;
using Xunit;

namespace BelveNex.Triggers.Email.Tests
{
    /// <summary>ImapClient and Pop3Client against Dovecot, as the trigger uses them.</summary>
    public class MailClientTests
    {
        /// <summary>
        /// The filter and online tests also use this. The filters array goes to the client as a
        /// list, which is empty when no filters are given; the TLS and proxy tests rely on this to
        /// get their one message back unfiltered.
        /// </summary>
        internal static List<IDictionary<string, object>> Fetch(IGetEmail client, params EmailFilter[] filters)
        {
            client.Connect();
            try
            {
                return client.GetAllMessages(filters.ToList());
            }
            finally
            {
                // Disconnecting in finally ends the session even when GetAllMessages throws, so a
                // failed fetch does not leave the server connection open.
                client.Disconnect();
            }
        }

        /// <summary>
        /// The cast gives both branches of the conditional the common type IGetEmail.
        /// </summary>
        private static IGetEmail Client(bool imap, EmailConstruct construct) => imap ? new ImapClient(construct) : (IGetEmail)new Pop3Client(construct);

        [Theory]
        [InlineData(true, "ClearText")]
        [InlineData(false, "Plain")]
        public void ReturnsTheMatchingMessagesNewestFirst(bool imap, string authType)
        {
            string user = imap ? "imap" : "pop3";
            // Checks that the auth type under test is one that Utility lists for that protocol.
            Assert.Contains(authType, imap ? Utility.GetImapAuthentication() : Utility.GetPop3Authentication());
            MailServer.Clear(user);
            MailServer.Deliver(user, "Report one", new DateTime(2026, 3, 1, 10, 0, 0));
            MailServer.Deliver(user, "Other", new DateTime(2026, 3, 2, 10, 0, 0));
            MailServer.Deliver(user, "Report two", new DateTime(2026, 3, 3, 10, 0, 0), from: "carol@example.test");
            var construct = MailServer.Construct(user, imap ? 10143 : 10110);
            construct.AuthenticationType = authType;

            // The lowercase value still matches the capitalised subjects, so Contains ignores
            // case; the second delivery, Other, does not match.
            var messages = Fetch(Client(imap, construct), new EmailFilter { FieldName = "Subject", Operator = "Contains", FieldValue = "report" });

            Assert.Equal(new[] { "Report two", "Report one" }, messages.Select(m => m["Subject"]));
            // Sequence numbers follow delivery order, so the newest match is 3 and the older one
            // is 1; number 2 is skipped because that message did not match.
            Assert.Equal(new object[] { 3, 1 }, messages.Select(m => m["SequenceNumber"]));
            Assert.Contains("carol@example.test", messages[0]["From"].ToString());
            Assert.Contains("bob@example.test", messages[0]["To"].ToString());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AWrongPasswordFailsTheConnect(bool imap)
        {
            var construct = MailServer.Construct(imap ? "imap" : "pop3", imap ? 10143 : 10110);
            construct.Password = "wrong";
            // ThrowsAny accepts any exception, and IsType then demands the exact Rebex type for
            // the protocol, so a wrapped or generic error fails the test.
            Assert.IsType(imap ? typeof(Rebex.Net.ImapException) : typeof(Rebex.Net.Pop3Exception), Assert.ThrowsAny<Exception>(() => Client(imap, construct).Connect()));
        }

        [Theory]
        [InlineData(true, Security.Explicit, 10143)]
        [InlineData(true, Security.Implicit, 10993)]
        [InlineData(false, Security.Explicit, 10110)]
        [InlineData(false, Security.Implicit, 10995)]
        public void TheSelfSignedServerIsAcceptedOnlyWhenIgnored(bool imap, Security security, int port)
        {
            MailServer.Clear("tls");
            MailServer.Deliver("tls", "Secure", DateTime.Now.AddHours(-1));
            var construct = MailServer.Construct("tls", port, security);
            // Without IgnoreCertificate the server's certificate is rejected and Connect throws.
            // Explicit rows use the same ports as the plain tests, while Implicit rows use their
            // own.
            Assert.ThrowsAny<Exception>(() => Client(imap, construct).Connect());

            construct.IgnoreCertificate = true;
            // Fetch with no filters must return just the one message delivered above.
            Assert.Equal("Secure", Assert.Single(Fetch(Client(imap, construct)))["Subject"]);
        }

        [Fact]
        public void AClientCertificateLetsTheLoginThrough()
        {
            MailServer.Clear("cert");
            MailServer.Deliver("cert", "Signed", DateTime.Now.AddHours(-1));
            // The second loopback address reaches a server where login fails without a client
            // certificate. IgnoreCertificate is set first, so the failure below cannot come from
            // the server's own certificate.
            var construct = MailServer.Construct("cert", 10993, Security.Implicit, "127.0.0.2");
            construct.IgnoreCertificate = true;
            Assert.ThrowsAny<Exception>(() => new ImapClient(construct).Connect());

            // The PFX file is found under MailServer.Root and opened with its passphrase; with
            // both set, the same fetch succeeds.
            construct.Certificate = System.IO.Path.Combine(MailServer.Root, "client.pfx");
            construct.Passphrase = "pfx-pass";
            Assert.Equal("Signed", Assert.Single(Fetch(new ImapClient(construct)))["Subject"]);
        }

        [Fact]
        public void AnHttpProxyReachesTheServer()
        {
            MailServer.Clear("proxy");
            MailServer.Deliver("proxy", "Proxied", DateTime.Now.AddHours(-1));
            var construct = MailServer.Construct("proxy", 10143);
            // The proxy port is stored as text, and the server itself stays on the plain IMAP
            // port.
            construct.ProxyType = ProxyType.Http;
            construct.ProxyServer = "127.0.0.1";
            construct.ProxyPort = "18888";
            Assert.Equal("Proxied", Assert.Single(Fetch(new ImapClient(construct)))["Subject"]);
        }
    }

    /// <summary>The filter rules, through the IMAP search and Utility's matching, on one set of messages.</summary>
    public class MailFilterTests
    {
        /// <summary>
        /// A static constructor runs once before the class is first used, so the three messages are
        /// delivered a single time and every theory row reads the same inbox.
        /// </summary>
        static MailFilterTests()
        {
            MailServer.Clear("filters");
            MailServer.Deliver("filters", "Invoice 1", new DateTime(2026, 1, 10, 9, 30, 0), cc: "carol@example.test", body: "pay now", attachments: ("report.pdf", 3000));
            MailServer.Deliver("filters", "Hello", new DateTime(2026, 1, 12, 15, 0, 0), from: "dave@example.test", body: "hi there");
            MailServer.Deliver("filters", "Invoice 2", new DateTime(2026, 1, 15, 11, 0, 0), to: "erin@example.test", body: "second", attachments: new[] { ("a.txt", 100), ("b.csv", 1500) });
        }

        /// <summary>
        /// Expected subjects are listed newest first. Both invoices share the default sender, and
        /// Invoice 2 alone has a different recipient. The date value is the day Hello arrived, so
        /// Equal picks only Hello despite its afternoon time, and Less and Greater split the
        /// invoices around it. AttachmentSize 2 admits the 3000-byte attachment but not the 100-
        /// and 1500-byte ones, so the value is not counted in bytes. The extension is written
        /// without a dot.
        /// </summary>
        [Theory]
        [InlineData("From", "Contains", "alice", "Invoice 2,Invoice 1")]
        [InlineData("From", "NotContains", "alice", "Hello")]
        [InlineData("To", "Equal", "bob@example.test", "Hello,Invoice 1")]
        [InlineData("CC", "Contains", "carol", "Invoice 1")]
        [InlineData("Subject", "Expression", "^invoice \\d$", "Invoice 2,Invoice 1")]
        [InlineData("Body", "Contains", "second", "Invoice 2")]
        [InlineData("Date", "Equal", "01/12/2026", "Hello")]
        [InlineData("Date", "Less", "01/12/2026", "Invoice 1")]
        [InlineData("Date", "Greater", "01/12/2026", "Invoice 2")]
        [InlineData("Date", "GreaterOrEqual", "01/12/2026", "Invoice 2,Hello")]
        [InlineData("Date", "LessOrEqual", "01/12/2026", "Hello,Invoice 1")]
        [InlineData("Time", "Greater", "12:00:00", "Hello")]
        [InlineData("AttachmentName", "Equal", "report.pdf", "Invoice 1")]
        [InlineData("AttachmentExtension", "Equal", "csv", "Invoice 2")]
        [InlineData("AttachmentSize", "GreaterOrEqual", "2", "Invoice 1")]
        [InlineData("AttachmentCount", "Equal", "2", "Invoice 2")]
        [InlineData("LastChecked", "Greater", "01/11/2026 00:00:00", "Invoice 2,Hello")]
        public void AFilterSelectsItsMessages(string field, string op, string value, string expected)
        {
            var construct = MailServer.Construct("filters", 10143);
            // Every row goes through IMAP on the plain port, with one filter each.
            var messages = MailClientTests.Fetch(new ImapClient(construct), new EmailFilter { FieldName = field, Operator = op, FieldValue = value });
            Assert.Equal(expected, string.Join(",", messages.Select(m => m["Subject"])));
        }
    }
}
