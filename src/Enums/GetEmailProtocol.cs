using BelveNex.Utilities.UI.Attributes;
using R = BelveNex.Resources.Triggers.Email.R;

namespace BelveNex.Triggers.Email.Enums;
/// <summary>
/// Server protocol to use when receiving email.
/// </summary>
public enum GetEmailProtocol
{
    /// <summary>
    /// The Post Office Protocol (POP3)
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "pop3")]
    Pop3 = 0,
    /// <summary>
    /// The Internet Message Access Protocol (IMAP)
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "imap")]
    Imap = 1,
    /// <summary>
    /// Webdav Email Services
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "webdav")]
    Webdav = 2,
    /// <summary>
    /// Email Web Service
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "ews")]
    EWS = 3,
    /// <summary>
    /// Office 365 Email Service
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "ewsonline")]
    EWSOnline = 4
}
