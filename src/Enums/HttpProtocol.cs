/*
 * Lists two HTTP schemes tagged with EnumMarkup parameter strings; Https, being zero, is the
 * default value.
 */
using BelveNex.Resources.Triggers.Email;
using BelveNex.Utilities.UI.Attributes;

namespace BelveNex.Triggers.Email.Enums {
    public enum HttpProtocol {
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "https")]
        Https,
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "http")]
        Http
    }
}
