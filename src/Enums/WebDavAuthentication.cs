/*
 * Lists WebDAV authentication modes with EnumMarkup tags; Basic, being zero, is the default value.
 */
using BelveNex.Resources.Triggers.Email;
using BelveNex.Utilities.UI.Attributes;

namespace BelveNex.Triggers.Email.Enums {
    public enum WebDavAuthentication {
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "basic")]
        Basic,
        /// <summary>
        /// Only Default names a label resource explicitly.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "default", LabelResource = "EnumLabelDefault1")]
        Default,
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "form")]
        Form
    }
}
