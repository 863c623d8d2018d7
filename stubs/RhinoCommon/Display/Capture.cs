// Part of the plain stand-in of RhinoCommon: display modes, colours and view capture (a plain background; nothing is rendered).
using System;
using System.Drawing;
using System.Linq;

namespace Rhino.Display
{
    public sealed class DisplayModeDescription
    {
        static readonly string[] names = { "Wireframe", "Shaded", "Rendered", "Ghosted", "X-Ray", "Technical", "Artistic", "Pen", "Arctic", "Raytraced" };
        /// <summary>
        /// Ids follow each mode's place in this list, not the ids Rhino gives its display modes.
        /// </summary>
        internal static readonly Guid[] Ids = names.Select((_, i) => new Guid(0x3d150000 + i, 0x6b0e, 0x4c2a, 0xa1, 0x7f, 0, 0, 0, 0, 0, (byte)i)).ToArray();
        static readonly DisplayModeDescription[] modes = names.Select((n, i) => new DisplayModeDescription(Ids[i], n)).ToArray();
        DisplayModeDescription(Guid id, string name) { Id = id; EnglishName = name; }
        public Guid Id { get; }
        public string EnglishName { get; }
        public static DisplayModeDescription[] GetDisplayModes() => (DisplayModeDescription[])modes.Clone();
        public static DisplayModeDescription? GetDisplayMode(Guid id) => modes.FirstOrDefault(m => m.Id == id);
    }

    public struct Color4f
    {
        public Color4f(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
        public Color4f(Color c) : this(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f) { }
        public float R { get; }
        public float G { get; }
        public float B { get; }
        public float A { get; }
        static int B8(float v) => (int)Math.Round(Math.Clamp(v, 0f, 1f) * 255);
        public Color AsSystemColor() => Color.FromArgb(B8(A), B8(R), B8(G), B8(B));
    }

    public class ViewCapture
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public bool ScaleScreenItems { get; set; }
        public bool DrawAxes { get; set; }
        public bool DrawGrid { get; set; }
        public bool DrawGridAxes { get; set; }
        public bool TransparentBackground { get; set; }

        /// <summary>
        /// Only the size and TransparentBackground are used here; the grid, axes and screen-item
        /// scaling settings that RhinoCommon applies are ignored.
        /// </summary>
        public Bitmap? CaptureToBitmap(RhinoView view)
        {
            if (view == null || Width <= 0 || Height <= 0) return null;
            var bitmap = new Bitmap(Width, Height);
            using (var g = Graphics.FromImage(bitmap))
                g.Clear(TransparentBackground ? Color.Transparent : Color.FromArgb(160, 160, 160));
            return bitmap;
        }
    }
}
