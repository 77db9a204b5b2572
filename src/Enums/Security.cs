/*
 * Lists transport security modes with EnumMarkup tags; only None names a label resource
 * explicitly.
 */
using BelveNex.Resources.Triggers.Email;
using BelveNex.Utilities.UI.Attributes;

namespace BelveNex.Triggers.Email.Enums {
    public enum Security {
        /// <summary>
        /// None is zero, so default(Security) means no security.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "none", LabelResource = "EnumLabelNoSecurity")]
        None,
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "explicit")]
        Explicit,
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "implicit")]
        Implicit
    }
}
