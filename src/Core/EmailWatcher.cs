using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BelveNex.Constructs.v11;
using BelveNex.Triggers.Email.Clients;
using BelveNex.Triggers.Email.Enums;

namespace BelveNex.Triggers.Email.Core;

/// <summary>
/// The trigger's runtime: each Poll returns the mail that arrived since the last successful poll
/// (at first, since the watcher was made) and that meets the trigger's filters, leaving out what the
/// last poll returned.
/// </summary>
public class EmailWatcher
{
    /// <summary>The LastChecked filter's format, as ExchangeClient parses it.</summary>
    private const string DateFormat = "MM/dd/yyyy hh:mm:ss.fff tt";
    private readonly EmailTriggerConstruct _construct;
    /// <summary>The "SequenceNumber" values of the messages that the client returned on the last poll.</summary>
    private HashSet<object> _lastReturned = new HashSet<object>();

    public EmailWatcher(EmailTriggerConstruct construct)
    {
        _construct = construct;
        LastChecked = DateTime.Now;
    }

    /// <summary>Mail that arrived after this time is new.</summary>
    public DateTime LastChecked { get; private set; }

    /// <summary>
    /// Connects with the client for the trigger's protocol, gets the new messages that meet the
    /// filters, and disconnects.
    /// </summary>
    public List<IDictionary<string, object>> Poll()
    {
        DateTime started = DateTime.Now;
        var filters = (_construct.EmailFilters ?? Enumerable.Empty<EmailFilter>()).ToList();
        filters.Add(new EmailFilter { FieldName = "LastChecked", Operator = CompareOperator.Greater.ToString(), FieldValue = LastChecked.ToString(DateFormat, CultureInfo.InvariantCulture) });
        IGetEmail client = CreateClient();
        client.Connect();
        List<IDictionary<string, object>> messages;
        try
        {
            messages = client.GetAllMessages(filters);
        }
        finally
        {
            client.Disconnect();
        }
        LastChecked = started;
        var unseen = messages.Where(message => !_lastReturned.Contains(message["SequenceNumber"])).ToList();
        _lastReturned = new HashSet<object>(messages.Select(message => message["SequenceNumber"]));
        return unseen;
    }

    private IGetEmail CreateClient()
    {
        switch (_construct.ProtocolType)
        {
            case GetEmailProtocol.Pop3:
                return new Pop3Client(_construct);
            case GetEmailProtocol.Imap:
                return new ImapClient(_construct);
            case GetEmailProtocol.Webdav:
                return new WebdavClient(_construct);
            default:
                return new ExchangeClient(_construct);
        }
    }
}
