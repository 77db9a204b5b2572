// Stand-in for the EWS managed API (Microsoft.Exchange.WebServices.Data) and the Exchange server
// behind it, which are not served here. The server is a mailbox store on disk:
// $EXCHANGE_STANDIN_ROOT/<host>/<folder>/.../*.eml, the host taken from the service URL. A message's
// received time is its file's last write time; MimeKit parses the messages. A host with no folder
// fails as an unreachable server would. Autodiscovery finds $EXCHANGE_STANDIN_ROOT/<domain> of the
// address and reports the version written in its "version" file (15.0 without one).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using BelveNex.StandIns;
using MimeKit;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion
    {
        Exchange2007_SP1,
        Exchange2010,
        Exchange2010_SP1,
        Exchange2010_SP2,
        Exchange2013
    }

    public enum ConnectingIdType { SmtpAddress }
    public enum BasePropertySet { IdOnly }
    public enum BodyType { Text }
    public enum MapiPropertyType { Binary }
    public enum SortDirection { Descending }
    public enum LogicalOperator { And, Or }
    public enum ContainmentMode { Substring }
    public enum ComparisonMode { IgnoreCase }
    public enum FolderTraversal { Shallow }

    /// <summary>Well-known folders; each is the store folder of its name, MsgFolderRoot the mailbox itself.</summary>
    public enum WellKnownFolderName
    {
        MsgFolderRoot, Inbox, Outbox, DeletedItems, SentItems, Drafts, JunkEmail, SearchFolders,
        Calendar, Contacts, Notes, Journal, Tasks, VoiceMail, RecoverableItems
    }

    /// <summary>How the service signs in; the stand-in's store takes any.</summary>
    public abstract class ExchangeCredentials { }

    public class WebCredentials : ExchangeCredentials
    {
        /// <summary>
        /// Both constructors ignore their arguments in this stub, so the store accepts any sign-in;
        /// the EWS API keeps the credentials and sends them to the server. OAuthCredentials drops
        /// its token the same way.
        /// </summary>
        public WebCredentials(string userName, string password) { }
        public WebCredentials(string userName, string password, string domain) { }
    }

    public class OAuthCredentials : ExchangeCredentials
    {
        public OAuthCredentials(string token) { }
    }

    /// <summary>The mailbox to act as; the stand-in's store is the service URL's mailbox.</summary>
    public class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id) { }
    }

    public class ExchangeServerInfo
    {
        public int MajorVersion { get; internal set; }
        public int MinorVersion { get; internal set; }
    }

    public class PropertyDefinitionBase { }

    /// <summary>A property, with how the server reads it from a stored item or folder.</summary>
    public class PropertyDefinition : PropertyDefinitionBase
    {
        internal PropertyDefinition(Func<ServiceObject, object> read = null) { Read = read; }
        internal Func<ServiceObject, object> Read { get; }
    }

    public class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(int tag, MapiPropertyType type) { }
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition InternetMessageHeaders = new PropertyDefinition();
        public static readonly PropertyDefinition Subject = new PropertyDefinition(o => ((EmailMessage)o).Subject);
        public static readonly PropertyDefinition DateTimeReceived = new PropertyDefinition(o => ((EmailMessage)o).DateTimeReceived);
        public static readonly PropertyDefinition DateTimeSent = new PropertyDefinition(o => ((EmailMessage)o).DateTimeSent);
        public static readonly PropertyDefinition Body = new PropertyDefinition();
        public static readonly PropertyDefinition Attachments = new PropertyDefinition();
        public static readonly PropertyDefinition HasAttachments = new PropertyDefinition(o => ((EmailMessage)o).Attachments.Count > 0);
    }

    public static class EmailMessageSchema
    {
        public static readonly PropertyDefinition From = new PropertyDefinition();
        public static readonly PropertyDefinition CcRecipients = new PropertyDefinition();
        public static readonly PropertyDefinition ToRecipients = new PropertyDefinition();
        public static readonly PropertyDefinition InternetMessageId = new PropertyDefinition();
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinition DisplayName = new PropertyDefinition(o => ((Folder)o).DisplayName);
    }

    public class PropertySet : List<PropertyDefinitionBase>
    {
        public PropertySet(params PropertyDefinitionBase[] properties) : base(properties) { }
        /// <summary>
        /// The base property set is ignored here; in EWS it adds its own properties, such as the
        /// item id for IdOnly, to the listed ones.
        /// </summary>
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] properties) : base(properties) { }
        public BodyType RequestedBodyType { get; set; }
    }

    /// <summary>A condition the server evaluates on each stored item or folder.</summary>
    public abstract class SearchFilter
    {
        internal abstract bool Matches(ServiceObject item);

        public abstract class RelationalFilter : SearchFilter
        {
            private readonly PropertyDefinition _property;
            private readonly object _value;
            private readonly Func<int, bool> _accept;

            internal RelationalFilter(PropertyDefinition property, object value, Func<int, bool> accept)
            {
                _property = property;
                _value = value;
                _accept = accept;
            }

            internal override bool Matches(ServiceObject item)
            {
                object actual = _property.Read(item);
                return _accept(MailStore.Compare(actual, _value));
            }
        }

        public class IsEqualTo : RelationalFilter { public IsEqualTo(PropertyDefinition p, object v) : base(p, v, c => c == 0) { } }
        public class IsNotEqualTo : RelationalFilter { public IsNotEqualTo(PropertyDefinition p, object v) : base(p, v, c => c != 0) { } }
        public class IsGreaterThan : RelationalFilter { public IsGreaterThan(PropertyDefinition p, object v) : base(p, v, c => c > 0) { } }
        public class IsGreaterThanOrEqualTo : RelationalFilter { public IsGreaterThanOrEqualTo(PropertyDefinition p, object v) : base(p, v, c => c >= 0) { } }
        public class IsLessThan : RelationalFilter { public IsLessThan(PropertyDefinition p, object v) : base(p, v, c => c < 0) { } }
        public class IsLessThanOrEqualTo : RelationalFilter { public IsLessThanOrEqualTo(PropertyDefinition p, object v) : base(p, v, c => c <= 0) { } }

        /// <summary>The property's text holds the value, ignoring case.</summary>
        public class ContainsSubstring : SearchFilter
        {
            private readonly PropertyDefinition _property;
            private readonly string _value;

            public ContainsSubstring(PropertyDefinition property, string value) { _property = property; _value = value; }
            /// <summary>
            /// The containment and comparison modes are ignored. This stub always matches a
            /// substring ignoring case, while EWS applies the modes it is given.
            /// </summary>
            public ContainsSubstring(PropertyDefinition property, string value, ContainmentMode containmentMode, ComparisonMode comparisonMode) : this(property, value) { }

            internal override bool Matches(ServiceObject item) =>
                (Convert.ToString(_property.Read(item), CultureInfo.InvariantCulture) ?? string.Empty).IndexOf(_value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public class Not : SearchFilter
        {
            private readonly SearchFilter _filter;
            public Not(SearchFilter filter) { _filter = filter; }
            internal override bool Matches(ServiceObject item) => !_filter.Matches(item);
        }

        public class SearchFilterCollection : SearchFilter
        {
            private readonly LogicalOperator _operator;
            private readonly SearchFilter[] _filters;

            public SearchFilterCollection(LogicalOperator logicalOperator, params SearchFilter[] filters) { _operator = logicalOperator; _filters = filters; }

            internal override bool Matches(ServiceObject item) =>
                _operator == LogicalOperator.And ? _filters.All(f => f.Matches(item)) : _filters.Any(f => f.Matches(item));
        }
    }

    public class OrderByCollection
    {
        internal PropertyDefinition Property { get; private set; }
        /// <summary>
        /// Only the last property is kept, and the direction is ignored: FindItems always sorts
        /// newest first. EWS keeps every sort key with its own direction.
        /// </summary>
        public void Add(PropertyDefinition property, SortDirection direction) { Property = property; }
    }

    public class ItemView
    {
        public ItemView(int pageSize, int offset) { PageSize = pageSize; Offset = offset; }
        public int PageSize { get; }
        public int Offset { get; }
        public PropertySet PropertySet { get; set; }
        public OrderByCollection OrderBy { get; } = new OrderByCollection();
    }

    public class FolderView
    {
        public FolderView(int pageSize) { PageSize = pageSize; }
        public int PageSize { get; }
        public PropertySet PropertySet { get; set; }
        public FolderTraversal Traversal { get; set; }
    }

    /// <summary>A folder, by its path below the mailbox.</summary>
    public class FolderId
    {
        internal FolderId(string path) { Path = path; }
        internal string Path { get; }

        public static implicit operator FolderId(WellKnownFolderName name) =>
            new FolderId(name == WellKnownFolderName.MsgFolderRoot ? string.Empty : name.ToString());
    }

    /// <summary>An item, by its file's path below the mailbox.</summary>
    public class ItemId
    {
        internal ItemId(string uniqueId) { UniqueId = uniqueId; }
        public string UniqueId { get; }
    }

    public abstract class ServiceObject { }

    public class Folder : ServiceObject
    {
        public FolderId Id { get; internal set; }
        public string DisplayName { get; internal set; }

        public static Folder Bind(ExchangeService service, WellKnownFolderName name)
        {
            FolderId id = name;
            service.Directory(id.Path);
            return new Folder { Id = id, DisplayName = name.ToString() };
        }
    }

    public class Item : ServiceObject
    {
        public ItemId Id { get; internal set; }
    }

    public class EmailAddress
    {
        internal EmailAddress(MailboxAddress mailbox)
        {
            Address = mailbox.Address;
            Name = string.IsNullOrEmpty(mailbox.Name) ? mailbox.Address : mailbox.Name;
        }

        public string Address { get; }
        public string Name { get; }

        public override string ToString() => Address;
    }

    public class EmailAddressCollection : List<EmailAddress>
    {
        internal EmailAddressCollection(InternetAddressList list) : base(list.Mailboxes.Select(m => new EmailAddress(m))) { }
    }

    public class MessageBody
    {
        public string Text { get; internal set; }
    }

    public class Attachment
    {
        public string Name { get; internal set; }
        /// <summary>Size in bytes.</summary>
        public int Size { get; internal set; }
    }

    public class AttachmentCollection : List<Attachment> { }

    public class EmailMessage : Item
    {
        public EmailAddress From { get; private set; }
        public EmailAddressCollection ToRecipients { get; private set; }
        public EmailAddressCollection CcRecipients { get; private set; }
        public string Subject { get; private set; }
        public string InternetMessageId { get; private set; }
        public MessageBody Body { get; private set; }
        public AttachmentCollection Attachments { get; } = new AttachmentCollection();
        /// <summary>
        /// Internal in this stub, so callers outside it cannot read these times; in EWS,
        /// DateTimeReceived and DateTimeSent are public.
        /// </summary>
        internal DateTime DateTimeReceived { get; private set; }
        internal DateTime DateTimeSent { get; private set; }

        /// <summary>
        /// The property set is ignored, so every field is loaded; EWS loads only the requested
        /// properties.
        /// </summary>
        public static EmailMessage Bind(ExchangeService service, ItemId id, PropertySet propertySet) => Load(service.Directory(string.Empty), id.UniqueId);

        internal static EmailMessage Load(string mailbox, string uniqueId)
        {
            string path = Path.Combine(mailbox, uniqueId);
            MimeMessage mime = MimeMessage.Load(path);
            var message = new EmailMessage
            {
                Id = new ItemId(uniqueId),
                From = mime.From.Mailboxes.Select(m => new EmailAddress(m)).FirstOrDefault(),
                ToRecipients = new EmailAddressCollection(mime.To),
                CcRecipients = new EmailAddressCollection(mime.Cc),
                Subject = mime.Subject ?? string.Empty,
                InternetMessageId = "<" + mime.MessageId + ">",
                Body = new MessageBody { Text = mime.TextBody ?? string.Empty },
                DateTimeReceived = File.GetLastWriteTime(path),
                DateTimeSent = mime.Date.LocalDateTime
            };
            foreach (MimePart part in mime.Attachments.OfType<MimePart>())
                message.Attachments.Add(new Attachment { Name = part.FileName, Size = (int)MailStore.DecodedLength(part) });
            return message;
        }
    }

    public class FindItemsResults<T> where T : Item
    {
        public Collection<T> Items { get; } = new Collection<T>();
        public bool MoreAvailable { get; internal set; }
    }

    public class FindFoldersResults
    {
        public Collection<Folder> Folders { get; } = new Collection<Folder>();
    }

    public class ExchangeService
    {
        public ExchangeService() { }
        /// <summary>
        /// The requested version is ignored in this stub.
        /// </summary>
        public ExchangeService(ExchangeVersion requestedServerVersion) { }

        public Uri Url { get; set; }
        public ExchangeCredentials Credentials { get; set; }
        public bool UseDefaultCredentials { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }
        public IDictionary<string, string> HttpHeaders { get; } = new Dictionary<string, string>();
        public IWebProxy WebProxy { get; set; }
        public string UserAgent { get; set; }
        public TimeZoneInfo TimeZone => TimeZoneInfo.Local;
        public ExchangeServerInfo ServerInfo { get; private set; }

        /// <summary>The store folder at a path below this service's mailbox; no mailbox is an unreachable server.</summary>
        internal string Directory(string path)
        {
            string folder = Path.Combine(MailStore.Mailbox(Url.Host), path);
            if (!System.IO.Directory.Exists(folder))
                throw new InvalidOperationException("The specified folder could not be found in the store.");
            return folder;
        }

        /// <summary>
        /// The redirection callback is never called here; EWS asks it before following an
        /// Autodiscover redirect.
        /// </summary>
        public void AutodiscoverUrl(string emailAddress, Func<string, bool> validateRedirectionUrlCallback)
        {
            string domain = emailAddress.Substring(emailAddress.IndexOf('@') + 1);
            string mailbox = Path.Combine(MailStore.Root, domain);
            if (domain.Length == 0 || !System.IO.Directory.Exists(mailbox))
                throw new Exception("The Autodiscover service couldn't be located.");
            string versionFile = Path.Combine(mailbox, "version");
            string[] version = (File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "15.0").Split('.');
            Url = new Uri("https://" + domain + "/EWS/Exchange.asmx");
            ServerInfo = new ExchangeServerInfo { MajorVersion = int.Parse(version[0]), MinorVersion = version.Length > 1 ? int.Parse(version[1]) : 0 };
        }

        public FindItemsResults<Item> FindItems(FolderId parentFolderId, ItemView view) => FindItems(parentFolderId, null, view);

        /// <summary>The folder's messages that meet the filter, sorted newest first by the view's property, one page.</summary>
        public FindItemsResults<Item> FindItems(FolderId parentFolderId, SearchFilter searchFilter, ItemView view)
        {
            string mailbox = Directory(string.Empty);
            List<EmailMessage> found = System.IO.Directory.GetFiles(Directory(parentFolderId.Path), "*.eml")
                .Select(f => EmailMessage.Load(mailbox, Path.Combine(parentFolderId.Path, Path.GetFileName(f))))
                .Where(m => searchFilter == null || searchFilter.Matches(m))
                .OrderByDescending(m => (DateTime)(view.OrderBy.Property ?? ItemSchema.DateTimeReceived).Read(m))
                .ToList();
            var results = new FindItemsResults<Item> { MoreAvailable = view.Offset + view.PageSize < found.Count };
            foreach (EmailMessage message in found.Skip(view.Offset).Take(view.PageSize))
                results.Items.Add(message);
            return results;
        }

        public FindFoldersResults FindFolders(WellKnownFolderName parentFolderName, FolderView view) => FindFolders(parentFolderName, null, view);

        /// <summary>The folder's direct subfolders that meet the filter, up to the view's page size.</summary>
        public FindFoldersResults FindFolders(FolderId parentFolderId, SearchFilter searchFilter, FolderView view)
        {
            var results = new FindFoldersResults();
            foreach (string folder in System.IO.Directory.GetDirectories(Directory(parentFolderId.Path)).OrderBy(f => f))
            {
                var found = new Folder { Id = new FolderId(Path.Combine(parentFolderId.Path, Path.GetFileName(folder))), DisplayName = Path.GetFileName(folder) };
                if ((searchFilter == null || searchFilter.Matches(found)) && results.Folders.Count < view.PageSize)
                    results.Folders.Add(found);
            }
            return results;
        }
    }
}
