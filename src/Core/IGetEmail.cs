using System.Collections.Generic;

namespace BelveNex.Triggers.Email.Core;

/// <summary>
/// This specifies the interface for connecting to an Email protocol
/// </summary>
public interface IGetEmail
{
    #region COMMON

    #region Connection
    /// <summary>
    /// Initiates the connection to the server.
    /// </summary>
    void Connect();

    /// <summary>
    /// Gets all messages
    /// </summary>
    /// <param name="msgFilters">the list of filters to apply to the query</param>
    /// <returns>an list of all messages returned</returns>
    List<IDictionary<string, object>> GetAllMessages(List<BelveNex.Constructs.v11.EmailFilter> msgFilters);

    /// <summary>
    /// Closes the connection to the server.
    /// </summary>
    void Disconnect();
    #endregion

    #endregion
}
