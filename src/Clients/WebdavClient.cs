/*
 * Reads messages from an Exchange mailbox over WebDAV for an email trigger, driven by the settings
 * in an EmailConstruct. Connect must run first: it builds the credentials, an optional proxy and
 * the session, then stores the Resource that every later search uses. GetAllMessages turns the
 * trigger's filters into an Exchange SQL WHERE clause and runs one search against the current
 * folder. It keeps only the records that also pass the attachment checks in Utility and returns
 * each one as a dictionary of sequence number, From, To and Subject. The WHERE clause grows by
 * appending And-joined conditions after a fixed content-class condition.
 */
using Independentsoft.Webdav.Exchange;
using Independentsoft.Webdav.Exchange.Properties;
using Independentsoft.Webdav.Exchange.Sql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using BelveNex.Triggers.Email.Core;
using BelveNex.Triggers.Email.Enums;
using BelveNex.Triggers.Email.Utilities;
using BelveNex.Utilities.v11;
using System.Globalization;
using BelveNex.Constructs.v11;

namespace BelveNex.Triggers.Email.Clients
{
    public class WebdavClient: IGetEmail
    {
        /// <summary>
        /// Set only by Connect; GetSearchResult calls into it, so searching before Connect fails
        /// with a null reference.
        /// </summary>
        private Resource _resource;
        private readonly EmailConstruct _emailConstruct;

        public WebdavClient(EmailConstruct emailConstruct)
        {
            _emailConstruct = emailConstruct;
        }

        public void Connect()
        {
            ICredentials credential;
            // Any value other than "default" (any case), including blank or "form", uses the
            // explicit user name, password and domain; only "default" uses the credentials of the
            // running process.
            if (string.IsNullOrWhiteSpace(_emailConstruct.AuthenticationType) || !_emailConstruct.AuthenticationType.Equals("default", StringComparison.OrdinalIgnoreCase))
                credential = new NetworkCredential(_emailConstruct.UserName, _emailConstruct.Password, _emailConstruct.DomainName);
            else
                credential = CredentialCache.DefaultCredentials;

            WebdavSession session = new WebdavSession(credential);

            //Assigned Proxy settings
            
            switch (StringUtilities.StringToEnum(_emailConstruct.ProxyType.ToString(), ProxyType.None))
            {
                // With None the session is given no proxy here.
                case ProxyType.None:
                    
                    break;
                default:
                   // Any other type sets a proxy only when a server is given; the port must then
                   // parse as an int, or int.Parse throws and Connect stops before the Resource is
                   // created.
                   if(!string.IsNullOrEmpty(_emailConstruct.ProxyServer))
                    {
                        var proxy = new WebProxy(_emailConstruct.ProxyServer, int.Parse(_emailConstruct.ProxyPort));
                        // Proxy credentials are attached only when both the user name and the
                        // password are non-empty; otherwise the proxy gets no credentials here.
                        if (!string.IsNullOrEmpty(_emailConstruct.ProxyUserName) && !string.IsNullOrEmpty(_emailConstruct.ProxyPassword))
                            proxy.Credentials = new NetworkCredential(_emailConstruct.ProxyUserName, _emailConstruct.ProxyPassword);
                        session.Proxy = proxy;
                    }
                    break;

            }

            session.UserMailbox = _emailConstruct.MailBoxURL;
            _resource = new Resource(session);
            // Forms-based sign-in runs after the Resource exists, against the mailbox URL, and on
            // top of the explicit NetworkCredential chosen above, because "form" is not "default".
            if (!string.IsNullOrWhiteSpace(_emailConstruct.AuthenticationType) && _emailConstruct.AuthenticationType.Equals("form", StringComparison.OrdinalIgnoreCase))
                _resource.PerformFormsBasedAuthentication(_emailConstruct.MailBoxURL);
        }

