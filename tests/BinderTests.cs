/*
 * Tests how EmailBinder saves and loads its settings, both as AML markup (an XElement wrapped in
 * AmlMarkup) and as an EmailTriggerConstruct. Load parses markup into a new binder, and Save
 * writes a binder onto a fresh element whose text is then searched and parsed again. Binder fills
 * every common setting, including two filters whose values are awkward to store. The tests check
 * that passwords, the passphrase, the tenant id and the client secret never appear as written in
 * the saved text but still come back on load, and they also cover legacy protocol names, the
 * WebDAV mailbox URL, the proxy rules and the refusal of foreign construct types.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Linq;
using BelveNex.Constructs.v11;
using BelveNex.Resources.Triggers.Email;
using BelveNex.Triggers.Email.Binders;
using BelveNex.Triggers.Email.Enums;
using BelveNex.Triggers.Email.Utilities;
using Xunit;

namespace BelveNex.Triggers.Email.Tests
{
    public class BinderTests
    {
        /// <summary>
        /// The binder reads attributes from whatever element it is given, so the tests also load
        /// elements named t.
        /// </summary>
        internal static EmailBinder Load(string markup)
        {
            var binder = new EmailBinder();
            binder.Load(new AmlMarkup(XElement.Parse(markup)));
            return binder;
        }

        internal static XElement Save(EmailBinder binder)
        {
            // Save adds its attributes to this element, and the element is returned so its text
            // can be checked for secrets and parsed again.
            var element = new XElement("amemailtrigger");
            binder.Save(new AmlMarkup(element));
            return element;
        }

        private static EmailBinder Binder(GetEmailProtocol protocol)
        {
            // Loading empty markup first gives the binder its defaults, and the settings below
            // then override them.
            var binder = Load("<amemailtrigger/>");
            binder.ProtocolType = protocol;
            binder.EmailAddress = "bob@example.test";
            binder.Server = "mail.example.test";
            binder.UserName = "bob";
            binder.Password = "s3cret-pass";
            binder.PollingInterval = 30;
            binder.EmailFilterType = EmailFilterType.Sent;
            // The first value contains the pipe that also separates the parts of ToAmlString, and
            // the second value is empty, so the round trip has to keep both intact.
            binder.EmailFilters = new ObservableCollection<EmailFilter>
            {
                new EmailFilter { FieldName = "Subject", Operator = "Contains", FieldValue = "a|b" },
                new EmailFilter { FieldName = "From", Operator = "Equal", FieldValue = "" }
            };
            return binder;
        }

        [Theory]
        [InlineData(GetEmailProtocol.Webdav)]
        [InlineData(GetEmailProtocol.EWS)]
        public void MarkupRoundTripKeepsTheSettings(GetEmailProtocol protocol)
        {
            var binder = Binder(protocol);
            binder.HttpProtocol = HttpProtocol.Http;
            binder.CurrentFolder = "Inbox/Reports";
            binder.ProxyType = ProxyType.Http;
            binder.ProxyServer = "127.0.0.1";
            binder.ProxyPort = "8888";
            binder.ProxyUserName = "proxyuser";
            binder.ProxyPassword = "proxy-pass";
            binder.Timeout = protocol == GetEmailProtocol.Webdav ? "60" : "100";
            XElement saved = Save(binder);
            // Neither password may appear in the saved text as it was given, yet the loaded binder
            // below must return both unchanged.
            Assert.DoesNotContain("s3cret-pass", saved.ToString());
            Assert.DoesNotContain("proxy-pass", saved.ToString());

            var loaded = Load(saved.ToString());
            Assert.Equal(protocol, loaded.ProtocolType);
            Assert.Equal(HttpProtocol.Http, loaded.HttpProtocol);
            Assert.Equal("bob@example.test", loaded.EmailAddress);
            Assert.Equal("mail.example.test", loaded.Server);
            Assert.Equal("s3cret-pass", loaded.Password);
            Assert.Equal("Inbox/Reports", loaded.CurrentFolder);
            Assert.Equal(binder.Timeout, loaded.Timeout);
            Assert.Equal(30, loaded.PollingInterval);
            Assert.Equal(EmailFilterType.Sent, loaded.EmailFilterType);
            // ToAmlString joins field, operator and value with pipes and does not escape the
            // value, so "a|b" gives "Subject|Contains|a|b". FieldValue is checked separately
            // because that string alone cannot show where the value starts.
            Assert.Equal(new[] { "Subject|Contains|a|b", "From|Equal|" }, new[] { loaded.EmailFilters[0].ToAmlString(), loaded.EmailFilters[1].ToAmlString() });
            Assert.Equal("a|b", loaded.EmailFilters[0].FieldValue);
            Assert.Equal(ProxyType.Http, loaded.ProxyType);
            Assert.Equal("8888", loaded.ProxyPort);
            Assert.Equal("proxy-pass", loaded.ProxyPassword);
        }

        [Fact]
        public void AnImapTriggerKeepsPortSecurityAuthTypeAndCertificate()
        {
            var binder = Binder(GetEmailProtocol.Imap);
            binder.Port = "993";
            binder.Security = Security.Implicit;
            binder.AuthType = "Plain";
            binder.Certificate = "/certs/client.pfx";
            binder.Passphrase = "pfx-pass";
            XElement saved = Save(binder);
            // The certificate passphrase is kept out of the saved text just as the passwords are.
            Assert.DoesNotContain("pfx-pass", saved.ToString());

            var loaded = Load(saved.ToString());
            Assert.Equal(GetEmailProtocol.Imap, loaded.ProtocolType);
            Assert.Equal(new[] { "993", "Plain", "/certs/client.pfx", "pfx-pass" }, new[] { loaded.Port, loaded.AuthType, loaded.Certificate, loaded.Passphrase });
            Assert.Equal(Security.Implicit, loaded.Security);
            Assert.Equal("s3cret-pass", loaded.Password);
        }

        [Fact]
        public void OnlineSecretsRoundTripEncrypted()
        {
            var binder = Binder(GetEmailProtocol.EWSOnline);
            binder.TenantId = "tenant-1";
            binder.ClientId = "client-1";
            binder.ClientSecret = "secret-1";
            XElement saved = Save(binder);
            Assert.DoesNotContain("secret-1", saved.ToString());
            // Both the tenant id and the secret must be absent from the text. The client id is not
            // checked here.
            Assert.DoesNotContain("tenant-1", saved.ToString());

            var loaded = Load(saved.ToString());
            Assert.Equal(GetEmailProtocol.EWSOnline, loaded.ProtocolType);
            Assert.Equal(new[] { "tenant-1", "client-1", "secret-1" }, new[] { loaded.TenantId, loaded.ClientId, loaded.ClientSecret });
        }

        [Theory]
        [InlineData("EWS2007")]
        [InlineData("EWS2010")]
        public void LegacyProtocolNamesLoadAsEws(string legacy)
        {
            // Both old names load as the single EWS protocol.
            Assert.Equal(GetEmailProtocol.EWS, Load($"<t PROTOCOLTYPE='{legacy}'/>").ProtocolType);
        }

        [Fact]
        public void WebdavMailboxUrlOverridesServerAndAddress()
        {
            var binder = Load("<t PROTOCOLTYPE='webdav' SERVER='old' EMAILADDRESS='old@x' MAILBOXURL='http://dav.example.test/exchange/eve' USEFORM='YES'/>");
            Assert.Equal("dav.example.test", binder.Server);
            Assert.Equal("eve", binder.EmailAddress);
            Assert.Equal(HttpProtocol.Http, binder.HttpProtocol);
            Assert.True(binder.UseHTTP);
            Assert.Equal(WebDavAuthentication.Form, binder.WebDavAuthentication);
            Assert.Equal("100", binder.Timeout);
        }

        [Fact]
        public void ProxyDetailsLoadOnlyWithATypeAndCredentialsOnlyAsAPair()
        {
            // Without PROXYTYPE the type is None, and PROXYSERVER is not loaded.
            var none = Load("<t PROXYSERVER='p' PROXYPORT='9'/>");
            Assert.Equal(ProxyType.None, none.ProxyType);
            Assert.Null(none.ProxyServer);

            // A socks5 proxy with no PROXYPORT gets "1028", and a user name without a password
            // attribute loads as null.
            var userOnly = Load("<t PROXYTYPE='socks5' PROXYSERVER='p' PROXYUSERNAME='u'/>");
            Assert.Equal("p", userOnly.ProxyServer);
            Assert.Equal("1028", userOnly.ProxyPort);
            Assert.Null(userOnly.ProxyUserName);

            // With socks4, a user name paired with an empty password attribute still loads as
            // null.
            var socks4 = Load("<t PROXYTYPE='socks4' PROXYSERVER='p' PROXYUSERNAME='u' PROXYPASSWORD=''/>");
            Assert.Null(socks4.ProxyUserName);
        }

        [Fact]
        public void ConstructRoundTripKeepsTheSettingsAndBuildsTheWebdavUrl()
        {
            var binder = Binder(GetEmailProtocol.Webdav);
            binder.Timeout = "45";
            binder.WebDavAuthentication = WebDavAuthentication.Form;
            var construct = new EmailTriggerConstruct();
            binder.Save(construct);
            Assert.Equal("https://mail.example.test/exchange/bob@example.test", construct.MailBoxURL);
            Assert.Equal("form", construct.AuthenticationType);
            // The timeout text "45" becomes the unsigned number 45 in the construct and turns back
            // into "45" on load.
            Assert.Equal(45u, construct.Timeout);

            var loaded = new EmailBinder();
            loaded.Load(construct);
            Assert.Equal(GetEmailProtocol.Webdav, loaded.ProtocolType);
            Assert.Equal("s3cret-pass", loaded.Password);
            Assert.Equal("45", loaded.Timeout);
            Assert.Equal(30, loaded.PollingInterval);
            Assert.Equal("a|b", loaded.EmailFilters[0].FieldValue);
        }

        /// <summary>
        /// An empty TriggerConstruct subclass, so the binder can tell it apart only by its type.
        /// </summary>
        private class OtherConstruct : TriggerConstruct
        {
        }

        [Fact]
        public void AnotherConstructTypeIsRefused()
        {
            var binder = Binder(GetEmailProtocol.EWS);
            // Save accepts only an email trigger construct, and Load refuses an EmailConstruct.
            // Both fail with an InvalidCastException carrying R.ErrorIncompatibleTriggerConstruct.
            Assert.Equal(R.ErrorIncompatibleTriggerConstruct, Assert.Throws<InvalidCastException>(() => binder.Save(new OtherConstruct())).Message);
            Assert.Equal(R.ErrorIncompatibleTriggerConstruct, Assert.Throws<InvalidCastException>(() => new EmailBinder().Load(new EmailConstruct())).Message);
        }
    }
}
