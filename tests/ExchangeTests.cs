using System;
using System.IO;
using System.Linq;
using BelveNex.Constructs.v11;
using BelveNex.Triggers.Email.Binders;
using BelveNex.Resources.Triggers.Email;
using BelveNex.Triggers.Email.Clients;
using BelveNex.Triggers.Email.Enums;
using Microsoft.Win32;
using Xunit;

namespace BelveNex.Triggers.Email.Tests
{
    /// <summary>ExchangeClient and Discover over the EWS stand-in's mailbox store.</summary>
    public class ExchangeTests
    {
        /// <summary>
        /// The host decides which store folder is read, and the address is always user@host.
        /// </summary>
        internal static EmailConstruct Ews(string host, string folder = "Inbox") => new EmailConstruct
        {
            ProtocolType = GetEmailProtocol.EWS,
            Server = host,
            EmailAddress = "user@" + host,
            UserName = "user",
            Password = "pass",
            CurrentFolder = folder
        };

        static ExchangeTests()
        {
            string inbox = ExchangeStore.Folder("ews-filters.example.test");
            // The seeded data is: Invoice 1 (Jan 10 09:30, cc carol and dan, attachment
            // report.pdf), Hello (Jan 12 15:00, from dave) and Invoice 2 (Jan 15 11:00, to erin
            // and frank, attachments a.txt and b.csv).
            ExchangeStore.Put(inbox, "Invoice 1", new DateTime(2026, 1, 10, 9, 30, 0), cc: "carol@example.test, dan@example.test", body: "pay now", attachments: ("report.pdf", 3000));
            ExchangeStore.Put(inbox, "Hello", new DateTime(2026, 1, 12, 15, 0, 0), from: "dave@example.test", body: "hi there");
            ExchangeStore.Put(inbox, "Invoice 2", new DateTime(2026, 1, 15, 11, 0, 0), to: "erin@example.test, frank@example.test", body: "second", attachments: new[] { ("a.txt", 100), ("b.csv", 1500) });
        }

        [Fact]
        public void TheBuiltEndpointIsStoredAndReadBack()
        {
            ExchangeStore.Put(ExchangeStore.Folder("ews-registry.example.test"), "Stored", DateTime.Now.AddHours(-1));
            var construct = Ews("ews-registry.example.test");
            Assert.Equal("Stored", Assert.Single(MailClientTests.Fetch(new ExchangeClient(construct)))["Subject"]);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(EmailBinder.EmailTriggerRegPath))
                Assert.Equal("user@ews-registry.example.test|https://ews-registry.example.test/ews/exchange.asmx|", key.GetValue("user@ews-registry.example.test"));

            var later = Ews("ews-registry.example.test");
            // Server now names another host, yet the stored message must still be found, so the
            // endpoint saved for this address is expected to win over one built from Server.
            later.Server = "elsewhere.example.test";
            Assert.Equal("Stored", Assert.Single(MailClientTests.Fetch(new ExchangeClient(later)))["Subject"]);
        }

        [Fact]
        public void MessagesComePagedFromAFolderPath()
        {
            string reports = ExchangeStore.Folder("ews-paging.example.test", "Inbox/Reports");
            // The 25 reports are one hour apart from Feb 1. "Other" is dated later but fails the
            // filter, and the lowercase "report" must still match "Report".
            for (int i = 1; i <= 25; i++)
                ExchangeStore.Put(reports, $"Report {i:00}", new DateTime(2026, 2, 1).AddHours(i));
            ExchangeStore.Put(reports, "Other", new DateTime(2026, 2, 3));

            var messages = MailClientTests.Fetch(new ExchangeClient(Ews("ews-paging.example.test", "Inbox/Reports")),
                new EmailFilter { FieldName = "Subject", Operator = "Contains", FieldValue = "report" });

            // All 25 must come back, newest first.
            Assert.Equal(Enumerable.Range(1, 25).Reverse().Select(i => $"Report {i:00}"), messages.Select(m => m["Subject"]));
            // Every message must carry its own SequenceNumber.
            Assert.Equal(25, messages.Select(m => m["SequenceNumber"]).Distinct().Count());
            // EWS gives From and To as EWS address types, whereas the WebDAV tests read them as
            // plain strings.
            Assert.Equal("alice@example.test", ((Microsoft.Exchange.WebServices.Data.EmailAddress)messages[0]["From"]).Address);
            Assert.Equal("bob@example.test", ((Microsoft.Exchange.WebServices.Data.EmailAddressCollection)messages[0]["To"]).Single().Address);
            Assert.StartsWith("<", (string)messages[0]["InternetMessageId"]);
        }

