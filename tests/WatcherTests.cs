/*
 * Checks that EmailWatcher reports only matching mail delivered after the watcher was created, and
 * reports each message once.
 */
using System;
using System.Linq;
using System.Threading;
using BelveNex.Constructs.v11;
using BelveNex.Triggers.Email.Core;
using Xunit;

namespace BelveNex.Triggers.Email.Tests
{
    public class WatcherTests
    {
        [Fact]
        public void OnlyMailDeliveredAfterTheLastPollFires()
        {
            MailServer.Clear("watcher");
            MailServer.Deliver("watcher", "Old", DateTime.Now.AddMinutes(-5));
            // The binder is loaded from trigger XML with a subject filter. The XML holds no
            // password, so it is set before Save copies the binder into the construct.
            var binder = BinderTests.Load("<amemailtrigger PROTOCOLTYPE='imap' SERVER='127.0.0.1' PORT='10143' USERNAME='watcher' EMAILFILTERS='Subject|Contains|new'/>");
            binder.Password = "pass-watcher";
            var construct = new EmailTriggerConstruct();
            binder.Save(construct);
            var watcher = new EmailWatcher(construct);

            // Keeps the next deliveries more than a second after the watcher was created.
            Thread.Sleep(1100);
            MailServer.Deliver("watcher", "New one", DateTime.Now.AddMinutes(1));
            MailServer.Deliver("watcher", "Other", DateTime.Now);
            // Old arrived before the watcher and Other fails the filter, which leaves New one. Its
            // arrival time is a minute ahead, so it still lies after the later polls, yet the
            // empty polls show it fires only once.
            Assert.Equal("New one", Assert.Single(watcher.Poll())["Subject"]);
            Assert.Empty(watcher.Poll());
            Assert.Empty(watcher.Poll());
        }
    }
}
