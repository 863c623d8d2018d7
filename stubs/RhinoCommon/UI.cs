// Part of the plain stand-in of RhinoCommon: Rhino.UI's panels (nothing is drawn; opening records the panel).
using System;
using System.Collections.Generic;

namespace Rhino.UI;

public static class Panels
{
    static readonly HashSet<Guid> open = new();
    public static void OpenPanel(Guid panelId) { lock (open) open.Add(panelId); }
    /// <summary>
    /// True once opened; Rhino reports what is actually on screen.
    /// </summary>
    public static bool IsPanelVisible(Guid panelId) { lock (open) return open.Contains(panelId); }
}

public static class PanelIds
{
    static Guid IdFor(int n) => new(0x7a5e1000 + n, 0x51a4, 0x4e0d, 0x9c, 0x3b, 0, 0, 0, 0, 0, (byte)n);
    public static Guid ObjectProperties => IdFor(1);
    public static Guid Layers => IdFor(2);
    public static Guid Display => IdFor(3);
    public static Guid Materials => IdFor(4);
    public static Guid Environment => IdFor(5);
    public static Guid Texture => IdFor(6);
    public static Guid Libraries => IdFor(7);
    public static Guid Rendering => IdFor(8);
    public static Guid Sun => IdFor(9);
    public static Guid GroundPlane => IdFor(10);
    public static Guid LightManager => IdFor(11);
    public static Guid Notes => IdFor(12);
    public static Guid BoxEdit => IdFor(13);
    public static Guid FileExplorer => IdFor(14);
}
