/*
 * Tests the Exchange Online client. Online builds a construct with a tenant, client id and secret,
 * routed through a local HTTP proxy; ExchangeStore seeds the mailbox, and Fetch reads it back. A
 * wrong secret must fail at Connect while the token is being acquired.
 */
using System;
using BelveNex.Constructs.v11;
using BelveNex.Triggers.Email.Clients;
using BelveNex.Triggers.Email.Enums;
using Xunit;

namespace BelveNex.Triggers.Email.Tests
{
    /// <summary>ExchangeClient for Exchange Online, signing in through the sign-in stand-in that tests/servers.sh starts.</summary>
    public class OnlineTests
    {
        /// <summary>
        /// The secret is the only field that varies between tests; proxy port 18443 sends the
        /// client's traffic through the local proxy.
        /// </summary>
        private static EmailConstruct Online(string clientSecret) => new EmailConstruct
        {
            ProtocolType = GetEmailProtocol.EWSOnline,
            EmailAddress = "user@example.test",
            TenantId = "tenant-1",
            ClientId = "example-client",
            ClientSecret = clientSecret,
            CurrentFolder = "Inbox",
            ProxyType = ProxyType.Http,
            ProxyServer = "127.0.0.1",
            ProxyPort = "18443"
        };

        [Fact]
        public void ATokenOpensTheOnlineMailbox()
        {
            string inbox = ExchangeStore.Folder("outlook.office365.com");
            ExchangeStore.Put(inbox, "Online report", DateTime.Now.AddHours(-2));
            ExchangeStore.Put(inbox, "Other", DateTime.Now.AddHours(-1));
            // Only the message whose subject contains report should come back; the later Other
            // message is filtered out.
            var messages = MailClientTests.Fetch(new ExchangeClient(Online("example-secret")),
                new EmailFilter { FieldName = "Subject", Operator = "Contains", FieldValue = "report" });
            Assert.Equal("Online report", Assert.Single(messages)["Subject"]);
        }

        [Fact]
        public void AWrongSecretGetsNoToken()
        {
            // Assert.Throws requires exactly System.Exception, not a subclass, and the message
            // must start with the token error prefix.
            var error = Assert.Throws<Exception>(() => new ExchangeClient(Online("wrong-secret")).Connect());
            Assert.StartsWith("Error acquiring access token: ", error.Message);
        }
    }
}
