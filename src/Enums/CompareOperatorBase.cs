using System;

using BelveNex.Utilities.UI.Attributes;
using R = BelveNex.Resources.Triggers.Email.R;

namespace BelveNex.Triggers.Email.Enums;
/// <summary>
/// Comparison operators used for filtering emails.
/// </summary>
public enum CompareOperatorBase
{
    /// <summary>
    /// Value must equal this value
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "equal")]
    Equal,
    /// <summary>
    /// Value must NOT equal this value
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "!equal")]
    NotEqual,
    /// <summary>
    /// Value must contain this value
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "contains")]
    Contains,
    /// <summary>
    /// Value must NOT contain this value
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "!contains")]
    NotContains
}
