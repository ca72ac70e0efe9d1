/*
 * Fixed colours of the dark theme, each made once from red, green and blue bytes and read through
 * static properties, so a change here reaches every window that uses it.
 */
using Eto.Drawing;

namespace SpacePortRhino7
{
    //the colours of the plugin's dark theme, shared by the main window and the dialogs
    public static class UIColors
    {
        public static Color BackgroundPrimary { get; } = Color.FromArgb(0x1E, 0x1E, 0x1E);
        public static Color BackgroundSecondary { get; } = Color.FromArgb(0x2D, 0x2D, 0x30);
        public static Color Primary { get; } = Color.FromArgb(0xF0, 0xF0, 0xF0);
        public static Color Secondary { get; } = Color.FromArgb(0x4F, 0xC3, 0xF7);
        public static Color Inactive { get; } = Color.FromArgb(0x7A, 0x7A, 0x7A);
        public static Color Error { get; } = Color.FromArgb(0xFF, 0x52, 0x52);
        public static Color Red { get; } = Color.FromArgb(0xE5, 0x39, 0x35);
        public static Color Green { get; } = Color.FromArgb(0x43, 0xA0, 0x47);
    }
}
