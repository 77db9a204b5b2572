/*
 * Checks EmailTrigger's registration and display members: the attribute found by reflection, the
 * icon sizes, the summary text for each filter type, and the help topic for each host suite. The
 * help topic test changes the static Library.Suite and restores it in finally.
 */
using System;
using System.Linq;
using System.Reflection;
using BelveNex.Constructs.v11;
using BelveNex.Triggers.Email.Binders;
using BelveNex.Triggers.Email.Enums;
using BelveNex.Triggers.Email.Triggers;
using BelveNex.Utilities.v11;
using Xunit;

namespace BelveNex.Triggers.Email.Tests
{
    public class TriggerTests
    {
        [Fact]
        public void AttributeNamesTheBinderAndConstruct()
        {
            var attribute = typeof(EmailTrigger).GetCustomAttribute<TriggerAttribute>();
            // The name, binder and construct type come from the TriggerAttribute on the class.
            Assert.Equal("amemailtrigger", attribute.Name);
            Assert.Equal(typeof(EmailBinder), attribute.Binder);
            Assert.Equal(typeof(EmailTriggerConstruct), attribute.Construct);
            var trigger = new EmailTrigger();
            // Concatenation turns nulls into empty text, so this passes when any one of the four
            // members has text.
            Assert.False(string.IsNullOrEmpty(trigger.Label + trigger.Title + trigger.Description + trigger.VectorDrawingBrush));
        }

        [Fact]
        public void IconsComeOutAtTheirSizes()
        {
            var trigger = new EmailTrigger();
            var icons = new[] { trigger.TriggerIcon16, trigger.TriggerIcon24, trigger.TriggerIcon32, trigger.TriggerIcon48, trigger.TriggerIcon64 };
            // The five icons must be square, at 16, 24, 32, 48 and 64 pixels in that order.
            Assert.Equal(new[] { 16, 24, 32, 48, 64 }, icons.Select(i => i.Width));
            Assert.Equal(new[] { 16, 24, 32, 48, 64 }, icons.Select(i => i.Height));
        }

        [Fact]
        public void DescribeFollowsTheFilterType()
        {
            var trigger = new EmailTrigger();
            Assert.Contains("an incoming mail", trigger.GetSummary(new EmailBinder { EmailFilterType = EmailFilterType.Received }));
            Assert.Contains("an outgoing mail", trigger.GetSummary(new EmailBinder { EmailFilterType = EmailFilterType.Sent }));
            // A binder that is not an EmailBinder gets an empty summary.
            Assert.Equal(string.Empty, trigger.GetSummary(new EmailServerBinder()));
        }

        [Fact]
        public void HelpTopicFollowsTheHostSuite()
        {
            var trigger = new EmailTrigger();
            try
            {
                Library.Suite = HostSuite.BelvenexXC;
                Assert.Equal(HelpTopics.TGR_Email_XC, trigger.HelpTopic);
                Library.Suite = HostSuite.Belvenex;
                Assert.Equal(HelpTopics.TGR_Email, trigger.HelpTopic);
            }
            finally
            {
                // Library.Suite is static, so it is reset even when an assert fails, which keeps
                // other tests from seeing the XC suite.
                Library.Suite = HostSuite.Belvenex;
            }
        }
    }
}
