// Part of the plain stand-in of RhinoCommon: the document's views, named views, render materials and render settings.
using System.Collections.Generic;
using Rhino.DocObjects.Tables;
using Rhino.Render;

namespace Rhino;

public partial class RhinoDoc
{
    public ViewTable Views { get; private set; } = null!;
    public NamedViewTable NamedViews { get; private set; } = null!;
    public RenderMaterialTable RenderMaterials { get; private set; } = null!;
    public GroundPlane GroundPlane { get; private set; } = null!;
    Values renderSettings = null!;

    // Hands out a copy; assigning it back stores it.
    public RenderSettings RenderSettings
    {
        get => new(renderSettings.Entries);
        set { renderSettings.Entries = new Dictionary<string, object>(value.SafeFrame.Values.Entries); Changed(); }
    }

    partial void InitDisplay()
    {
        Views = new ViewTable(this);
        NamedViews = new NamedViewTable(this);
        RenderMaterials = new RenderMaterialTable(this);
        GroundPlane = new GroundPlane(this);
        renderSettings = new Values(this, SafeFrame.Defaults());
    }
}
