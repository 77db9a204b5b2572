/*
 * Registers the email trigger with the host, tying it to its construct and binder types, and
 * supplies its display text, icons, help topic and a one-line summary. Display strings and the
 * base icon come from R members, and the sized icons are cut from that base icon through
 * IconHelper.
 */
using System.ComponentModel;
using System.Text;
using BelveNex.Constructs.v11;
using BelveNex.Resources.Triggers.Email;
using BelveNex.Triggers.Email.Binders;
using BelveNex.Triggers.Email.Constructs;
using BelveNex.Triggers.Email.Utilities;
using BelveNex.Utilities.v11;
using Rebex.Mail;
using BelveNex.Triggers.Email.Core;
using BelveNex.Triggers.Email.Enums;
using Rebex.Net;
using Microsoft.Win32;

namespace BelveNex.Triggers.Email.Triggers
{
    [Trigger("amemailtrigger",
          Construct = typeof(EmailTriggerConstruct),
          Binder = typeof(EmailBinder),
          LicenseId = "XC338960-A842-4950-A217-98BB95511E08")]
    public class EmailTrigger : Trigger
    {
        public override string VectorDrawingBrush
        {
            get
            {
                return R.VectorDrawingBrush;
            }
        }

        public override string Label
        {
            get
            {
                return R.TriggerLabel;
            }
        }

        public override string Title
        {
            get { return R.TriggerTitle; }
        }

        public override string Description
        {
            get { return R.TriggerDescription; }
        }

        /// <summary>
        /// Each icon getter renders a new Icon from R.EmailTriggerIcon on every access instead of
        /// keeping one.
        /// </summary>
        public override System.Drawing.Icon TriggerIcon16 => R.EmailTriggerIcon.GetSize16();
        public override System.Drawing.Icon TriggerIcon24 => R.EmailTriggerIcon.GetSize24();
        public override System.Drawing.Icon TriggerIcon32 => R.EmailTriggerIcon.GetSize32();
        public override System.Drawing.Icon TriggerIcon48 => R.EmailTriggerIcon.GetSize48();
        public override System.Drawing.Icon TriggerIcon64 => R.EmailTriggerIcon.GetSize64();

        /// <summary>
        /// Any host suite other than Belvenex falls through to the _XC help topic.
        /// </summary>
        public override HelpTopics HelpTopic => (Library.Suite == HostSuite.Belvenex ? HelpTopics.TGR_Email : HelpTopics.TGR_Email_XC);

        protected override void Describe(IBinder binder, StringBuilder sb)
        {
            // A binder of any other type leaves sb untouched, so the summary stays empty.
            if (!(binder is EmailBinder efb)) return;
            // Received reads "incoming"; every other EmailFilterType value reads "outgoing".
            sb.AppendFormat("Trigger when there is an {0} mail that meets certain rules or conditions.",
                efb.EmailFilterType == EmailFilterType.Received ? "incoming" : "outgoing");
        }
    }
}
