/*
 * Supplies the email trigger's fixed display texts, a vector icon as XAML markup, and a bitmap
 * icon read from an embedded resource. Every member is a static computed property, so each read
 * builds its value anew; for the icon, that means a new Icon over a new resource stream on every
 * call.
 */
using System.Drawing;

namespace BelveNex.Resources.Triggers.Email
{
    /// <summary>
    /// The trigger's strings and its icon. The icon is a blank placeholder holding 16, 24, 32, 48
    /// and 64 pixel images.
    /// </summary>
    public class R
    {
        public static string TriggerLabel => "Email";

        public static string TriggerTitle => "Email Trigger";

        public static string TriggerDescription => "Starts a task when an email message that meets the specified conditions arrives in a mailbox.";

        /// <summary>
        /// One filled geometry: a 16 by 12 rectangle from y 2 to 14, plus a V running from its top
        /// corners down to the point 8,9.
        /// </summary>
        public static string VectorDrawingBrush => "<DrawingBrush xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><DrawingBrush.Drawing><GeometryDrawing Brush=\"#FF1E6FB5\" Geometry=\"M0,2 L16,2 16,14 0,14 Z M0,2 L8,9 16,2\" /></DrawingBrush.Drawing></DrawingBrush>";

        public static string ErrorIncompatibleTriggerConstruct => "The trigger construct is not compatible with the email trigger.";

        public static string ErrorAutoDiscoveryFailed1 => "Autodiscovery could not find the Exchange Web Services URL for the mailbox.";

        public static string EnumLabelNoSecurity => "No security";

        public static string EnumLabelDoesNotMatter => "Does not matter";

        public static string EnumLabelDefault1 => "Default";

        public static string EnumLabelProxyNone => "No proxy";

        public static string EnumLabelProxySocks4 => "SOCKS4";

        public static string EnumLabelProxySocks4a => "SOCKS4a";

        public static string EnumLabelProxySocks5 => "SOCKS5";

        public static string EnumLabelProxyHttp => "HTTP";

        /// <summary>
        /// The resource name must match the embedded file's manifest name exactly, or no stream is
        /// found.
        /// </summary>
        public static Icon EmailTriggerIcon => new Icon(typeof(R).Assembly.GetManifestResourceStream("BelveNex.Resources.Triggers.Email.EmailTrigger.ico"));
    }
}