        /// <summary>
        /// Results are in the client's order, newest first. Date compares calendar days, so Equal
        /// 01/12/2026 gives only Hello. Time compares the full moment, so after noon on Jan 12
        /// gives Invoice 2 and Hello. LastChecked after 4 PM on Jan 12 excludes Hello at 15:00.
        /// Messages with no cc count as not containing carol.
        /// </summary>
        [Theory]
        [InlineData("Subject", "Contains", "invoice", "Invoice 2,Invoice 1")]
        [InlineData("Date", "Equal", "01/12/2026", "Hello")]
        [InlineData("Date", "NotEqual", "01/12/2026", "Invoice 2,Invoice 1")]
        [InlineData("Date", "Greater", "01/12/2026", "Invoice 2")]
        [InlineData("Date", "LessOrEqual", "01/12/2026", "Hello,Invoice 1")]
        [InlineData("Time", "Greater", "01/12/2026 12:00:00", "Invoice 2,Hello")]
        [InlineData("LastChecked", "Greater", "01/12/2026 04:00:00.000 PM", "Invoice 2")]
        [InlineData("AttachmentName", "Equal", "report.pdf", "Invoice 1")]
        [InlineData("AttachmentExtension", "Equal", ".csv", "Invoice 2")]
        [InlineData("AttachmentSize", "GreaterOrEqual", "2", "Invoice 1")]
        [InlineData("AttachmentCount", "Equal", "2", "Invoice 2")]
        [InlineData("From", "Equal", "dave@example.test", "Hello")]
        [InlineData("From", "NotContains", "alice", "Hello")]
        [InlineData("To", "Contains", "erin", "Invoice 2")]
        [InlineData("To", "NotContains", "erin", "Hello,Invoice 1")]
        [InlineData("To", "NotEqual", "erin@example.test", "Hello,Invoice 1")]
        [InlineData("CC", "Contains", "carol", "Invoice 1")]
        [InlineData("CC", "NotContains", "carol", "Invoice 2,Hello")]
        [InlineData("CC", "NotEqual", "carol@example.test", "Invoice 2,Hello")]
        [InlineData("Body", "Contains", "second", "Invoice 2")]
        public void AFilterSelectsItsMessages(string field, string op, string value, string expected)
        {
            var messages = MailClientTests.Fetch(new ExchangeClient(Ews("ews-filters.example.test")), new EmailFilter { FieldName = field, Operator = op, FieldValue = value });
            Assert.Equal(expected, string.Join(",", messages.Select(m => m["Subject"])));
        }

        /// <summary>
        /// The version file holds a number that must map to a version name, and with no file the
        /// result is Exchange2013.
        /// </summary>
        [Theory]
        [InlineData(null, "Exchange2013")]
        [InlineData("14.0", "Exchange2010")]
        [InlineData("14.1", "Exchange2010_SP1")]
        [InlineData("14.3", "Exchange2010_SP2")]
        [InlineData("8.3", "Exchange2007_SP1")]
        public void AutodiscoveryFindsTheUrlAndVersion(string version, string expected)
        {
            // For example, "14.1" gives the host auto-14.1.example.test, and null gives
            // auto-none.example.test.
            string domain = $"auto-{version ?? "none"}.example.test";
            ExchangeStore.Put(ExchangeStore.Folder(domain), "Discovered", DateTime.Now.AddHours(-1));
            // The version file sits in the host folder, beside Inbox.
            if (version != null) File.WriteAllText(Path.Combine(ExchangeStore.Root, domain, "version"), version);
            var construct = Ews(domain);
            // Server is cleared, so the endpoint can come only from autodiscovery on the address's
            // domain.
            construct.Server = null;
            construct.UseAutoDiscovery = true;

            Assert.Equal("Discovered", Assert.Single(MailClientTests.Fetch(new ExchangeClient(construct)))["Subject"]);
            // Discovery writes both the URL it found and the version back into the construct.
            Assert.Equal($"https://{domain}/EWS/Exchange.asmx", construct.ExternalEWSUrl);
            Assert.Equal(expected, construct.ExchangeVersion);
        }