        /// <summary>
        /// Requires Connect to have run. An empty filter list still returns every message in the
        /// current folder, since the clause then holds only the content-class condition.
        /// </summary>
        public List<IDictionary<string, object>> GetAllMessages(List<EmailFilter> emailFilters)
        {
            // Only properties listed here can be read from the records; GetAllMessages reads
            // MessageID, FromEmail, To and Subject, and the attachment filters read
            // AttachmentFileName, Size and ChildCount.
            List<PropertyName> propertyNames = new List<PropertyName>();
            propertyNames.Add(ItemProperty.ContentClass);
            propertyNames.Add(MapiProperty.PR_TRANSPORT_MESSAGE_HEADERS);
            propertyNames.Add(MessageProperty.MessageID);
            propertyNames.Add(MessageProperty.FromEmail);
            propertyNames.Add(MessageProperty.To);
            propertyNames.Add(MessageProperty.Cc);
            propertyNames.Add(MessageProperty.DateReceived);
            propertyNames.Add(ItemProperty.Subject);
            propertyNames.Add(ItemProperty.Body);
            propertyNames.Add(MessageProperty.HasAttachment);
            propertyNames.Add(ItemProperty.Read);
            propertyNames.Add(MessageProperty.AttachmentFileName);
            propertyNames.Add(ItemProperty.Size);
            propertyNames.Add(ItemProperty.ChildCount);

            List<IDictionary<string, object>> emailList = new List<IDictionary<string, object>>();

            //Get Where Query
            Where searchFilter = GetSearchFilter(emailFilters);

            //Fetch Search Result
            SearchResult searchResult = GetSearchResult(_emailConstruct.CurrentFolder, propertyNames.ToArray(), searchFilter);

            foreach (SearchResultRecord record in searchResult.Record)
            {
                // The query only narrows extension, size and count filters to messages that have
                // an attachment, so each returned record is checked again here against the
                // attachment filters.
                bool isValid = Utility.IsSearchResultMatchAttachments(record, emailFilters);
                if (isValid)
                {
                    IDictionary<string, object> searchResultProperty = new Dictionary<string, object>();

                    // The Exchange message ID is stored under the SequenceNumber key; the other
                    // keys use EmailFilterEnum names, so they line up with filter field names.
                    searchResultProperty.Add("SequenceNumber", record.GetProperty(MessageProperty.MessageID).Value);
                    searchResultProperty.Add(EmailFilterEnum.From.ToString(), record.GetProperty(MessageProperty.FromEmail).Value);
                    searchResultProperty.Add(EmailFilterEnum.To.ToString(), record.GetProperty(MessageProperty.To).Value);
                    searchResultProperty.Add(EmailFilterEnum.Subject.ToString(), record.GetProperty(ItemProperty.Subject).Value);
                    emailList.Add(searchResultProperty);
                }
            }
            return emailList;
        }

        /// <summary>
        /// Leaves _resource and its session as they are; calling Connect again replaces them.
        /// </summary>
        public void Disconnect()
        {
            
        }

