/*
 * Helpers for the email trigger: authentication name lists, splitting an EWS URL, the
 * pipe-separated filter text, and message filtering. Each EmailFilter's field name and operator
 * are parsed into EmailFilterEnum and CompareOperator, then tested through typed IsMatching
 * overloads. IsMailMessageMatchAllCriteria tests a Rebex MailMessage against every filter, while
 * the EWS and WebDAV variants apply only attachment filters. All three combine results with AND
 * and stop at the first filter that fails.
 */
using BelveNex.Constructs.v11;
using BelveNex.Triggers.Email.Constructs;
using BelveNex.Triggers.Email.Enums;
using BelveNex.Utilities.v11;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Exchange.WebServices.Data;
using Rebex.Mail;
using Rebex.Net;
using Independentsoft.Webdav.Exchange;
using Independentsoft.Webdav.Exchange.Properties;

namespace BelveNex.Triggers.Email.Utilities
{
    public static class Utility
    {
        /// <summary>
        /// Member names of the Rebex SMTP authentication enum as strings; the IMAP and POP3 methods
        /// below do the same for their enums.
        /// </summary>
        public static IEnumerable<string> GetSmtpAuthentication()
        {
            return Enum.GetNames(typeof(SmtpAuthentication));
        }

        public static IEnumerable<string> GetImapAuthentication()
        {
            return Enum.GetNames(typeof(ImapAuthentication));
        }

        public static IEnumerable<string> GetPop3Authentication()
        {
            return Enum.GetNames(typeof(Pop3Authentication));
        }

