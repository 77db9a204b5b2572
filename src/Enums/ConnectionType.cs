using BelveNex.Utilities.UI.Attributes;
using R = BelveNex.Resources.Triggers.Email.R;

namespace BelveNex.Triggers.Email.Enums;

/// <summary>
/// Specifies the type of connection.
/// </summary>
public enum ConnectionType
{
    /// <summary>
    /// Use the System Email Account.
    /// </summary>
    System,

    /// <summary>
    /// Connect to an Email Host Server.
    /// </summary>
    Host,

    /// <summary>
    /// Use an existing Email Server Session.
    /// </summary>
    Session
}