        #region Helper Methods
        /// <summary>
        /// Starts from a ContentClass = Message condition so every later And-prefixed condition has
        /// a left operand. Filters whose Operator is "Expression" are left out of the query
        /// entirely.
        /// </summary>
        private static Where GetSearchFilter(List<EmailFilter> emailFilters)
        {
            Where where = new Where();
            where.Add(new Condition(ItemProperty.ContentClass, Operator.Equal, ContentClassType.Message));

            foreach (EmailFilter emailFilter in emailFilters.Where(f => f.Operator != CompareOperator.Expression.ToString()))
            {
                // LastChecked always means messages received strictly after the given time, parsed
                // with the invariant culture, whatever its Operator says.
                if (emailFilter.FieldName == "LastChecked")
                {
                    ConstructBaseWhere(where, MessageProperty.DateReceived, CompareOperator.Greater , DateTime.Parse(emailFilter.FieldValue, CultureInfo.InvariantCulture));
                }
                else
                {
                    // Enum.Parse is case-sensitive here and throws ArgumentException on an unknown
                    // field name or operator, which aborts the whole search.
                    EmailFilterEnum filter = (EmailFilterEnum)Enum.Parse(typeof(EmailFilterEnum), emailFilter.FieldName);
                    CompareOperator cmpOperator = (CompareOperator)Enum.Parse(typeof(CompareOperator), emailFilter.Operator);
                    switch (filter)
                    {
                        case EmailFilterEnum.From:
                            ConstructBaseWhere(where, MessageProperty.FromEmail, cmpOperator, emailFilter.FieldValue);
                            break;
                        case EmailFilterEnum.To:
                            ConstructBaseWhere(where, MessageProperty.To, cmpOperator, emailFilter.FieldValue);
                            break;
                        case EmailFilterEnum.CC:
                            ConstructBaseWhere(where, MessageProperty.Cc, cmpOperator, emailFilter.FieldValue);
                            break;
                        case EmailFilterEnum.Subject:
                            ConstructBaseWhere(where, ItemProperty.Subject, cmpOperator, emailFilter.FieldValue);
                            break;
                        case EmailFilterEnum.Body:
                            ConstructBaseWhere(where, ItemProperty.Body, cmpOperator, emailFilter.FieldValue);
                            break;
                        case EmailFilterEnum.Date:
                            // Only the calendar day is compared: the value's time is dropped, and
                            // the day runs from its midnight up to the next one.
                            DateTime day = DateTime.Parse(emailFilter.FieldValue, CultureInfo.InvariantCulture).Date;
                            // With day D at midnight: Equal keeps the half-open range from D up to
                            // D+1, so a value of 14:30 still matches a message received at 09:00
                            // that day; NotEqual keeps either side of that range. Greater becomes
                            // >= D+1, so only later days match, and LessOrEqual becomes < D+1, so
                            // all of D matches. GreaterOrEqual and Less compare with D directly;
                            // Contains and NotContains add nothing.
                            if (cmpOperator == CompareOperator.Equal)
                            {
                                ConstructBaseWhere(where, MessageProperty.DateReceived, CompareOperator.GreaterOrEqual, day);
                                ConstructBaseWhere(where, MessageProperty.DateReceived, CompareOperator.Less, day.AddDays(1));
                            }
                            else if (cmpOperator == CompareOperator.NotEqual)
                            {
                                where.Add(LogicalOperator.And);
                                where.Add(" ( ");
                                where.Add(new Condition(MessageProperty.DateReceived, Operator.Less, day));
                                where.Add(LogicalOperator.Or);
                                where.Add(new Condition(MessageProperty.DateReceived, Operator.GreaterOrEqual, day.AddDays(1)));
                                where.Add(" ) ");
                            }
                            else if (cmpOperator == CompareOperator.Greater || cmpOperator == CompareOperator.LessOrEqual)
                                ConstructBaseWhere(where, MessageProperty.DateReceived, cmpOperator == CompareOperator.Greater ? CompareOperator.GreaterOrEqual : CompareOperator.Less, day.AddDays(1));
                            else
                                ConstructBaseWhere(where, MessageProperty.DateReceived, cmpOperator, day);
                            break;
                        // Time keeps the full parsed value, so Equal matches only that exact
                        // receive time; a time-only value is parsed onto the current date.
                        case EmailFilterEnum.Time:
                            ConstructBaseWhere(where, MessageProperty.DateReceived, cmpOperator, DateTime.Parse(emailFilter.FieldValue, CultureInfo.InvariantCulture));
                            break;
                        // AttachmentName also requires HasAttachment = true before it compares the
                        // attachment file name.
                        case EmailFilterEnum.AttachmentName:
                            where.Add(LogicalOperator.And);
                            where.Add(new Condition(MessageProperty.HasAttachment, Operator.Equal,true));
                            ConstructBaseWhere(where, MessageProperty.AttachmentFileName, cmpOperator , emailFilter.FieldValue);
                            break;
                        // Extension, size and count only require an attachment here; their real
                        // comparison happens on the fetched records in GetAllMessages.
                        case EmailFilterEnum.AttachmentExtension:
                            where.Add(LogicalOperator.And);
                            where.Add(new Condition(MessageProperty.HasAttachment, Operator.Equal, true));
                            break;
                        case EmailFilterEnum.AttachmentSize:
                            where.Add(LogicalOperator.And);
                            where.Add(new Condition(MessageProperty.HasAttachment, Operator.Equal,true));
                            break;
                        case EmailFilterEnum.AttachmentCount:
                            where.Add(LogicalOperator.And);
                            where.Add(new Condition(MessageProperty.HasAttachment, Operator.Equal, true));
                            break;
                        default:
                            break;
                    }
                }
            }
            return where;
        }

