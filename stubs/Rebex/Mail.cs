// Stand-in for Rebex.Mail (a paid library): a mail message with its addresses, date, text body,
// attachments and inline resources, over MimeKit's MimeMessage.
using System;
using System.Collections.Generic;
using System.Linq;
using BelveNex.StandIns;
using MimeKit;

namespace Rebex.Mail
{
    public class MailAddressCollection
    {
        private readonly InternetAddressList _addresses;

        internal MailAddressCollection(InternetAddressList addresses) { _addresses = addresses ?? new InternetAddressList(); }

        /// <summary>The addresses as a header would list them, comma separated.</summary>
        public override string ToString() => _addresses.ToString();
    }

    public class MailDateTime
    {
        internal MailDateTime(DateTimeOffset value) { LocalTime = value.LocalDateTime; }

        public DateTime LocalTime { get; }
    }

    /// <summary>An attachment or an inline resource of a message.</summary>
    public class MimePartInfo
    {
        private readonly MimePart _part;

        internal MimePartInfo(MimePart part) { _part = part; }

        public string FileName => _part.FileName ?? string.Empty;
        public string DisplayName => _part.ContentType.Name ?? FileName;

        /// <summary>The decoded length of the content in bytes.</summary>
        public long GetContentLength() => MailStore.DecodedLength(_part);
    }

    public class MailMessage
    {
        public MailMessage()
        {
            Attachments = new List<MimePartInfo>();
            Resources = new List<MimePartInfo>();
        }

        internal MailMessage(MimeMessage message)
        {
            From = new MailAddressCollection(message.From);
            To = new MailAddressCollection(message.To);
            CC = new MailAddressCollection(message.Cc);
            Subject = message.Subject;
            Date = new MailDateTime(message.Date);
            BodyText = message.TextBody;
            Attachments = message.Attachments.OfType<MimePart>().Select(p => new MimePartInfo(p)).ToList();
            // Inline parts referred to by Content-Id, such as images of an HTML body.
            Resources = message.BodyParts.OfType<MimePart>().Where(p => !p.IsAttachment && p.ContentId != null)
                .Select(p => new MimePartInfo(p)).ToList();
        }

        public MailAddressCollection From { get; set; }
        public MailAddressCollection To { get; set; }
        public MailAddressCollection CC { get; set; }
        public string Subject { get; set; }
        public MailDateTime Date { get; set; }
        public string BodyText { get; }
        public List<MimePartInfo> Attachments { get; }
        public List<MimePartInfo> Resources { get; }
    }
}
