using System.Linq;

using BelveNex.Utilities.UI.Attributes;
using R = BelveNex.Resources.Triggers.Email.R;

namespace BelveNex.Triggers.Email.Enums;

/// <summary>
/// The fields to scan for the specified values.
/// </summary>
public enum EmailFilterEnum
{
    /// <summary>
    /// Scan the From Field
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "from")]
    From,
    /// <summary>
    /// Scan the Recipient Field
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "to")]
    To,
    /// <summary>
    /// Scan the CC Field
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "cc")]
    CC,
    /// <summary>
    /// Scan the Subject Field
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "subject")]
    Subject,
    /// <summary>
    /// Scan the Body Field
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "body")]
    Body,
    /// <summary>
    /// Scan the Date Field (mm/dd/yyyy)
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "date")]
    Date,
    /// <summary>
    /// Scan the Time Field (hh:mm:ss [AM | PM])
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "time")]
    Time,
    /// <summary>
    /// Scan the Attachment Name(s) Field
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "attname")]
    AttachmentName,
    /// <summary>
    /// Scan the Attachment Extension(s) Field
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "attext")]
    AttachmentExtension,
    /// <summary>
    /// Scan the Attachment Size(s) Field
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "attsize")]
    AttachmentSize,
    /// <summary>
    /// Scan the Attachment Count Field
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "attcount")]
    AttachmentCount
}