        [Fact]
        public void AnUnknownDomainFailsAutodiscovery()
        {
            // No store folder is made for this host, so discovery must fail: Connect throws a
            // plain Exception with R.ErrorAutoDiscoveryFailed1 as its message.
            var construct = Ews("unknown.example.test");
            construct.UseAutoDiscovery = true;
            Assert.Equal(R.ErrorAutoDiscoveryFailed1, Assert.Throws<Exception>(() => new ExchangeClient(construct).Connect()).Message);
        }
    }

    /// <summary>WebdavClient over the WebDAV stand-in's mailbox store.</summary>
    public class WebdavTests
    {
        private static EmailConstruct Webdav(string host, string authenticationType = "basic") => new EmailConstruct
        {
            ProtocolType = GetEmailProtocol.Webdav,
            MailBoxURL = $"https://{host}/exchange/user@{host}",
            AuthenticationType = authenticationType,
            UserName = "user",
            Password = "pass",
            CurrentFolder = "Inbox"
        };

        static WebdavTests()
        {
            string inbox = ExchangeStore.Folder("dav-filters.example.test");
            // These are the same three messages as in the EWS store, without cc lines or bodies.
            ExchangeStore.Put(inbox, "Invoice 1", new DateTime(2026, 1, 10, 9, 30, 0), attachments: ("report.pdf", 3000));
            ExchangeStore.Put(inbox, "Hello", new DateTime(2026, 1, 12, 15, 0, 0), from: "dave@example.test");
            ExchangeStore.Put(inbox, "Invoice 2", new DateTime(2026, 1, 15, 11, 0, 0), to: "erin@example.test", attachments: new[] { ("a.txt", 100), ("b.csv", 1500) });
        }

        [Theory]
        [InlineData("basic")]
        [InlineData("default")]
        [InlineData("form")]
        public void EachSignInReachesTheMailbox(string authenticationType)
        {
            // Each sign-in type uses its own host, so exactly one message is found in each case.
            ExchangeStore.Put(ExchangeStore.Folder($"dav-{authenticationType}.example.test"), "Reached", DateTime.Now.AddHours(-1));
            var message = Assert.Single(MailClientTests.Fetch(new WebdavClient(Webdav($"dav-{authenticationType}.example.test", authenticationType))));
            Assert.Equal("Reached", message["Subject"]);
            // WebDAV gives From as the bare address, and To as a string that contains the address.
            Assert.Equal("alice@example.test", message["From"]);
            Assert.Contains("bob@example.test", (string)message["To"]);
            Assert.NotNull(message["SequenceNumber"]);
        }

        [Theory]
        [InlineData("Subject", "Equal", "hello", "Hello")]
        [InlineData("Subject", "NotEqual", "Hello", "Invoice 1,Invoice 2")]
        [InlineData("From", "Contains", "dave", "Hello")]
        [InlineData("To", "NotContains", "bob", "Invoice 2")]
        [InlineData("Date", "Equal", "01/12/2026", "Hello")]
        [InlineData("Date", "NotEqual", "01/12/2026", "Invoice 1,Invoice 2")]
        [InlineData("Date", "Greater", "01/12/2026", "Invoice 2")]
        [InlineData("Date", "Less", "01/12/2026", "Invoice 1")]
        [InlineData("Date", "LessOrEqual", "01/12/2026", "Hello,Invoice 1")]
        [InlineData("LastChecked", "Greater", "01/12/2026 16:00:00", "Invoice 2")]
        [InlineData("AttachmentExtension", "Equal", "pdf", "Invoice 1")]
        [InlineData("AttachmentSize", "GreaterOrEqual", "4000", "Invoice 1")]
        [InlineData("AttachmentCount", "Equal", "2", "Invoice 2")]
        public void AFilterSelectsItsMessages(string field, string op, string value, string expected)
        {
            var messages = MailClientTests.Fetch(new WebdavClient(Webdav("dav-filters.example.test")), new EmailFilter { FieldName = field, Operator = op, FieldValue = value });
            Assert.Equal(expected, string.Join(",", messages.Select(m => (string)m["Subject"]).OrderBy(s => s)));
        }
    }
}
