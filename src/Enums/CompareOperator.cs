using System;

using BelveNex.Utilities.UI.Attributes;
using R = BelveNex.Resources.Triggers.Email.R;

namespace BelveNex.Triggers.Email.Enums;
/// <summary>
/// Comparison operators used for filtering emails.
/// </summary>
public enum CompareOperator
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
    NotContains,
    /// <summary>
    /// Value must be greater than this value
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = ">")]
    Greater,
    /// <summary>
    /// Value must be greater or equal to this value
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = ">=")]
    GreaterOrEqual,
    /// <summary>
    /// Value must be less that this value
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "<")]
    Less,
    /// <summary>
    /// Value must be less than or equal to this value
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "<=")]
    LessOrEqual,
    /// <summary>
    /// Value must answer true to this expression
    /// </summary>
    [EnumMarkup(ResourceClass = typeof(R), Parameter = "expression")]
    Expression
}
