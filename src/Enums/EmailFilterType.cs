using BelveNex.Utilities.UI.Attributes;
using R = BelveNex.Resources.Triggers.Email.R;

namespace BelveNex.Triggers.Email.Enums;

/// <summary>
/// The field to scan.
/// </summary>
public enum EmailFilterType
{
    /// <summary>
    /// The filter is against all sent email messages - with sent as being defined under Microsoft(r) Outlook(r).
    /// </summary>
    /// <example>
    /// The "From", "To", and "CC" email addresses are included in the filtering process.
    /// </example>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "sent")]
    Sent,

    /// <summary>
    /// The filter is against all received email messages - with received as being defined under Microsoft(r) Outlook(r).
    /// </summary>
    /// <example>
    /// Only the "To" and "CC" email addresses are included in the filtering process - the "From" field is ignored.
    /// </example>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "received")]
    Received
}
