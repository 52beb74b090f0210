/*
 * Loads an icon font embedded in the application's resources and exposes it at three point sizes.
 * It also provides named one-character strings to draw with those fonts and a set of named colors
 * parsed from HTML hex strings. Static field initializers run before the static constructor body,
 * and that body runs before any IconFont member is first used, so the fonts are ready whenever a
 * glyph string is read.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace SeltaVan
{
    public static class IconFont
    {
        /// <summary>
        /// Held in a static field so that the collection, and the family the Font objects refer to,
        /// live as long as the process.
        /// </summary>
        private static readonly PrivateFontCollection pfc;

        public static Font PritaVioIconFont20;

        public static Font PritaVioIconFont16;

        public static Font PritaVioIconFont12;

        /// <summary>
        /// Each icon string holds one character from the embedded font. It shows the icon only when
        /// drawn with one of the PritaVioIconFont fonts.
        /// </summary>
        public static string help = char.ConvertFromUtf32(0xE91C);

        public static string profile = char.ConvertFromUtf32(0xE99C);

        public static string user_add = char.ConvertFromUtf32(0xEB0F);

        public static string status = char.ConvertFromUtf32(0xF1B3);

        public static string settings = char.ConvertFromUtf32(0xEB60);

        public static string info = char.ConvertFromUtf32(0xE094);

        public static string severity_minor = char.ConvertFromUtf32(0xF028);

        public static string clear = char.ConvertFromUtf32(0xE911);

        public static string trash = char.ConvertFromUtf32(0xEBFE);

        public static string unlocked = char.ConvertFromUtf32(0xE719);

        public static string shield = char.ConvertFromUtf32(0xED7D);

        public static string threat_blocked = char.ConvertFromUtf32(0xE926);

        static IconFont()
        {
            byte[] fonts = Properties.Resources.PritaVioIconFont;
            int fontLength = fonts.Length;
            IntPtr fontptr = Marshal.AllocCoTaskMem(fontLength);
            Marshal.Copy(fonts, 0, fontptr, fontLength);
            uint dummy = 0;
            // Also registers the same bytes with GDI for this process. dummy receives the number
            // of fonts added and is not read afterwards.
            NativeMethods.AddFontMemResourceEx(fontptr, (uint)fontLength, IntPtr.Zero, ref dummy);
            pfc = new PrivateFontCollection();
            // Not freed: the private collection reads the font from this memory for as long as it
            // is used, and the fonts below are used for the life of the process.
            pfc.AddMemoryFont(fontptr, fontLength);

            // Uses the first family found in the resource, at 20, 16 and 12 points.
            PritaVioIconFont20 = new Font(pfc.Families[0], 20.0f, FontStyle.Regular);
            PritaVioIconFont16 = new Font(pfc.Families[0], 16.0f, FontStyle.Regular);
            PritaVioIconFont12 = new Font(pfc.Families[0], 12.0f, FontStyle.Regular);
        }
    }

    public static class IconColor
    {
        /// <summary>
        /// Parsed once when the type loads. The fields are public and writable, so a change made
        /// anywhere is seen by every user.
        /// </summary>
        public static Color active = ColorTranslator.FromHtml("#FF791A");
        public static Color inactive = ColorTranslator.FromHtml("#CBCBCB");
        public static Color critical = ColorTranslator.FromHtml("#CC0000");
        public static Color major = ColorTranslator.FromHtml("#FF9900");
        public static Color minor = ColorTranslator.FromHtml("#FFCC00");
        public static Color normal = ColorTranslator.FromHtml("#99CC00");
        public static Color info = ColorTranslator.FromHtml("#47AFE8");
    }
}
