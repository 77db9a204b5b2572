/*
 * Extension methods that extract one size from a multi-image Icon by saving it to memory and
 * reloading it at that size; EmailTrigger's icon properties use the fixed-size ones.
 */
using System.Drawing;
using System.IO;

namespace BelveNex.Triggers.Email.Utilities
{
    public static class IconHelper
    {
        public static Icon GetSize(this Icon icon, int width, int height)
        {
            return GetSize(icon, new Size(width, height));
        }

        public static Icon GetSize16(this Icon icon)
        {
            return GetSize(icon, new Size(16, 16));
        }

        public static Icon GetSize24(this Icon icon)
        {
            return GetSize(icon, new Size(24, 24));
        }

        public static Icon GetSize32(this Icon icon)
        {
            return GetSize(icon, new Size(32, 32));
        }

        public static Icon GetSize48(this Icon icon)
        {
            return GetSize(icon, new Size(48, 48));
        }

        public static Icon GetSize64(this Icon icon)
        {
            return GetSize(icon, new Size(64, 64));
        }

        public static Icon GetSize(this Icon icon, Size size)
        {
            using (MemoryStream iconStream = new MemoryStream())
            {
                icon.Save(iconStream);
                // Rewinds after Save, since the Icon constructor reads from the current position
                // and would otherwise find nothing left.
                iconStream.Position = 0;
                // The Icon constructor chooses the stored image closest to the requested size.
                return new Icon(iconStream, size);
            }
        }
    }
}
