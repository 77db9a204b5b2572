// Stand-in for the BelveNex host SDK (BelveNex.Utilities.v11, BelveNex.Utilities.UI.Attributes):
// the host suite and help topics, the enum markup attribute, and the string and event-log helpers
// that the trigger plug-in calls.
using System;
using System.Diagnostics;

namespace BelveNex.Utilities.UI.Attributes
{
    /// <summary>How an enum member reads in markup (Parameter) and on the settings screen.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumMarkupAttribute : Attribute
    {
        public Type ResourceClass { get; set; }
        public string LabelResource { get; set; }
        public string Parameter { get; set; }
    }
}

namespace BelveNex.Utilities.v11
{
    /// <summary>The host products that load the trigger.</summary>
    public enum HostSuite
    {
        Belvenex,
        BelvenexXC
    }

    /// <summary>The help pages a trigger can link to.</summary>
    public enum HelpTopics
    {
        TGR_Email,
        TGR_Email_XC
    }

    /// <summary>The running host.</summary>
    public static class Library
    {
        public static HostSuite Suite { get; set; } = HostSuite.Belvenex;
    }

    public static class StringManager
    {
        /// <summary>Writes to the event log; a log that cannot be written is passed over.</summary>
        public static void GuardedWriteToEventLog(string source, string message, EventLogEntryType type)
        {
            try
            {
                EventLog.WriteEntry(source, message, type);
            }
            catch (Exception)
            {
            }
        }
    }

    public static class StringUtilities
    {
        /// <summary>Parses a member name, ignoring case; anything else gives the default.</summary>
        public static T StringToEnum<T>(this string value, T defaultValue) where T : struct =>
            Enum.TryParse(value, true, out T result) && Enum.IsDefined(typeof(T), result) ? result : defaultValue;

        /// <summary>Maps the trigger's proxy type name to Rebex's: Http is HttpConnect.</summary>
        public static string MapToRebexProxyType(string proxyType) =>
            string.Equals(proxyType, "Http", StringComparison.OrdinalIgnoreCase) ? "HttpConnect" : proxyType;
    }
}
