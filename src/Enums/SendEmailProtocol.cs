/*
 * Lists mail sending protocols, each tagged with a lowercase EnumMarkup parameter and no label
 * resource.
 */
using BelveNex.Resources.Triggers.Email;
using BelveNex.Utilities.UI.Attributes;

namespace BelveNex.Triggers.Email.Enums {
    public enum SendEmailProtocol {
        /// <summary>
        /// Smtp, being zero, is the default.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "smtp")]
        Smtp,
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "webdav")]
        Webdav,
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "ews")]
        EWS
    }
}