        public static EWSUrlConstruct BuildEWSUrlConstruct(string externalEWSUrl)
        {
            var construct = new EWSUrlConstruct();
            if (!string.IsNullOrWhiteSpace(externalEWSUrl))
            {
                var urlArray = externalEWSUrl.Split(new char[] { ':', '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (urlArray.Length == 4)
                {
                    construct.Protocol = urlArray[0].StringToEnum(HttpProtocol.Http);
                    construct.Server = urlArray[1];
                    construct.EmailAddress = urlArray[3];
                }
            }

            return construct;
        }

        /// <summary>
        /// Reads one filter of the EMAILFILTERS attribute: "FieldName|Operator|FieldValue". The value
        /// comes last, so it may itself hold the separator.
        /// </summary>
        public static EmailFilter ToEmailFilter(this string amlString)
        {
            // With fewer than two separators the array is too short and the indexing throws
            // IndexOutOfRangeException; "Subject|Contains|a|b" gives the value "a|b".
            var parts = amlString.Split(new char[] { '|' }, 3);
            return new EmailFilter { FieldName = parts[0], Operator = parts[1], FieldValue = parts[2] };
        }

        /// <summary>
        /// Writes one filter for the EMAILFILTERS attribute; ToEmailFilter reads it back.
        /// </summary>
        public static string ToAmlString(this EmailFilter filter)
        {
            // Only FieldValue can hold '|' and still read back unchanged; a separator in FieldName
            // or Operator would shift the parts.
            return string.Join("|", filter.FieldName, filter.Operator, filter.FieldValue);
        }

        #region Matching and Filtering utilities
        /// <summary>
        /// Equal and NotEqual are ordinal and case-insensitive, Contains and NotContains lower-case
        /// both sides, and Expression runs filterValue as a case-insensitive regex built on each
        /// call. Any other operator, such as Greater, returns false.
        /// </summary>
        public static bool IsMatching(this string messageValue, string filterValue, CompareOperator cmpOperator)
        {
            switch (cmpOperator)
            {
                case CompareOperator.Equal:
                    return string.Equals(messageValue, filterValue, StringComparison.OrdinalIgnoreCase);
                case CompareOperator.NotEqual:
                    return !string.Equals(messageValue, filterValue, StringComparison.OrdinalIgnoreCase);
                case CompareOperator.Contains:
                    // Unlike Equal, these throw NullReferenceException when either value is null.
                    return messageValue.ToLower().Contains(filterValue.ToLower());
                case CompareOperator.NotContains:
                    return !messageValue.ToLower().Contains(filterValue.ToLower());
                case CompareOperator.Expression:
                    // An invalid pattern makes the Regex constructor throw ArgumentException.
                    Regex regex = new Regex(filterValue, RegexOptions.IgnoreCase);
                    return regex.IsMatch(messageValue);
            }
            return false;
        }

        /// <summary>
        /// DateTime.Equals compares ticks only and ignores Kind; Contains and Expression fall
        /// through to false.
        /// </summary>
        public static bool IsMatching(this DateTime messageValue, DateTime filterValue, CompareOperator cmpOperator)
        {
            switch (cmpOperator)
            {
                case CompareOperator.Equal:
                    return messageValue.Equals(filterValue);
                case CompareOperator.NotEqual:
                    return !messageValue.Equals(filterValue);
                case CompareOperator.Greater:
                    return messageValue > filterValue;
                case CompareOperator.GreaterOrEqual:
                    return messageValue >= filterValue;
                case CompareOperator.Less:
                    return messageValue < filterValue;
                case CompareOperator.LessOrEqual:
                    return messageValue <= filterValue;
            }
            return false;
        }

        /// <summary>
        /// Same ordering tests for times of day; text operators return false.
        /// </summary>
        public static bool IsMatching(this TimeSpan messageValue, TimeSpan filterValue, CompareOperator cmpOperator)
        {
            switch (cmpOperator)
            {
                case CompareOperator.Equal:
                    return messageValue.Equals(filterValue);
                case CompareOperator.NotEqual:
                    return !messageValue.Equals(filterValue);
                case CompareOperator.Greater:
                    return messageValue > filterValue;
                case CompareOperator.GreaterOrEqual:
                    return messageValue >= filterValue;
                case CompareOperator.Less:
                    return messageValue < filterValue;
                case CompareOperator.LessOrEqual:
                    return messageValue <= filterValue;
            }
            return false;
        }

        /// <summary>
        /// Same for whole numbers such as kilobytes or attachment counts.
        /// </summary>
        public static bool IsMatching(this int messageValue, int filterValue, CompareOperator cmpOperator)
        {
            switch (cmpOperator)
            {
                case CompareOperator.Equal:
                    return messageValue.Equals(filterValue);
                case CompareOperator.NotEqual:
                    return !messageValue.Equals(filterValue);
                case CompareOperator.Greater:
                    return messageValue > filterValue;
                case CompareOperator.GreaterOrEqual:
                    return messageValue >= filterValue;
                case CompareOperator.Less:
                    return messageValue < filterValue;
                case CompareOperator.LessOrEqual:
                    return messageValue <= filterValue;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Starts true and ANDs in each filter, so an empty list matches every message; the loop
        /// stops at the first filter that fails.
        /// </summary>
        public static bool IsMailMessageMatchAllCriteria(MailMessage message, List<EmailFilter> emailFilters)
        {
            bool isMatching = true;
            foreach (EmailFilter filter in emailFilters)
            {
                // LastChecked ignores its Operator and asks whether the message's local time is
                // strictly later than the stored moment, parsed with the invariant culture.
                if (filter.FieldName == "LastChecked")
                {
                    isMatching &= message.Date.LocalTime.IsMatching(DateTime.Parse(filter.FieldValue, CultureInfo.InvariantCulture), CompareOperator.Greater);
                    if (!isMatching) break;
                }
                else
                {
                    // Enum.Parse is case-sensitive here and throws ArgumentException for a name or
                    // operator the enum lacks.
                    var filterIdentifier = (EmailFilterEnum)Enum.Parse(typeof(EmailFilterEnum), filter.FieldName);
                    var cmpOperator = (CompareOperator)Enum.Parse(typeof(CompareOperator), filter.Operator);
                    // A field name with no case below leaves the result unchanged.
                    switch (filterIdentifier)
                    {
                        case EmailFilterEnum.From:
                            // Address lists are compared through their ToString text, so Contains
                            // searches the whole list at once.
                            isMatching &= message.From.ToString().IsMatching(filter.FieldValue, cmpOperator);
                            break;
                        case EmailFilterEnum.To:
                            isMatching &= message.To.ToString().IsMatching(filter.FieldValue, cmpOperator);
                            break;
                        case EmailFilterEnum.CC:
                            isMatching &= message.CC.ToString().IsMatching(filter.FieldValue, cmpOperator);
                            break;
                        case EmailFilterEnum.Subject:
                            isMatching &= message.Subject.IsMatching(filter.FieldValue, cmpOperator);
                            break;
                        case EmailFilterEnum.Body:
                            isMatching &= message.BodyText.IsMatching(filter.FieldValue, cmpOperator);
                            break;
                        case EmailFilterEnum.Date:
                            // Only the message's local calendar day is compared, so a filter value
                            // carrying a time of day never equals it.
                            isMatching &= message.Date.LocalTime.Date.IsMatching(DateTime.Parse(filter.FieldValue, CultureInfo.InvariantCulture), cmpOperator);
                            break;
                        case EmailFilterEnum.Time:
                            // Filter "14:30" with Greater matches a message sent at 15:00 local
                            // time and fails one sent at exactly 14:30.
                            isMatching &= message.Date.LocalTime.TimeOfDay.IsMatching(TimeSpan.Parse(filter.FieldValue, CultureInfo.InvariantCulture), cmpOperator);
                            break;
                        case EmailFilterEnum.AttachmentName:
                            // x &= a || b assigns x & (a || b): one matching attachment or
                            // Resources entry is enough for this filter.
                            isMatching &= message.Attachments.Any(x => x.DisplayName.IsMatching(filter.FieldValue, cmpOperator))
                                || message.Resources.Any(x => x.FileName.IsMatching(filter.FieldValue, cmpOperator));
                            break;
                        case EmailFilterEnum.AttachmentExtension:
                            // The extension is the text after the last dot, so "report.tar.gz"
                            // gives "gz"; a name with no dot is compared whole.
                            isMatching &= message.Attachments.Any(x => x.FileName.Split(new char[] { '.' }).Last().IsMatching(filter.FieldValue, cmpOperator))
                                || message.Resources.Any(x => x.FileName.Split(new char[] { '.' }).Last().IsMatching(filter.FieldValue, cmpOperator));
                            break;
                        case EmailFilterEnum.AttachmentSize:
                            // Bytes are cast to int, then divided by 1024, rounding down to whole
                            // kilobytes: 1536 bytes gives 1.
                            isMatching &= message.Attachments.Any(x => ((int)x.GetContentLength() / 1024).IsMatching(int.Parse(filter.FieldValue), cmpOperator))
                                || message.Resources.Any(x => ((int)x.GetContentLength() / 1024).IsMatching(int.Parse(filter.FieldValue), cmpOperator));
                            break;
                        case EmailFilterEnum.AttachmentCount:
                            // Attachments and Resources entries are counted together.
                            isMatching &= (message.Attachments.Count + message.Resources.Count).IsMatching(int.Parse(filter.FieldValue), cmpOperator);
                            break;
                    }
                    if (!isMatching) break;
                }
            }
            return isMatching;
        }

        /// <summary>
        /// Applies only the four attachment filters to an EWS message; From, Subject, Date and the
        /// rest pass untouched, and LastChecked entries are dropped before Enum.Parse sees them.
        /// </summary>
        public static bool IsEmailMessageMatchAttachments(EmailMessage message, List<EmailFilter> emailFilters)
        {
            bool isMatching = true;
            foreach (EmailFilter filter in emailFilters.Where(f => f.FieldName != "LastChecked"))
            {
                var filterIdentifier = (EmailFilterEnum)Enum.Parse(typeof(EmailFilterEnum), filter.FieldName);
                var cmpOperator = (CompareOperator)Enum.Parse(typeof(CompareOperator), filter.Operator);
                switch (filterIdentifier)
                {
                    case EmailFilterEnum.AttachmentName:
                        isMatching &= message.Attachments.Any(x => x.Name.IsMatching(filter.FieldValue, cmpOperator));
                        break;
                    case EmailFilterEnum.AttachmentExtension:
                        // A leading dot is stripped, so ".pdf" and "pdf" both match an attachment
                        // named "a.pdf" under Equal.
                        var strFilterValue = filter.FieldValue.StartsWith(".") ? filter.FieldValue.Substring(1) : filter.FieldValue;
                        isMatching &= message.Attachments.Any(x => x.Name.Split(new char[] { '.' }).Last().IsMatching(strFilterValue, cmpOperator));
                        break;
                    case EmailFilterEnum.AttachmentSize:
                        // The attachment's int Size in bytes is divided by 1024, flooring to whole
                        // kilobytes.
                        isMatching &= message.Attachments.Any(x => (x.Size / 1024).IsMatching(int.Parse(filter.FieldValue), cmpOperator));
                        break;
                    case EmailFilterEnum.AttachmentCount:
                        isMatching &= message.Attachments.Count.IsMatching(int.Parse(filter.FieldValue), cmpOperator);
                        break;
                }
                if (!isMatching) break;
            }
            return isMatching;
        }

        /// <summary>
        /// WebDAV variant: extension, size and count come from record properties, and
        /// AttachmentName filters have no case here, so they pass.
        /// </summary>
        public static bool IsSearchResultMatchAttachments(SearchResultRecord message, List<EmailFilter> emailFilters)
        {
            bool isMatching = true;
            foreach (EmailFilter filter in emailFilters.Where(f => f.FieldName != "LastChecked"))
            {
                var filterIdentifier = (EmailFilterEnum)Enum.Parse(typeof(EmailFilterEnum), filter.FieldName);
                var cmpOperator = (CompareOperator)Enum.Parse(typeof(CompareOperator), filter.Operator);
                switch (filterIdentifier)
                {
                    case EmailFilterEnum.AttachmentExtension:
                        // Only the single AttachmentFileName property value is examined, not each
                        // attachment.
                        isMatching &= message.GetProperty(MessageProperty.AttachmentFileName).Value.Split(new char[] { '.' }).Last().IsMatching(filter.FieldValue, cmpOperator);
                        break;
                    case EmailFilterEnum.AttachmentSize:
                        // The Size property text is parsed and compared without division;
                        // int.Parse throws FormatException on non-numeric text.
                        isMatching &= int.Parse(message.GetProperty(ItemProperty.Size).Value).IsMatching(int.Parse(filter.FieldValue), cmpOperator);
                        break;
                    case EmailFilterEnum.AttachmentCount:
                        // The record's ChildCount property is what the count filter compares.
                        isMatching &= int.Parse(message.GetProperty(ItemProperty.ChildCount).Value).IsMatching(int.Parse(filter.FieldValue), cmpOperator);
                        break;
                }
                if (!isMatching) break;
            }
            return isMatching;
        }
    }
}
