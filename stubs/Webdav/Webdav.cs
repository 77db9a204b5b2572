// Stand-in for Independentsoft's WebDAV library for Exchange (Independentsoft.Webdav.Exchange with
// .Properties and .Sql) and the Exchange server behind it, which are not served here. The server is
// the mailbox store of the EWS stand-in: $EXCHANGE_STANDIN_ROOT/<host>/<folder>/*.eml, the host taken
// from the mailbox URL; a message's received time is its file's last write time. A search evaluates
// the Where conditions over the folder named by From, and a record gives only the properties that
// the Select lists.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Independentsoft.Webdav.Exchange.Properties;
using Independentsoft.Webdav.Exchange.Sql;
using BelveNex.StandIns;
using MimeKit;

namespace Independentsoft.Webdav.Exchange
{
    /// <summary>A property by its name in the server's schema.</summary>
    public class PropertyName
    {
        public PropertyName(string name) { Name = name; }
        public string Name { get; }
    }

    public static class ContentClassType
    {
        public const string Message = "urn:content-classes:message";
    }

    public class WebdavSession
    {
        public WebdavSession(ICredentials credentials) { Credentials = credentials; }
        public ICredentials Credentials { get; }
        /// <summary>
        /// Credentials and Proxy are stored, but this stub never reads them, so any user name and
        /// password reach the mailbox. The real library sends its requests with them.
        /// </summary>
        public IWebProxy Proxy { get; set; }
        /// <summary>The mailbox URL, such as https://server/exchange/user.</summary>
        public string UserMailbox { get; set; }
    }

    public interface ISearch
    {
        SqlQuery Query { get; }
    }

    /// <summary>The records a search returned, each with all the properties the store holds.</summary>
    public class MultiStatus
    {
        internal MultiStatus(List<Dictionary<string, object>> records) { Records = records; }
        internal List<Dictionary<string, object>> Records { get; }
    }

    public class Property
    {
        internal Property(string value) { Value = value; }
        public string Value { get; }
    }

    public class SearchResultRecord
    {
        private readonly Dictionary<string, object> _values;

        internal SearchResultRecord(Dictionary<string, object> values) { _values = values; }

        /// <summary>The property, or null when the search did not select it.</summary>
        public Property GetProperty(PropertyName name) =>
            _values.TryGetValue(name.Name, out object value) ? new Property(Convert.ToString(value, CultureInfo.InvariantCulture)) : null;
    }

    public class SearchResult
    {
        public SearchResult(MultiStatus multiStatus, PropertyName[] propertyNames)
        {
            var selected = new HashSet<string>(propertyNames.Select(p => p.Name));
            Record = multiStatus.Records
                .Select(r => new SearchResultRecord(r.Where(v => selected.Contains(v.Key)).ToDictionary(v => v.Key, v => v.Value)))
                .ToArray();
        }

        public SearchResultRecord[] Record { get; }
    }

    public class Resource
    {
        private readonly WebdavSession _session;

        public Resource(WebdavSession session) { _session = session; }

        /// <summary>Signs in through the server's form: the mailbox must be reachable.</summary>
        public void PerformFormsBasedAuthentication(string url) => MailboxFolder(url);

        public MultiStatus Search(ISearch search) => Search(_session.UserMailbox.TrimEnd('/') + "/" + search.Query.From.Folder, search);

        public MultiStatus Search(string url, ISearch search)
        {
            string folder = MailboxFolder(url);
            var records = new List<Dictionary<string, object>>();
            foreach (string file in Directory.GetFiles(folder, "*.eml"))
            {
                Dictionary<string, object> values = ReadMessage(file);
                if (search.Query.Where.Matches(values))
                    records.Add(values);
            }
            return new MultiStatus(records);
        }

        /// <summary>The store folder of a URL http(s)://host/exchange/user/folder...; no mailbox is an unreachable server.</summary>
        private static string MailboxFolder(string url)
        {
            var uri = new Uri(url);
            string mailbox = MailStore.Mailbox(uri.Host);
            string folder = Path.Combine(new[] { mailbox }.Concat(uri.Segments.Skip(3).Select(s => Uri.UnescapeDataString(s.Trim('/')))).ToArray());
            if (!Directory.Exists(folder))
                throw new WebException("The remote server returned an error: (404) Not Found.", WebExceptionStatus.ProtocolError);
            return folder;
        }

        private static Dictionary<string, object> ReadMessage(string file)
        {
            MimeMessage message = MimeMessage.Load(file);
            List<MimePart> attachments = message.Attachments.OfType<MimePart>().ToList();
            return new Dictionary<string, object>
            {
                [ItemProperty.ContentClass.Name] = ContentClassType.Message,
                [MapiProperty.PR_TRANSPORT_MESSAGE_HEADERS.Name] = message.Headers.ToString(),
                [MessageProperty.MessageID.Name] = message.MessageId,
                [MessageProperty.FromEmail.Name] = message.From.Mailboxes.Select(m => m.Address).FirstOrDefault(),
                [MessageProperty.To.Name] = message.To.ToString(),
                [MessageProperty.Cc.Name] = message.Cc.ToString(),
                [MessageProperty.DateReceived.Name] = File.GetLastWriteTime(file),
                [ItemProperty.Subject.Name] = message.Subject ?? string.Empty,
                [ItemProperty.Body.Name] = message.TextBody ?? string.Empty,
                [MessageProperty.HasAttachment.Name] = attachments.Count > 0,
                [MessageProperty.AttachmentFileName.Name] = attachments.Select(a => a.FileName).FirstOrDefault() ?? string.Empty,
                [ItemProperty.Read.Name] = false,
                [ItemProperty.Size.Name] = new FileInfo(file).Length,
                [ItemProperty.ChildCount.Name] = attachments.Count
            };
        }
    }
}

