// Part of the stand-ins, not of any library: what they share. The EWS and WebDAV stand-ins' mailbox
// store on disk, $EXCHANGE_STANDIN_ROOT/<host>/..., and how their servers order a stored value against
// a filter's; and a MIME part's decoded size, which the Rebex and EWS stand-ins report.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;
using MimeKit;

namespace BelveNex.StandIns
{
    internal static class MailStore
    {
        internal static string Root => Environment.GetEnvironmentVariable("EXCHANGE_STANDIN_ROOT") ?? string.Empty;

        /// <summary>The store folder of a host's mailbox; no folder is an unreachable server.</summary>
        internal static string Mailbox(string host)
        {
            string mailbox = Path.Combine(Root, host);
            if (!Directory.Exists(mailbox))
                throw new WebException("Unable to connect to the remote server", WebExceptionStatus.ConnectFailure);
            return mailbox;
        }

        /// <summary>Orders a stored value against a filter's value; text compares without regard to case.</summary>
        internal static int Compare(object actual, object value) =>
            actual is string text ? string.Compare(text, Convert.ToString(value, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
                : Comparer.Default.Compare(actual, value);

        /// <summary>The decoded length of the part's content in bytes.</summary>
        internal static long DecodedLength(MimePart part)
        {
            using (var stream = new MemoryStream())
            {
                part.Content.DecodeTo(stream);
                return stream.Length;
            }
        }
    }
}
