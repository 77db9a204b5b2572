using System.Linq;

using BelveNex.Utilities.UI.Attributes;
using R = BelveNex.Resources.Triggers.Email.R;

namespace BelveNex.Triggers.Email.Enums;

/// <summary>
/// The mail protocol to send and/or receive email.
/// </summary>
public enum EmailProtocol
{
    /// <summary>
    /// The Simple Mail Transfer Protocol (SMTP) - typically used to send email.
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "smtp")]
    Smtp,
    /// <summary>
    /// The Post Office Protocol (POP3) - typically used to receive email and delete the messages from the server by default.
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "pop3")]
    Pop3,
    /// <summary>
    /// The Internet Message Access Protocol (IMAP) - typically used to receive email while maintaining the messages on the server.
    /// This provides the ability for multiple clients to access the same mailbox as IMAP does not delete email messages when downloading.
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "imap")]
    Imap,
    /// <summary>
    /// WebDav for Exchange
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "webdav")]
    Webdav,
    /// <summary>
    /// Exchange Web Services
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "ews")]
    EWS
}
