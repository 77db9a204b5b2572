using System;

using BelveNex.Utilities.UI.Attributes;
using R = BelveNex.Resources.Triggers.Email.R;

namespace BelveNex.Triggers.Email.Enums;
/// <summary>
/// Comparison operators used for filtering emails.
/// </summary>
public enum BoolFilter
{
    /// <summary>
    /// Ignore this filter
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), LabelResource = "EnumLabelDoesNotMatter", Parameter = "none")]
    None,
    /// <summary>
    /// True
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "yes")]
    Yes,
    /// <summary>
    /// False
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "no")]
    No
}
