/*
 * Exposes Rhino's panels to the bridge through three entry points. Open looks a name up
 * case-insensitively and shows that Rhino panel. Read switches on a panel name and builds a
 * snapshot of plain dictionaries and lists from the document. Run maps an operation name to a
 * change in the document and returns a one-key result built by Done, or null when it does not know
 * the name. Requests arrive as dictionaries read through the JsonFields helpers, and failures
 * surface as BridgeError: explicit 404s for missing items, 422 through Refused when a Rhino call
 * returns false or a negative index, and 409 when no view is active.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.UI;
using NorraVia.Core;
using static NorraVia.Core.JsonFields;

namespace NorraVia.Bridge;

// The panels: open, read and do.
// Opening a panel only shows it. Reading only reports. `do` changes the document.
internal static class Panels
{
    // Open the panel Rhino has for this name. Opening a panel that is already open leaves it open.
    private static readonly Dictionary<string, Guid> Native = new(StringComparer.OrdinalIgnoreCase)
    {
        ["properties"]       = PanelIds.ObjectProperties,
        ["layers"]           = PanelIds.Layers,
        ["display"]          = PanelIds.Display,
        ["materials"]        = PanelIds.Materials,
        ["environments"]     = PanelIds.Environment,
        ["textures"]         = PanelIds.Texture,
        ["libraries"]        = PanelIds.Libraries,
        ["rendering"]        = PanelIds.Rendering,
        ["sun"]              = PanelIds.Sun,
        ["ground_plane"]     = PanelIds.GroundPlane,
        ["lights"]           = PanelIds.LightManager,
        ["notes"]            = PanelIds.Notes,
        ["box_edit"]         = PanelIds.BoxEdit,
        ["file_explorer"]    = PanelIds.FileExplorer
    };

    public static Dictionary<string, object?> Open(string panel)
    {
        // The Native dictionary was built with an ordinal ignore-case comparer, so "Layers" and
        // "layers" open the same panel. An unknown name throws before any UI call is made.
        if (!Native.TryGetValue(panel, out var id))
            throw BridgeError.NotFound("Rhino has no panel by that name");
        Rhino.UI.Panels.OpenPanel(id);
        return new Dictionary<string, object?> { ["opened"] = panel };
    }

    /// <summary>
    /// Read matches names case-sensitively in the switch, unlike Open. Some names, such as
    /// "materials" and "notes", exist in both, but here they report data instead of showing
    /// anything.
    /// </summary>
    public static Dictionary<string, object?> Read(RhinoDoc doc, string panel)
    {
        // An unknown name throws inside the switch expression itself, so no partial reply is ever
        // built.
        object? data = panel switch
        {
            "named_views" => NamedViews(doc),
            "named_cplanes" => NamedCPlanes(doc),
            "named_positions" => NamedPositions(doc),
            "layer_states" => doc.NamedLayerStates.Names.Select(n => (object?)n).ToList(),
            "linetypes" => Linetypes(doc),
            "materials" => Materials(doc),
            "blocks" => Blocks(doc),
            "layouts" => Layouts(doc),
            "notes" => new Dictionary<string, object?> { ["text"] = doc.Notes ?? "", ["locked"] = doc.NotesLocked },
            "document_text" => DocumentText(doc),
            "history" => RhinoApp.CommandHistoryWindowText ?? "",
            "lights" => Lights(doc),
            "sun" => Sun(doc),
            "ground_plane" => GroundPlane(doc),
            "safe_frame" => SafeFrame(doc),
            "focal_blur" => FocalBlur(doc),
            _ => throw BridgeError.NotFound("Unknown panel")
        };
        // The reply echoes the requested panel name next to its data.
        return new Dictionary<string, object?> { ["panel"] = panel, ["data"] = data };
    }

    /// <summary>
    /// Alpha is dropped, so the result is always [R, G, B] with each value in 0..255.
    /// </summary>
    private static int[] Rgb(Color c) => new[] { (int)c.R, c.G, c.B };
    /// <summary>
    /// Each double is truncated by the int cast, so 127.9 becomes 127, and alpha comes out opaque.
    /// It expects at least three entries, and System.Drawing throws if a channel falls outside
    /// 0..255.
    /// </summary>
    private static Color ToColor(double[] c) => Color.FromArgb((int)c[0], (int)c[1], (int)c[2]);
    /// <summary>
    /// Every successful Run branch reports through this single-key dictionary, for example
    /// {"deleted": true}.
    /// </summary>
    private static Dictionary<string, object?> Done(string key, object? value) => new() { [key] = value };

    /// <summary>
    /// "index" is the position in the NamedViews enumeration. The namedview restore, delete and
    /// rename operations take this same number back as their "index".
    /// </summary>
    private static List<object?> NamedViews(RhinoDoc doc) => doc.NamedViews.Select((v, i) => (object?)new Dictionary<string, object?>
    {
        ["index"] = i, ["name"] = v.Name, ["parallel"] = v.Viewport.IsParallelProjection,
        ["camera"] = Reads.Xyz(v.Viewport.CameraLocation), ["target"] = Reads.Xyz(v.Viewport.TargetPoint),
        ["up"] = Reads.Xyz(v.Viewport.CameraUp), ["lens_mm"] = v.Viewport.Camera35mmLensLength
    }).ToList();

    /// <summary>
    /// Only the origin and the X and Y axes are reported, because the normal follows from them.
    /// "index" is the value the namedcplane operations expect.
    /// </summary>
    private static List<object?> NamedCPlanes(RhinoDoc doc) => doc.NamedConstructionPlanes.Select((p, i) => (object?)new Dictionary<string, object?>
    {
        ["index"] = i, ["name"] = p.Name, ["origin"] = Reads.Xyz(p.Plane.Origin),
        ["x"] = Reads.Xyz(p.Plane.XAxis), ["y"] = Reads.Xyz(p.Plane.YAxis)
    }).ToList();

    /// <summary>
    /// Named positions are keyed by Guid rather than by index. "objects" falls back to 0 when
    /// ObjectIds returns null.
    /// </summary>
    private static List<object?> NamedPositions(RhinoDoc doc) => doc.NamedPositions.Ids
        .Select(id => (object?)new Dictionary<string, object?>
            { ["id"] = id, ["name"] = doc.NamedPositions.Name(id), ["objects"] = doc.NamedPositions.ObjectIds(id)?.Length ?? 0 })
        .ToList();

    private static List<object?> Linetypes(RhinoDoc doc)
    {
        // The current index is read once so that each entry can be flagged by comparison.
        int current = doc.Linetypes.CurrentLinetypeIndex;
        // Null and deleted entries are skipped. "index" is the table's LinetypeIndex, not the list
        // position, so gaps can appear, and it is the value linetype.current and linetype.delete
        // expect. The pattern is written with false, the same flag CreateLinetype passes when
        // parsing, so a reported pattern can be fed back unchanged.
        return doc.Linetypes.Where(l => l is not null && !l.IsDeleted).Select(l => (object?)new Dictionary<string, object?>
        {
            ["index"] = l.LinetypeIndex, ["name"] = l.Name, ["pattern"] = l.PatternString(false),
            ["length"] = l.PatternLength, ["current"] = l.LinetypeIndex == current, ["reference"] = l.IsReference
        }).ToList();
    }

    /// <summary>
    /// Skip asks ToMaterial not to generate textures, because only colour, transparency and shine
    /// are read from the result.
    /// </summary>
    private static List<object?> Materials(RhinoDoc doc) => doc.RenderMaterials.Select(m =>
    {
        // ToMaterial turns the render content back into a document Material, the part the panel was showing.
        var material = m.ToMaterial(RenderTexture.TextureGeneration.Skip);
        return (object?)new Dictionary<string, object?>
        {
            // "id" is the render material's own Id, which material.update and material.delete look
            // up. Shine is divided by Material.MaxShine to give a fraction: a shine equal to
            // MaxShine reports 1 and half of it reports 0.5.
            ["id"] = m.Id, ["name"] = m.Name ?? "", ["type"] = m.TypeName ?? "",
            ["color"] = Rgb(material.DiffuseColor), ["transparency"] = material.Transparency,
            ["shine"] = material.Shine / Material.MaxShine
        };
    }).ToList();

    /// <summary>
    /// Deleted definitions are skipped. "instances" is the length of the array GetReferences(0)
    /// returns, and "type" is the UpdateType enum name as text.
    /// </summary>
    private static List<object?> Blocks(RhinoDoc doc) => doc.InstanceDefinitions.Where(d => d is not null && !d.IsDeleted).Select(d => (object?)new Dictionary<string, object?>
    {
        ["id"] = d.Id, ["name"] = d.Name, ["description"] = d.Description ?? "",
        ["objects"] = d.ObjectCount, ["instances"] = d.GetReferences(0).Length, ["type"] = d.UpdateType.ToString()
    }).ToList();

    /// <summary>
    /// One entry per page view. "id" is the page's active viewport id, and "details" is 0 when
    /// GetDetailViews returns null.
    /// </summary>
    private static List<object?> Layouts(RhinoDoc doc) => doc.Views.GetPageViews().Select(p => (object?)new Dictionary<string, object?>
    {
        ["id"] = p.ActiveViewportID, ["name"] = p.PageName, ["number"] = p.PageNumber,
        ["width"] = p.PageWidth, ["height"] = p.PageHeight, ["details"] = p.GetDetailViews()?.Length ?? 0
    }).ToList();

    private static List<object?> DocumentText(RhinoDoc doc)
    {
        var list = new List<object?>();
        // The loop walks the string table by index so that GetKey and GetValue stay paired for the
        // same entry.
        for (int i = 0; i < doc.Strings.Count; i++)
        {
            string key = doc.Strings.GetKey(i);
            if (key is null || key.Contains(@"\")) continue; // hide Rhino's own string tables
            // A null value is reported as an empty string, so every entry has both fields as
            // strings.
            list.Add(new Dictionary<string, object?> { ["key"] = key, ["value"] = doc.Strings.GetValue(i) ?? "" });
        }
        return list;
    }

    /// <summary>
    /// Null and deleted lights are skipped. "id" is the value light.update takes, and "color" is
    /// the diffuse colour with alpha removed.
    /// </summary>
    private static List<object?> Lights(RhinoDoc doc) => doc.Lights.Where(l => l is not null && !l.IsDeleted).Select(l => (object?)new Dictionary<string, object?>
    {
        ["id"] = l.Id, ["name"] = l.Name ?? "", ["style"] = l.LightGeometry.LightStyle.ToString(),
        ["enabled"] = l.LightGeometry.IsEnabled, ["intensity"] = l.LightGeometry.Intensity,
        ["color"] = Rgb(l.LightGeometry.Diffuse)
    }).ToList();

    /// <summary>
    /// The keys match those UpdateSun accepts, except time_zone and daylight_saving, which are only
    /// reported here.
    /// </summary>
    private static Dictionary<string, object?> Sun(RhinoDoc doc)
    {
        Sun s = doc.Lights.Sun;
        return new Dictionary<string, object?>
        {
            ["enabled"] = s.Enabled, ["manual"] = s.ManualControlOn, ["azimuth"] = s.Azimuth,
            ["altitude"] = s.Altitude, ["latitude"] = s.Latitude, ["longitude"] = s.Longitude,
            ["north"] = s.North, ["intensity"] = s.Intensity, ["time_zone"] = s.TimeZone,
            ["daylight_saving"] = s.DaylightSavingOn
        };
    }

    /// <summary>
    /// The keys are the same ones UpdateGroundPlane reads, so a reply can be edited and sent back.
    /// </summary>
    private static Dictionary<string, object?> GroundPlane(RhinoDoc doc)
    {
        Rhino.Render.GroundPlane g = doc.GroundPlane;
        return new Dictionary<string, object?>
        {
            ["enabled"] = g.Enabled, ["auto_altitude"] = g.AutoAltitude, ["altitude"] = g.Altitude,
            ["shadow_only"] = g.ShadowOnly, ["show_underside"] = g.ShowUnderside
        };
    }

    /// <summary>
    /// The keys are the same ones UpdateSafeFrame reads.
    /// </summary>
    private static Dictionary<string, object?> SafeFrame(RhinoDoc doc)
    {
        SafeFrame f = doc.RenderSettings.SafeFrame;
        return new Dictionary<string, object?>
        {
            ["enabled"] = f.Enabled, ["perspective_only"] = f.PerspectiveOnly, ["live"] = f.LiveFrameOn,
            ["action"] = f.ActionFrameOn, ["action_linked"] = f.ActionFrameLinked,
            ["action_x"] = f.ActionFrameXScale, ["action_y"] = f.ActionFrameYScale,
            ["title"] = f.TitleFrameOn, ["title_linked"] = f.TitleFrameLinked,
            ["title_x"] = f.TitleFrameXScale, ["title_y"] = f.TitleFrameYScale, ["fields"] = f.FieldsOn
        };
    }

    /// <summary>
    /// Every view-dependent read and operation goes through this check, so with no active view they
    /// fail with 409 "no_view" and nothing is changed.
    /// </summary>
    private static RhinoView ActiveView(RhinoDoc doc) =>
        doc.Views.ActiveView ?? throw new BridgeError(409, "no_view", "Rhino has no active view.");

    private static Dictionary<string, object?> FocalBlur(RhinoDoc doc)
    {
        RhinoView view = ActiveView(doc);
        // The ViewInfo is built from the active viewport. Changes to it only take effect when
        // pushed back, as UpdateFocalBlur does.
        ViewInfo info = new(view.ActiveViewport);
        return new Dictionary<string, object?>
        {
            ["view"] = view.ActiveViewport.Name, ["on"] = info.FocalBlurMode != ViewInfoFocalBlurModes.None,
            ["distance"] = info.FocalBlurDistance, ["aperture"] = info.FocalBlurAperture,
            ["samples"] = info.FocalBlurSampleCount, ["jitter"] = info.FocalBlurJitter
        };
    }

    /// <summary>
    /// Names this switch does not know return null rather than throwing. Indices arrive as numbers
    /// and the int cast truncates them, so 2.7 addresses entry 2. Methods that return an index or
    /// id report it, as with "at" for a saved view, and methods that return bool are turned into a
    /// Done or a Refused.
    /// </summary>
    public static Dictionary<string, object?>? Run(RhinoDoc doc, string name, Dictionary<string, object?> op) => name switch
    {
        "rh.namedview.save" => Done("at", doc.NamedViews.Add(NeedStr(op, "name"), ActiveView(doc).ActiveViewportID)
            is int at and >= 0 ? at : throw Refused("save that view")),
        "rh.namedview.restore" => NamedViewRestore(doc, op),
        "rh.namedview.delete" => doc.NamedViews.Delete((int)NeedNum(op, "index")) ? Done("deleted", true) : throw Refused("delete that view"),
        "rh.namedview.rename" => doc.NamedViews.Rename((int)NeedNum(op, "index"), NeedStr(op, "name")) ? Done("renamed", true) : throw Refused("rename that view"),
        "rh.namedcplane.save" => CPlaneSave(doc, op),
        "rh.namedcplane.restore" => Done("restored", NamedCPlaneRestore(doc, op)),
        "rh.namedcplane.delete" => doc.NamedConstructionPlanes.Delete((int)NeedNum(op, "index")) ? Done("deleted", true) : throw Refused("delete that plane"),
        "rh.namedcplane.rename" => RenamePlane(doc, (int)NeedNum(op, "index"), NeedStr(op, "name")),
        "rh.namedposition.save" => NamedPositionSave(doc, op),
        "rh.namedposition.restore" => doc.NamedPositions.Restore(Id(op)) ? Done("restored", true) : throw Refused("restore that position"),
        "rh.namedposition.update" => doc.NamedPositions.Update(Id(op)) ? Done("updated", true) : throw Refused("update that position"),
        "rh.namedposition.delete" => doc.NamedPositions.Delete(Id(op)) ? Done("deleted", true) : throw Refused("delete that position"),
        "rh.namedposition.rename" => doc.NamedPositions.Rename(Id(op), NeedStr(op, "name")) ? Done("renamed", true) : throw Refused("rename that position"),
        "rh.layerstate.save" => doc.NamedLayerStates.Save(NeedStr(op, "name")) >= 0 ? Done("saved", true) : throw Refused("save that layer state"),
        "rh.layerstate.restore" => doc.NamedLayerStates.Restore(NeedStr(op, "name"), RestoreLayerProperties.All)
            ? Done("restored", true) : throw Refused("restore that layer state"),
        "rh.layerstate.delete" => doc.NamedLayerStates.Delete(NeedStr(op, "name")) ? Done("deleted", true) : throw Refused("delete that layer state"),
        "rh.layerstate.rename" => doc.NamedLayerStates.Rename(NeedStr(op, "name"), NeedStr(op, "to")) ? Done("renamed", true) : throw Refused("rename that layer state"),
        "rh.linetype.current" => doc.Linetypes.SetCurrentLinetypeIndex((int)NeedNum(op, "index"), true)
            ? Done("current", true) : throw Refused("make that linetype current"),
        "rh.linetype.delete" => doc.Linetypes.Delete((int)NeedNum(op, "index"), true)
            ? Done("deleted", true) : throw Refused("delete that linetype. It may be in use"),
        "rh.linetype.create" => CreateLinetype(doc, op),
        "rh.linetype.defaults" => DefaultLinetypes(doc),
        "rh.material.create" => CreateMaterial(doc, op),
        "rh.material.update" => UpdateMaterial(doc, op),
        "rh.material.delete" => doc.RenderMaterials.Remove(FindMaterial(doc, Id(op))) ? Done("deleted", true) : throw Refused("delete that material"),
        "rh.block.rename" => BlockRename(doc, op),
        "rh.block.delete" => doc.InstanceDefinitions.Delete(FindBlock(doc, op).Index, true, false)
            ? Done("deleted", true) : throw Refused("delete that block"),
        "rh.notes" => NotesSave(doc, op),
        "rh.doctext" => DocumentTextSave(doc, op),
        "rh.light.update" => UpdateLight(doc, op),
        "rh.sun" => UpdateSun(doc, op),
        "rh.groundplane" => UpdateGroundPlane(doc, op),
        "rh.safeframe" => UpdateSafeFrame(doc, op),
        "rh.focalblur" => UpdateFocalBlur(doc, op),
        _ => null
    };

    /// <summary>
    /// All refusals share status 422 and code "rejected". Only the wording changes: Refused("delete
    /// that view") reads "Rhino refused to delete that view."
    /// </summary>
    private static BridgeError Refused(string what) => new(422, "rejected", "Rhino refused to " + what + ".");

    private static Guid Id(Dictionary<string, object?> op)
    {
        // A missing "id" fails inside NeedStr. A present but malformed one fails here as
        // BadRequest.
        if (!Guid.TryParse(NeedStr(op, "id"), out Guid id)) throw BridgeError.BadRequest("Bad id");
        return id;
    }

    private static bool NamedCPlaneRestore(RhinoDoc doc, Dictionary<string, object?> op)
    {
        // The named plane is applied to the active viewport only. The method returns true unless
        // something throws, so "restored" is never false.
        ActiveView(doc).ActiveViewport.SetConstructionPlane(doc.NamedConstructionPlanes[(int)NeedNum(op, "index")]);
        return true;
    }

    private static Dictionary<string, object?> RenamePlane(RhinoDoc doc, int index, string name)
    {
        // The plane is copied before Delete because the entry is gone afterwards.
        Plane plane = doc.NamedConstructionPlanes[index].Plane;
        // Renaming is done as a delete followed by an add under the new name, so the plane's index
        // afterwards is whatever Add assigns and can differ from before.
        return doc.NamedConstructionPlanes.Delete(index) && doc.NamedConstructionPlanes.Add(name, plane) >= 0
            ? Done("renamed", true) : throw Refused("rename that plane");
    }

    /// <summary>
    /// The view is restored into the active viewport, and the index is the one NamedViews reports.
    /// </summary>
    private static Dictionary<string, object?> NamedViewRestore(RhinoDoc doc, Dictionary<string, object?> op) =>
        doc.NamedViews.Restore((int)NeedNum(op, "index"), ActiveView(doc).ActiveViewport) ? Done("restored", true) : throw Refused("restore that view");

    private static Dictionary<string, object?> CPlaneSave(RhinoDoc doc, Dictionary<string, object?> op)
    {
        // The saved plane is the active viewport's current construction plane. Other views are not
        // consulted.
        Plane plane = ActiveView(doc).ActiveViewport.GetConstructionPlane().Plane;
        return doc.NamedConstructionPlanes.Add(NeedStr(op, "name"), plane) is int at && at >= 0
            ? Done("at", at) : throw Refused("save that plane");
    }

    private static Dictionary<string, object?> NamedPositionSave(RhinoDoc doc, Dictionary<string, object?> op)
    {
        // "ids" is required. A missing list is rejected before Save is called.
        var ids = Ids(op, "ids") ?? throw BridgeError.BadRequest("Missing \"ids\"");
        Guid id = doc.NamedPositions.Save(NeedStr(op, "name"), ids);
        // Save signals refusal with Guid.Empty instead of a negative index.
        return id != Guid.Empty ? Done("id", id) : throw Refused("save that position");
    }

    private static Dictionary<string, object?> CreateLinetype(RhinoDoc doc, Dictionary<string, object?> op)
    {
        // A pattern that cannot be parsed gives null, which becomes a BadRequest instead of a
        // refusal.
        var linetype = Linetype.CreateFromPatternString(NeedStr(op, "pattern"), false)
            ?? throw BridgeError.BadRequest("That is not a linetype pattern");
        // The name is set before Add because Add validates the named linetype. A negative index
        // from Add is reported as a probable name clash.
        linetype.Name = NeedStr(op, "name");
        int index = doc.Linetypes.Add(linetype);
        return index >= 0 ? Done("at", index) : throw Refused("add that linetype. The name may be in use");
    }

    private static Dictionary<string, object?> DefaultLinetypes(RhinoDoc doc)
    {
        // "loaded" is reported as true without checking what LoadDefaultLinetypes added.
        doc.Linetypes.LoadDefaultLinetypes();
        return Done("loaded", true);
    }

    /// <summary>
    /// The first render material whose Id matches is used. No match throws 404, which also covers
    /// material.delete.
    /// </summary>
    private static RenderMaterial FindMaterial(RhinoDoc doc, Guid id) =>
        doc.RenderMaterials.FirstOrDefault(m => m.Id == id)
        ?? throw new BridgeError(404, "not_found", "That material is not in the document.");

    private static Dictionary<string, object?> CreateMaterial(RhinoDoc doc, Dictionary<string, object?> op)
    {
        // "name" is optional and defaults to "Material". "color" is only applied when the three
        // numbers are present.
        var material = new Material { Name = Str(op, "name", "Material") };
        var diffuse = Numbers(op, "color", 3);
        if (diffuse is not null) material.DiffuseColor = ToColor(diffuse);
        var render = RenderMaterial.CreateBasicMaterial(material, doc);
        // The name is copied onto the render material explicitly, so the new entry shows the same
        // name as its base Material.
        render.Name = material.Name;
        doc.RenderMaterials.Add(render);
        // The returned Id is the key material.update and material.delete take.
        return Done("id", render.Id);
    }

    private static Dictionary<string, object?> UpdateMaterial(RhinoDoc doc, Dictionary<string, object?> op)
    {
        RenderMaterial m = FindMaterial(doc, Id(op));
        // Edits are bracketed by BeginChange and EndChange, with EndChange in finally. If a later
        // NeedNum throws, the change is still closed, and fields set before the throw stay set.
        m.BeginChange(RenderContent.ChangeContexts.Program);
        try
        {
            if (Has(op, "name")) m.Name = Str(op, "name");
            var diffuse = Numbers(op, "color", 3);
            // Diffuse is written as a render parameter in Color4f form, converted from the
            // truncated RGB colour.
            if (diffuse is not null) m.SetParameter("diffuse", new Color4f(ToColor(diffuse)));
            if (Has(op, "transparency")) m.SetParameter("transparency", NeedNum(op, "transparency"));
            if (Has(op, "shine")) m.SetParameter("shine", NeedNum(op, "shine"));
        }
        finally { m.EndChange(); }
        return Done("id", m.Id);
    }

    private static InstanceDefinition FindBlock(RhinoDoc doc, Dictionary<string, object?> op) =>
        doc.InstanceDefinitions.Find(Id(op), true)
        ?? throw new BridgeError(404, "not_found", "That block is not in the document.");

    /// <summary>
    /// Only the name changes. The existing description is passed back so Modify keeps it.
    /// </summary>
    private static Dictionary<string, object?> BlockRename(RhinoDoc doc, Dictionary<string, object?> op)
    {
        InstanceDefinition block = FindBlock(doc, op);
        return doc.InstanceDefinitions.Modify(block.Index, NeedStr(op, "name"), block.Description, true)
            ? Done("renamed", true) : throw Refused("rename that block");
    }

    private static Dictionary<string, object?> NotesSave(RhinoDoc doc, Dictionary<string, object?> op)
    {
        // A missing "text" clears the notes to an empty string. The locked flag is left alone.
        doc.Notes = Str(op, "text", "");
        return Done("saved", true);
    }

    private static Dictionary<string, object?> DocumentTextSave(RhinoDoc doc, Dictionary<string, object?> op)
    {
        // "set" entries are applied before "remove", so a key listed in both ends up removed.
        // Non-string values are stored as empty strings.
        foreach (var entry in Map(op, "set") ?? new Dictionary<string, object?>())
            doc.Strings.SetString(entry.Key, entry.Value as string ?? "");
        foreach (var key in Items(op, "remove") ?? new List<object?>())
            doc.Strings.Delete(key as string);
        return Done("saved", true);
    }

    private static Dictionary<string, object?> UpdateLight(RhinoDoc doc, Dictionary<string, object?> op)
    {
        Guid id = Id(op);
        // The lookup skips null and deleted lights, so an id belonging to a deleted light gives
        // 404.
        LightObject l = doc.Lights.FirstOrDefault(l => l is not null && l.Id == id && !l.IsDeleted)
            ?? throw new BridgeError(404, "not_found", "That light is not in the document.");
        // The light geometry is edited and then handed back through Modify. Only the keys present
        // in the request change.
        Rhino.Geometry.Light geometry = l.LightGeometry;
        if (Has(op, "enabled")) geometry.IsEnabled = Flag(op, "enabled");
        if (Has(op, "intensity")) geometry.Intensity = NeedNum(op, "intensity");
        var diffuse = Numbers(op, "color", 3);
        if (diffuse is not null) geometry.Diffuse = ToColor(diffuse);
        // A false from Modify becomes a 422 refusal, and the request's id is echoed back on
        // success.
        return doc.Lights.Modify(l.Id, geometry) ? Done("id", l.Id) : throw Refused("change that light");
    }

    private static Dictionary<string, object?> UpdateSun(RhinoDoc doc, Dictionary<string, object?> op)
    {
        // Only the keys present change. Time zone and daylight saving, which Sun reports, cannot
        // be written here.
        Sun s = doc.Lights.Sun;
        s.BeginChange(RenderContent.ChangeContexts.Program);
        try
        {
            if (Has(op, "enabled")) s.Enabled = Flag(op, "enabled");
            if (Has(op, "manual")) s.ManualControlOn = Flag(op, "manual");
            if (Has(op, "azimuth")) s.Azimuth = NeedNum(op, "azimuth");
            if (Has(op, "altitude")) s.Altitude = NeedNum(op, "altitude");
            if (Has(op, "latitude")) s.Latitude = NeedNum(op, "latitude");
            if (Has(op, "longitude")) s.Longitude = NeedNum(op, "longitude");
            if (Has(op, "north")) s.North = NeedNum(op, "north");
            if (Has(op, "intensity")) s.Intensity = NeedNum(op, "intensity");
        }
        finally { s.EndChange(); }
        return Done("saved", true);
    }

    private static Dictionary<string, object?> UpdateGroundPlane(RhinoDoc doc, Dictionary<string, object?> op)
    {
        // The same begin and end bracket as UpdateSun keeps the change closed even if a value
        // fails to read.
        Rhino.Render.GroundPlane g = doc.GroundPlane;
        g.BeginChange(RenderContent.ChangeContexts.Program);
        try
        {
            if (Has(op, "enabled")) g.Enabled = Flag(op, "enabled");
            if (Has(op, "auto_altitude")) g.AutoAltitude = Flag(op, "auto_altitude");
            if (Has(op, "altitude")) g.Altitude = NeedNum(op, "altitude");
            if (Has(op, "shadow_only")) g.ShadowOnly = Flag(op, "shadow_only");
            if (Has(op, "show_underside")) g.ShowUnderside = Flag(op, "show_underside");
        }
        finally { g.EndChange(); }
        return Done("saved", true);
    }

    private static Dictionary<string, object?> UpdateSafeFrame(RhinoDoc doc, Dictionary<string, object?> op)
    {
        // The safe frame is reached through the settings object, which is held so it can be
        // assigned back afterwards.
        RenderSettings settings = doc.RenderSettings;
        SafeFrame f = settings.SafeFrame;
        f.BeginChange(RenderContent.ChangeContexts.Program);
        try
        {
            if (Has(op, "enabled")) f.Enabled = Flag(op, "enabled");
            if (Has(op, "perspective_only")) f.PerspectiveOnly = Flag(op, "perspective_only");
            if (Has(op, "live")) f.LiveFrameOn = Flag(op, "live");
            if (Has(op, "action")) f.ActionFrameOn = Flag(op, "action");
            if (Has(op, "action_linked")) f.ActionFrameLinked = Flag(op, "action_linked");
            if (Has(op, "action_x")) f.ActionFrameXScale = NeedNum(op, "action_x");
            if (Has(op, "action_y")) f.ActionFrameYScale = NeedNum(op, "action_y");
            if (Has(op, "title")) f.TitleFrameOn = Flag(op, "title");
            if (Has(op, "title_linked")) f.TitleFrameLinked = Flag(op, "title_linked");
            if (Has(op, "title_x")) f.TitleFrameXScale = NeedNum(op, "title_x");
            if (Has(op, "title_y")) f.TitleFrameYScale = NeedNum(op, "title_y");
            if (Has(op, "fields")) f.FieldsOn = Flag(op, "fields");
        }
        finally { f.EndChange(); }
        // The edited settings object is written back to the document after the change bracket
        // closes.
        doc.RenderSettings = settings;
        return Done("saved", true);
    }

    private static Dictionary<string, object?> UpdateFocalBlur(RhinoDoc doc, Dictionary<string, object?> op)
    {
        RhinoViewport viewport = ActiveView(doc).ActiveViewport;
        ViewInfo info = new(viewport);
        // "on": true selects Manual mode and false selects None. Other modes can be reported by
        // FocalBlur but are never set here.
        if (Has(op, "on")) info.FocalBlurMode = Flag(op, "on") ? ViewInfoFocalBlurModes.Manual : ViewInfoFocalBlurModes.None;
        if (Has(op, "distance")) info.FocalBlurDistance = NeedNum(op, "distance");
        if (Has(op, "aperture")) info.FocalBlurAperture = NeedNum(op, "aperture");
        // The sample count is cast from a double to uint, so 16.9 becomes 16.
        if (Has(op, "samples")) info.FocalBlurSampleCount = (uint)NeedNum(op, "samples");
        if (Has(op, "jitter")) info.FocalBlurJitter = NeedNum(op, "jitter");
        // Changes reach the viewport only through PushViewInfo. A false result becomes a refusal,
        // and nothing on the viewport changes.
        return viewport.PushViewInfo(info, false) ? Done("saved", true) : throw Refused("change the focal blur");
    }
}
