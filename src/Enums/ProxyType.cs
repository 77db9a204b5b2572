/*
 * Enumerates proxy kinds, each tagged with an EnumMarkup parameter string and an explicitly named
 * label resource.
 */
using BelveNex.Resources.Triggers.Email;
using BelveNex.Utilities.UI.Attributes;

namespace BelveNex.Triggers.Email.Enums {
    public enum ProxyType {
        /// <summary>
        /// None is zero, so an unset or default ProxyType means no proxy.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "none", LabelResource = "EnumLabelProxyNone")]
        None,
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "socks4", LabelResource = "EnumLabelProxySocks4")]
        Socks4,
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "socks4a", LabelResource = "EnumLabelProxySocks4a")]
        Socks4a,
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "socks5", LabelResource = "EnumLabelProxySocks5")]
        Socks5,
        /// <summary>
        /// The parameter "http" also appears on HttpProtocol.Http, so these strings differ only
        /// within one enum.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "http", LabelResource = "EnumLabelProxyHttp")]
        Http
    }
}