        /// <summary>
        /// Each condition is prefixed with And, so the clause must already hold a condition.
        /// NotEqual and NotContains wrap "NOT condition" in literal parentheses. Any other
        /// operator, such as Greater, appends nothing, so that filter is silently ignored.
        /// </summary>
        private static void ConstructBaseWhere(Where where, PropertyName property, CompareOperator cmpOperator, string filter)
        {
            switch (cmpOperator)
            {
                case CompareOperator.Equal:
                    where.Add(LogicalOperator.And);
                    where.Add(new Condition(property, Operator.Equal, filter));
                    break;
                case CompareOperator.NotEqual:
                    where.Add(LogicalOperator.And);
                    where.Add(" ( ");
                    where.Add(LogicalOperator.Not);
                    where.Add(new Condition(property, Operator.Equal, filter));
                    where.Add(" ) ");
                    break;
                // Contains becomes a Like condition on the filter value as given.
                case CompareOperator.Contains:
                    where.Add(LogicalOperator.And);
                    where.Add(new Like(property, filter));
                    break;
                case CompareOperator.NotContains:
                    where.Add(LogicalOperator.And);
                    where.Add(" ( ");
                    where.Add(LogicalOperator.Not);
                    where.Add(new Like(property, filter));
                    where.Add(" ) ");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Follows the same And-prefixed pattern for dates and handles the six comparison
        /// operators; Contains and NotContains append nothing.
        /// </summary>
        private static void ConstructBaseWhere(Where where, PropertyName property , CompareOperator cmpOperator, DateTime filter)
        {
            switch (cmpOperator)
            {
                case CompareOperator.Equal:
                    where.Add(LogicalOperator.And);
                    where.Add(new Condition(property, Operator.Equal, filter));
                    break;
                case CompareOperator.NotEqual:
                    where.Add(LogicalOperator.And);
                    where.Add(" ( ");
                    where.Add(LogicalOperator.Not);
                    where.Add(new Condition(property, Operator.Equal, filter));
                    where.Add(" ) ");
                    break;
                case CompareOperator.Greater:
                    where.Add(LogicalOperator.And);
                    where.Add(new Condition(property, Operator.Greater, filter));
                    break;
                case CompareOperator.GreaterOrEqual:
                    where.Add(LogicalOperator.And);
                    where.Add(new Condition(property, Operator.GreaterOrEqual, filter));
                    break;
                case CompareOperator.Less:
                    where.Add(LogicalOperator.And);
                    where.Add(new Condition(property, Operator.Less, filter));
                    break;
                case CompareOperator.LessOrEqual:
                    where.Add(LogicalOperator.And);
                    where.Add(new Condition(property, Operator.LessOrEqual, filter));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// A folder value starting with "http" (any case, so "https" too) is passed as the explicit
        /// search URL; any other value uses the overload without one. The SearchResult pairs the
        /// response with the same property list that was selected, so records can be read by those
        /// names.
        /// </summary>
        private SearchResult GetSearchResult(string folderURL, PropertyName[] propertyNames , Where where)
        {
            Select select = new Select(propertyNames);
            From from = new From(folderURL);
            SqlQuery sqlQuery = new SqlQuery(select, from, where);
            // Search methods take ISearch implemetation as input. SqlQuery class implements ISearch interface.
            MultiStatus results = folderURL.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? _resource.Search(folderURL,sqlQuery) : _resource.Search(sqlQuery);
            return new SearchResult(results, propertyNames);
        }
        #endregion
    }
}