namespace Independentsoft.Webdav.Exchange.Properties
{
    public static class ItemProperty
    {
        public static readonly PropertyName ContentClass = new PropertyName("DAV:contentclass");
        public static readonly PropertyName Subject = new PropertyName("urn:schemas:httpmail:subject");
        public static readonly PropertyName Body = new PropertyName("urn:schemas:httpmail:textdescription");
        public static readonly PropertyName Read = new PropertyName("urn:schemas:httpmail:read");
        public static readonly PropertyName Size = new PropertyName("DAV:getcontentlength");
        public static readonly PropertyName ChildCount = new PropertyName("DAV:childcount");
    }

    public static class MessageProperty
    {
        public static readonly PropertyName MessageID = new PropertyName("urn:schemas:mailheader:message-id");
        public static readonly PropertyName FromEmail = new PropertyName("urn:schemas:httpmail:fromemail");
        public static readonly PropertyName To = new PropertyName("urn:schemas:httpmail:to");
        public static readonly PropertyName Cc = new PropertyName("urn:schemas:httpmail:cc");
        public static readonly PropertyName DateReceived = new PropertyName("urn:schemas:httpmail:datereceived");
        public static readonly PropertyName HasAttachment = new PropertyName("urn:schemas:httpmail:hasattachment");
        public static readonly PropertyName AttachmentFileName = new PropertyName("urn:schemas:httpmail:attachmentfilename");
    }

    public static class MapiProperty
    {
        public static readonly PropertyName PR_TRANSPORT_MESSAGE_HEADERS = new PropertyName("http://schemas.microsoft.com/mapi/proptag/x007D001E");
    }
}

namespace Independentsoft.Webdav.Exchange.Sql
{
    public enum Operator { Equal, Greater, GreaterOrEqual, Less, LessOrEqual }
    public enum LogicalOperator { And, Or, Not }

    /// <summary>A test of one property against a value; text compares without regard to case.</summary>
    public class Condition
    {
        protected readonly PropertyName _property;
        private readonly Operator _operator;
        protected readonly object _value;

        public Condition(PropertyName property, Operator op, object value) { _property = property; _operator = op; _value = value; }

        internal virtual bool Matches(Dictionary<string, object> values)
        {
            values.TryGetValue(_property.Name, out object actual);
            int order = MailStore.Compare(actual, _value);
            switch (_operator)
            {
                case Operator.Greater: return order > 0;
                case Operator.GreaterOrEqual: return order >= 0;
                case Operator.Less: return order < 0;
                case Operator.LessOrEqual: return order <= 0;
                default: return order == 0;
            }
        }
    }

    /// <summary>The property's text holds the value, without regard to case.</summary>
    public class Like : Condition
    {
        public Like(PropertyName property, string value) : base(property, Operator.Equal, value) { }

        internal override bool Matches(Dictionary<string, object> values) =>
            values.TryGetValue(_property.Name, out object actual) && Convert.ToString(actual, CultureInfo.InvariantCulture).IndexOf((string)_value, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Conditions joined by And/Or, with Not and the parentheses " ( " and " ) " as text; Not binds
    /// tighter than And, And tighter than Or.
    /// </summary>
    public class Where
    {
        private readonly List<object> _parts = new List<object>();

        public void Add(Condition condition) => _parts.Add(condition);
        public void Add(LogicalOperator logicalOperator) => _parts.Add(logicalOperator);
        public void Add(string text) => _parts.Add(text.Trim());

        internal bool Matches(Dictionary<string, object> values)
        {
            int position = 0;
            bool result = Or(values, ref position);
            if (position != _parts.Count)
                throw new FormatException("The WHERE clause is malformed.");
            return result;
        }

        private bool Or(Dictionary<string, object> values, ref int position)
        {
            bool result = And(values, ref position);
            while (position < _parts.Count && LogicalOperator.Or.Equals(_parts[position]))
            {
                position++;
                result |= And(values, ref position);
            }
            return result;
        }

        private bool And(Dictionary<string, object> values, ref int position)
        {
            bool result = Term(values, ref position);
            while (position < _parts.Count && LogicalOperator.And.Equals(_parts[position]))
            {
                position++;
                result &= Term(values, ref position);
            }
            return result;
        }

        private bool Term(Dictionary<string, object> values, ref int position)
        {
            object part = position < _parts.Count ? _parts[position++] : null;
            if (LogicalOperator.Not.Equals(part))
                return !Term(values, ref position);
            if ("(".Equals(part))
            {
                bool result = Or(values, ref position);
                if (position >= _parts.Count || !")".Equals(_parts[position++]))
                    throw new FormatException("The WHERE clause has an unclosed parenthesis.");
                return result;
            }
            if (part is Condition condition)
                return condition.Matches(values);
            throw new FormatException("The WHERE clause is malformed.");
        }
    }

    public class Select
    {
        public Select(PropertyName[] propertyNames) { PropertyNames = propertyNames; }
        public PropertyName[] PropertyNames { get; }
    }

    public class From
    {
        public From(string folder) { Folder = folder; }
        public string Folder { get; }
    }

    public class SqlQuery : ISearch
    {
        public SqlQuery(Select select, From from, Where where) { Select = select; From = from; Where = where; }
        public Select Select { get; }
        public From From { get; }
        public Where Where { get; }
        SqlQuery ISearch.Query => this;
    }
}
