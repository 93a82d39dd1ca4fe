/*
 * Each property reads an embedded resource named after the image file and creates a new Bitmap on
 * every access.
 */
using System.Drawing;

namespace MailBlocker.Properties
{
    // The ribbon's images, embedded beside this file.
    internal static class Resources
    {
        internal static Bitmap BlockIcon => new Bitmap(typeof(Resources), "BlockIcon.png");

        internal static Bitmap Lock_Base_3 => new Bitmap(typeof(Resources), "Lock_Base_3.png");

        internal static Bitmap Update_Base_2 => new Bitmap(typeof(Resources), "Update_Base_2.png");
    }
}
