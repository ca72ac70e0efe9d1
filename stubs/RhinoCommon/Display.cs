// Stand-in for RhinoCommon's Rhino.Display: colours, the view and its display modes (nothing is drawn).
using System;
using System.Linq;

namespace Rhino.Display
{
    public struct Color4f
    {
        public Color4f(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
        public Color4f(System.Drawing.Color color) : this(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f) { }
        public float R { get; }
        public float G { get; }
        public float B { get; }
        public float A { get; }
    }

    public class DisplayModeDescription
    {
        /// <summary>
        /// Only these three modes exist here; RhinoCommon looks up the modes installed in Rhino.
        /// </summary>
        private static readonly DisplayModeDescription[] s_modes =
            { new DisplayModeDescription("Wireframe"), new DisplayModeDescription("Shaded"), new DisplayModeDescription("Rendered") };

        private DisplayModeDescription(string name) { EnglishName = name; }
        public string EnglishName { get; }

        public static DisplayModeDescription FindByName(string englishName) =>
            s_modes.FirstOrDefault(m => string.Equals(m.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
    }

    public class RhinoViewport
    {
        public DisplayModeDescription DisplayMode { get; set; } = DisplayModeDescription.FindByName("Wireframe");
    }

    public class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
        /// <summary>
        /// Does nothing here; RhinoCommon redraws the view.
        /// </summary>
        public void Redraw() { }
    }
}
