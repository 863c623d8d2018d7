/*
 * Turns a Rhino document into plain dictionaries and lists of numbers, strings and ids for callers
 * outside Rhino. Catalog describes the whole document, including layers, linetypes, materials,
 * blocks, groups, views and display modes. ObjectsPage, Records and Details describe objects, and
 * all three build each entry with Record. Details also adds geometry measurements, the
 * per-attribute source breakdown and Rhino's own text description. Snaps and Closest look up the
 * given ids in the same way, skipping any that are missing or deleted, and then work on each
 * object's geometry. Revision and counter values come from the DocState that Documents.Find
 * returns, when there is one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using NorraVia.Core;

namespace NorraVia.Bridge;

// Document catalog, object listing/details, snapping, and closest point.
internal static class Reads
{
    /// <summary>
    /// Upper limit on snap points returned for one object. Points past this count are dropped
    /// without any notice, so a large mesh or brep gives a partial list.
    /// </summary>
    private const int SnapsPerObject = 256;
    /// <summary>
    /// Largest id list that Details accepts in one call. Larger requests are rejected before any
    /// lookup is done.
    /// </summary>
    private const int MaxDetails = 200;

    /// <summary>
    /// Maps the lowercase source words used in results to Rhino's color-source enum. NameOf
    /// searches these tables in reverse, so an enum value with no entry here comes out as null.
    /// </summary>
    public static readonly Dictionary<string, ObjectColorSource> ColorSources =
        new()
        {
            ["layer"] = ObjectColorSource.ColorFromLayer,
            ["parent"] = ObjectColorSource.ColorFromParent,
            ["material"] = ObjectColorSource.ColorFromMaterial,
            ["object"] = ObjectColorSource.ColorFromObject,
        };

    /// <summary>
    /// Source words for linetypes. Like the other tables, PanelAttributes reads it in reverse
    /// through NameOf.
    /// </summary>
    public static readonly Dictionary<string, ObjectLinetypeSource> LinetypeSources =
        new()
        {
            ["layer"] = ObjectLinetypeSource.LinetypeFromLayer,
            ["parent"] = ObjectLinetypeSource.LinetypeFromParent,
            ["object"] = ObjectLinetypeSource.LinetypeFromObject,
        };

    /// <summary>
    /// Plot color has an extra "display" source that the other tables lack.
    /// </summary>
    public static readonly Dictionary<string, ObjectPlotColorSource> PlotColorSources =
        new()
        {
            ["display"] = ObjectPlotColorSource.PlotColorFromDisplay,
            ["layer"] = ObjectPlotColorSource.PlotColorFromLayer,
            ["parent"] = ObjectPlotColorSource.PlotColorFromParent,
            ["object"] = ObjectPlotColorSource.PlotColorFromObject,
        };

    public static readonly Dictionary<string, ObjectPlotWeightSource> PlotWeightSources =
        new()
        {
            ["layer"] = ObjectPlotWeightSource.PlotWeightFromLayer,
            ["parent"] = ObjectPlotWeightSource.PlotWeightFromParent,
            ["object"] = ObjectPlotWeightSource.PlotWeightFromObject,
        };

    /// <summary>
    /// Section attributes can also come from a "sectioner", which only this table includes.
    /// </summary>
    public static readonly Dictionary<string, ObjectSectionAttributesSource> SectionSources =
        new()
        {
            ["layer"] = ObjectSectionAttributesSource.FromLayer,
            ["parent"] = ObjectSectionAttributesSource.FromParent,
            ["sectioner"] = ObjectSectionAttributesSource.FromSectioner,
            ["object"] = ObjectSectionAttributesSource.FromObject,
        };

    public static readonly Dictionary<string, ObjectMaterialSource> MaterialSources =
        new()
        {
            ["layer"] = ObjectMaterialSource.MaterialFromLayer,
            ["parent"] = ObjectMaterialSource.MaterialFromParent,
            ["object"] = ObjectMaterialSource.MaterialFromObject,
        };

    /// <summary>
    /// Points and vectors go out as plain three-element arrays [x, y, z], so callers need no Rhino
    /// types.
    /// </summary>
    public static double[] Xyz(Point3d p) => [p.X, p.Y, p.Z];

    public static double[] Xyz(Vector3d v) => [v.X, v.Y, v.Z];

    /// <summary>
    /// Alpha is dropped, so a color always goes out as three 0–255 integers.
    /// </summary>
    private static int[] Rgb(System.Drawing.Color c) => [c.R, c.G, c.B];

    // ---- catalog ----------------------------------------------------------

    public static Dictionary<string, object?> Catalog(RhinoDoc doc, bool commands)
    {
        // A document without a DocState still gets a catalog. Its revision and session are null
        // and its counter is 0.
        DocState? state = Documents.Find(doc);
        // Read once here so each layer can compare its index to it and set its "current" flag.
        int current = doc.Layers.CurrentLayerIndex;
        var result = new Dictionary<string, object?>
        {
            ["document"] = doc.RuntimeSerialNumber,
            ["path"] = doc.Path ?? "",
            ["title"] = doc.Name ?? "",
            ["revision"] = state?.Journal.Revision,
            ["counter"] = state?.Journal.Counter ?? 0L,
            ["session"] = state?.Journal.Session,
            ["units"] = doc.ModelUnitSystem.ToString(),
            ["unit_scale_m"] = RhinoMath.UnitScale(
                doc.ModelUnitSystem, UnitSystem.Meters),
            ["tolerance"] = doc.ModelAbsoluteTolerance,
            ["angle_tolerance_deg"] = doc.ModelAngleToleranceDegrees,
            ["layers"] = doc.Layers.GetSorted()
                .Select(i => doc.Layers[i])
                .Where(l => !l.IsDeleted)
                .Select(l => (object)new Dictionary<string, object?>
                {
                    // Layers come in GetSorted order with deleted layers left out. A root layer
                    // reports its parent as null rather than an empty Guid.
                    ["id"] = l.Id,
                    ["index"] = l.Index,
                    ["name"] = l.Name,
                    ["path"] = l.FullPath,
                    ["parent"] = l.ParentLayerId == Guid.Empty
                        ? null
                        : l.ParentLayerId,
                    ["color"] = Rgb(l.Color),
                    ["visible"] = l.IsVisible,
                    ["locked"] = l.IsLocked,
                    ["current"] = l.Index == current,
                    ["expanded"] = l.IsExpanded,
                    ["material"] = l.RenderMaterial?.Name,
                    ["material_id"] = l.RenderMaterial?.Id,
                    ["linetype"] = l.LinetypeIndex,
                    ["plot_color"] = Rgb(l.PlotColor),
                    ["plot_weight"] = l.PlotWeight,
                    ["section"] = l.GetCustomSectionStyle() == null
                        ? "None"
                        : "Custom",
                    ["model_visible"] = l.ModelIsVisible,
                    ["new_detail_visible"] = l.PerViewportIsVisibleInNewDetails,
                })
                .ToList(),
            ["linetypes"] = doc.Linetypes
                .Where(l => l != null && !l.IsDeleted)
                .Select(l => (object)new Dictionary<string, object?>
                {
                    // Null and deleted linetype entries are filtered out before they are read.
                    ["index"] = l.LinetypeIndex,
                    ["name"] = l.Name,
                })
                .ToList(),
            ["render_materials"] = doc.RenderMaterials
                .Select(m => (object)new Dictionary<string, object?>
                {
                    // Each render material is converted to a basic material with texture
                    // generation skipped, and only its diffuse color is kept. No texture work is
                    // done just to list the material.
                    ["id"] = m.Id,
                    ["name"] = m.Name ?? "",
                    ["color"] = Rgb(
                        m.ToMaterial(RenderTexture.TextureGeneration.Skip)
                            .DiffuseColor),
                })
                .ToList(),
            ["materials"] = doc.Materials
                .Where(m => !m.IsDeleted)
                .Select(m => (object)new Dictionary<string, object?>
                {
                    // These are the document's basic material table entries, separate from the
                    // render materials above, and deleted entries are skipped.
                    ["id"] = m.Id,
                    ["index"] = m.Index,
                    ["name"] = m.Name ?? "",
                    ["color"] = Rgb(m.DiffuseColor),
                    ["transparency"] = m.Transparency,
                })
                .ToList(),
            ["blocks"] = doc.InstanceDefinitions
                .Where(d => d != null && !d.IsDeleted)
                .Select(d => (object)new Dictionary<string, object?>
                {
                    // "instances" is the number of references that GetReferences(0) returns for
                    // the definition. "objects" is the number of objects inside the definition.
                    ["id"] = d.Id,
                    ["name"] = d.Name,
                    ["description"] = d.Description ?? "",
                    ["objects"] = d.ObjectCount,
                    ["instances"] = d.GetReferences(0).Length,
                })
                .ToList(),
            ["groups"] = doc.Groups
                .Where(g => g != null && !g.IsDeleted)
                .Select(g => (object)new Dictionary<string, object?>
                {
                    // Groups are identified by index, because Record reports membership as a list
                    // of group indices.
                    ["index"] = g.Index,
                    ["name"] = g.Name ?? "",
                })
                .ToList(),
            ["named_views"] = doc.NamedViews.Select(v => (object)v.Name).ToList(),
            ["views"] = doc.Views.GetViewList(true, false)
                .Select(ViewRecord)
                .ToList(),
            ["display_modes"] = DisplayModeDescription.GetDisplayModes()
                .Select(m => (object)new Dictionary<string, object?>
                {
                    // Display modes are named by their English name, the same name ViewRecord uses
                    // for a viewport's display mode.
                    ["id"] = m.Id,
                    ["name"] = m.EnglishName,
                })
                .ToList(),
        };

        // The command list is added only on request. When it is left out, the key is absent rather
        // than empty.
        if (commands)
        {
            // Command names are sorted without regard to case, so "box" and "Box" sort together in
            // a stable order.
            result["commands"] = Rhino.Commands.Command.GetCommandNames(
                    true, false)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        return result;
    }

    /// <summary>
    /// Describes a view by its active viewport: camera, projection, lens, display mode and
    /// construction plane.
    /// </summary>
    private static object ViewRecord(RhinoView view)
    {
        RhinoViewport v = view.ActiveViewport;
        // A viewport with no construction plane is reported as the world XY plane. The plane is
        // sent as an origin and two axes.
        Plane cplane = v.GetConstructionPlane()?.Plane ?? Plane.WorldXY;
        return new Dictionary<string, object?>
        {
            ["name"] = v.Name,
            ["parallel"] = v.IsParallelProjection,
            ["camera"] = Xyz(v.CameraLocation),
            ["target"] = Xyz(v.CameraTarget),
            ["up"] = Xyz(v.CameraUp),
            ["lens_mm"] = v.Camera35mmLensLength,
            ["display_mode"] = v.DisplayMode?.EnglishName,
            ["cplane"] = new Dictionary<string, object?>
            {
                ["origin"] = Xyz(cplane.Origin),
                ["x"] = Xyz(cplane.XAxis),
                ["y"] = Xyz(cplane.YAxis),
            },
        };
    }

    // ---- objects ----------------------------------------------------------

    public static Dictionary<string, object?> ObjectsPage(
        RhinoDoc doc, int offset, int limit)
    {
        // The full live list is built first so "total" counts every object, and then offset and
        // limit slice it. LINQ Skip treats a negative offset as 0, and a limit of 0 or less
        // returns no objects.
        List<RhinoObject> all = Documents.LiveObjects(doc).ToList();
        DocState? state = Documents.Find(doc);
        return new Dictionary<string, object?>
        {
            ["document"] = doc.RuntimeSerialNumber,
            ["revision"] = state?.Journal.Revision,
            ["counter"] = state?.Journal.Counter ?? 0L,
            ["total"] = all.Count,
            ["offset"] = offset,
            ["objects"] = all.Skip(offset).Take(limit)
                .Select(o => (object)Record(doc, o))
                .ToList(),
        };
    }

    /// <summary>
    /// Output keeps the order of the input ids. Ids that are unknown or deleted are left out
    /// silently, so the result can be shorter than the input.
    /// </summary>
    public static List<object> Records(RhinoDoc doc, IEnumerable<Guid> ids)
    {
        var result = new List<object>();
        foreach (Guid id in ids)
        {
            RhinoObject? obj = doc.Objects.FindId(id);
            if (obj != null && !obj.IsDeleted)
                result.Add(Record(doc, obj));
        }
        return result;
    }

    /// <summary>
    /// Builds the object summary shared by ObjectsPage, Records and Details. Details adds more keys
    /// to the same dictionary after it is returned.
    /// </summary>
    public static Dictionary<string, object?> Record(RhinoDoc doc, RhinoObject obj)
    {
        ObjectAttributes a = obj.Attributes;
        // If the attribute layer index is outside the layer table, the layer fields are null
        // instead of the lookup throwing.
        Layer? layer = a.LayerIndex >= 0 && a.LayerIndex < doc.Layers.Count
            ? doc.Layers[a.LayerIndex]
            : null;
        // Geometry that is missing or whose bounding box is not valid gives "bounds": null.
        // Otherwise bounds are [[minX, minY, minZ], [maxX, maxY, maxZ]].
        BoundingBox bounds = obj.Geometry?.GetBoundingBox(true)
            ?? BoundingBox.Unset;
        // The object's user text. It is copied key by key into "user_text" below.
        var names = a.GetUserStrings();
        var record = new Dictionary<string, object?>
        {
            ["id"] = obj.Id,
            ["type"] = obj.ObjectType.ToString(),
            ["description"] = obj.ShortDescription(false),
            ["name"] = a.Name ?? "",
            ["layer"] = layer?.Id,
            ["layer_path"] = layer?.FullPath,
            ["color"] = Rgb(a.DrawColor(doc)),
            ["color_source"] = a.ColorSource.ToString(),
            ["material_index"] = a.MaterialIndex,
            ["material_source"] = a.MaterialSource.ToString(),
            ["hidden"] = obj.IsHidden,
            ["locked"] = obj.IsLocked,
            ["groups"] = a.GetGroupList() ?? [],
            ["bounds"] = bounds.IsValid
                ? new object[] { Xyz(bounds.Min), Xyz(bounds.Max) }
                : null,
            ["geometry_crc"] = obj.Geometry?.DataCRC(0) ?? 0u,
            ["attributes_crc"] = AttributesCrc(a),
            ["block"] = (obj as InstanceObject)?
                .InstanceDefinition?.Name,
            ["user_text"] = names.AllKeys
                .ToDictionary(k => k!, k => (object?)names[k]),
        };
        return record;
    }

    /// <summary>
    /// A 32-bit FNV-1a hash over the attribute fields listed below. Changing which fields are
    /// hashed, their order, or the separator changes every stored value.
    /// </summary>
    private static uint AttributesCrc(ObjectAttributes a)
    {
        uint hash = 2166136261;

        // Each string is hashed one character at a time and then closed with a 0xff step. That
        // marker keeps neighbouring fields apart: the pair "ab","c" and the pair "a","bc" hash
        // differently. A null string hashes the same as an empty one.
        void Add(string? text)
        {
            foreach (char character in text ?? "")
            {
                hash ^= character;
                hash *= 16777619;
            }
            hash ^= 0xff;
            hash *= 16777619;
        }

        Add(a.Name);
        Add(a.LayerIndex.ToString());
        Add(a.ColorSource.ToString());
        Add(a.ObjectColor.ToArgb().ToString());
        Add(a.MaterialSource.ToString());
        Add(a.MaterialIndex.ToString());
        Add(a.Mode.ToString());
        var strings = a.GetUserStrings();
        // User text keys are sorted by ordinal comparison first, so the hash does not depend on
        // the order in which the keys were stored.
        foreach (string key in strings.AllKeys
            .OrderBy(k => k, StringComparer.Ordinal))
        {
            Add(key);
            Add(strings[key]);
        }
        return hash;
    }

    // ---- details ----------------------------------------------------------

    public static Dictionary<string, object?> Details(
        RhinoDoc doc, List<Guid> ids)
    {
        // The size check runs before any lookup, so an oversized request does no work at all.
        if (ids.Count > MaxDetails)
            throw BridgeError.BadRequest($"At most {MaxDetails} ids at a time");
        var result = new List<object>();
        foreach (Guid id in ids)
        {
            RhinoObject? obj = doc.Objects.FindId(id);
            if (obj == null || obj.IsDeleted)
                continue;
            // Starts from the common Record and then adds the heavier geometry, panel and report
            // parts. The extra keys sit next to the summary fields in one dictionary.
            var record = Record(doc, obj);
            record["geometry"] = GeometryFacts(obj);
            record["attributes"] = PanelAttributes(doc, obj);
            record["report"] = Report(obj);
            result.Add(record);
        }
        return new Dictionary<string, object?> { ["objects"] = result };
    }

    /// <summary>
    /// Reverse lookup from an enum value to its source word. If no entry matches, FirstOrDefault
    /// gives a default pair whose Key is null.
    /// </summary>
    private static string NameOf<T>(Dictionary<string, T> names, T value)
        => names.FirstOrDefault(kv => EqualityComparer<T>.Default.Equals(kv.Value, value)).Key;

    // Per-panel attribute breakdown for the Properties panel: source of each
    // attribute (Layer/Object/Display/Parent/Sectioner) and the raw value,
    // so the UI never has to combine layer + object state itself.
    private static Dictionary<string, object?> PanelAttributes(
        RhinoDoc doc, RhinoObject obj)
    {
        ObjectAttributes a = obj.Attributes;
        RhinoView? view = doc.Views.ActiveView;
        // Not range-checked here, unlike the layer lookup in Record.
        Layer layer = doc.Layers[a.LayerIndex];
        return new Dictionary<string, object?>
        {
            ["color_source"] = NameOf(ColorSources, a.ColorSource),
            ["object_color"] = Rgb(a.ObjectColor),
            ["display_mode"] = view != null && a.HasDisplayModeOverride(view.ActiveViewportID)
                ? a.GetDisplayModeOverride(view.ActiveViewportID)
                : null,
            ["linetype_source"] = NameOf(LinetypeSources, a.LinetypeSource),
            ["linetype"] = a.LinetypeIndex,
            ["linetype_scale"] = a.LinetypePatternScale,
            ["plot_color_source"] = NameOf(PlotColorSources, a.PlotColorSource),
            ["plot_color"] = Rgb(a.PlotColor),
            ["plot_weight_source"] = NameOf(PlotWeightSources, a.PlotWeightSource),
            ["plot_weight"] = a.PlotWeight,
            ["section_source"] = NameOf(SectionSources, a.SectionAttributesSource),
            ["url"] = a.Url ?? "",
            ["custom_mesh"] = obj.GetRenderMeshParameters(false) != null,
            ["casts_shadows"] = a.CastsShadows,
            ["receives_shadows"] = a.ReceivesShadows,
            ["wire_density"] = a.WireDensity,
            ["material_source"] = NameOf(MaterialSources, a.MaterialSource),
            ["render_material"] = a.MaterialSource == ObjectMaterialSource.MaterialFromObject
                ? obj.RenderMaterial?.Id
                : null,
            ["render_material_name"] = obj.RenderMaterial?.Name,
            ["layer_material_name"] = layer.RenderMaterial?.Name,
        };
    }

    // The command's "List" output for one object — what Rhino itself says
    // about it, so the panel and the user agree.
    private static string Report(RhinoObject obj)
    {
        // Description writes Rhino's own text for the object into the log, and the whole log text
        // is returned as one string.
        var log = new Rhino.FileIO.TextLog();
        obj.Description(log);
        return log.ToString() ?? "";
    }

    /// <summary>
    /// Gathers type-specific measurements. Geometry types not handled below give an empty
    /// dictionary, not an error.
    /// </summary>
    private static Dictionary<string, object?> GeometryFacts(RhinoObject obj)
    {
        var facts = new Dictionary<string, object?>();
        switch (obj.Geometry)
        {
            case Curve curve:
                facts["length"] = curve.GetLength();
                facts["degree"] = curve.Degree;
                facts["spans"] = curve.SpanCount;
                facts["closed"] = curve.IsClosed;
                facts["planar"] = curve.IsPlanar();
                break;
            case Brep brep:
                BrepFacts(facts, brep);
                break;
            case Extrusion extrusion:
                // Extrusions are converted to a Brep so they report the same facts as breps. If
                // the conversion gives null, the facts stay empty.
                Brep? solid = extrusion.ToBrep();
                if (solid != null)
                    BrepFacts(facts, solid);
                break;
            case Mesh mesh:
                facts["vertices"] = mesh.Vertices.Count;
                facts["faces"] = mesh.Faces.Count;
                facts["closed"] = mesh.IsClosed;
                // Area is null when the mass property computation returns null. Volume is computed
                // only for closed meshes and is otherwise absent.
                facts["area"] = AreaMassProperties.Compute(mesh)?.Area;
                if (mesh.IsClosed)
                    facts["volume"] = VolumeMassProperties.Compute(mesh)?.Volume;
                break;
            case SubD subD:
                facts["faces"] = subD.Faces.Count;
                facts["vertices"] = subD.Vertices.Count;
                facts["closed"] = subD.IsSolid;
                break;
            case Point point:
                facts["location"] = Xyz(point.Location);
                break;
            case InstanceReferenceGeometry instance:
                // The block instance transform is sent as 16 numbers by Matrix.
                facts["transform"] = Matrix(instance.Xform);
                break;
        }
        return facts;
    }

    private static void BrepFacts(Dictionary<string, object?> facts, Brep brep)
    {
        facts["faces"] = brep.Faces.Count;
        facts["edges"] = brep.Edges.Count;
        facts["vertices"] = brep.Vertices.Count;
        facts["closed"] = brep.IsSolid;
        // Volume is computed only for solid breps, so an open brep has "area" but no "volume" key.
        facts["area"] = AreaMassProperties.Compute(brep)?.Area;
        if (brep.IsSolid)
            facts["volume"] =
                VolumeMassProperties.Compute(brep)?.Volume;
    }

    /// <summary>
    /// Row-major 4×4 flattening: entry [row, col] goes to index row*4 + col. For example, t[1,3],
    /// the Y translation, ends up at index 7.
    /// </summary>
    private static double[] Matrix(Transform t)
    {
        var result = new double[16];
        for (int row = 0; row < 4; row++)
            for (int col = 0; col < 4; col++)
                result[row * 4 + col] = t[row, col];
        return result;
    }

    // ---- snaps and closest points -----------------------------------------

    public static Dictionary<string, object?> Snaps(
        RhinoDoc doc, List<Guid> ids)
    {
        var result = new List<object>();
        foreach (Guid id in ids)
        {
            RhinoObject? obj = doc.Objects.FindId(id);
            if (obj == null || obj.IsDeleted)
                continue;
            // This list and the local Add function are new for each object, so the SnapsPerObject
            // cap applies to each object separately.
            var points = new List<object>();
            void Add(string kind, Point3d p)
            {
                // Invalid points are skipped, and once the list reaches SnapsPerObject every later
                // point is ignored.
                if (p.IsValid && points.Count < SnapsPerObject)
                    points.Add(new Dictionary<string, object?>
                    {
                        ["kind"] = kind,
                        ["p"] = Xyz(p),
                    });
            }

            switch (obj.Geometry)
            {
                case Curve curve:
                    CurveSnaps(curve, Add);
                    break;
                case Point point:
                    Add("point", point.Location);
                    break;
                case Brep brep:
                    BrepSnaps(brep, Add);
                    break;
                case Extrusion extrusion:
                    Brep? solid = extrusion.ToBrep();
                    if (solid != null)
                        BrepSnaps(solid, Add);
                    break;
                case Mesh mesh:
                    // For meshes only vertices are offered, and at most SnapsPerObject of them are
                    // taken before Add applies its own cap.
                    foreach (Point3f v in mesh.Vertices.Take(SnapsPerObject))
                        Add("vertex", v);
                    break;
            }
            // An object with no usable snaps still gets an entry with an empty points list. Only
            // missing or deleted ids are left out.
            result.Add(new Dictionary<string, object?>
            {
                ["id"] = id,
                ["points"] = points,
            });
        }
        return new Dictionary<string, object?> { ["objects"] = result };
    }

    /// <summary>
    /// Every brep vertex is sent as "vertex", and each edge adds the point at the middle of its
    /// parameter domain as "mid".
    /// </summary>
    private static void BrepSnaps(Brep brep, Action<string, Point3d> add)
    {
        foreach (BrepVertex v in brep.Vertices)
            add("vertex", v.Location);
        foreach (BrepEdge edge in brep.Edges)
        {
            Point3d mid = edge.PointAt(edge.Domain.Mid);
            add("mid", mid);
        }
    }

    private static void CurveSnaps(Curve curve, Action<string, Point3d> add)
    {
        // A curve that is a circle gives only its center and four quadrant points, at angles 0,
        // π/2, π and 3π/2. Its end and knot points are not added.
        if (curve.TryGetCircle(out Circle circle))
        {
            add("center", circle.Center);
            foreach (double t in new[] { 0, 0.5, 1, 1.5 })
                add("quad", circle.PointAt(t * Math.PI));
            return;
        }

        add("end", curve.PointAtStart);
        // On a closed curve the end equals the start, so only one "end" point is added.
        if (!curve.IsClosed)
            add("end", curve.PointAtEnd);
        // This "mid" point is halfway along the arc length, not at the middle parameter value.
        add("mid", curve.PointAtNormalizedLength(0.5));
        if (curve.TryGetArc(out Arc arc))
            add("center", arc.Center);
        // For a polyline every vertex becomes an "end" and the midpoint of every segment becomes a
        // "mid". The result can repeat the start and middle points added above.
        if (curve.TryGetPolyline(out Polyline? polyline))
        {
            foreach (Point3d p in polyline)
                add("end", p);
            for (int i = 0; i + 1 < polyline.Count; i++)
                add("mid", (polyline[i] + polyline[i + 1]) * 0.5);
            return;
        }

        NurbsCurve? nurbs = curve.ToNurbsCurve();
        if (nurbs == null)
            return;
        var knots = nurbs.Knots;
        // One point is added at each knot value larger than the one before it. For example, knots
        // [0,0,0,1,2,2,2] give points at parameters 1 and 2. The first knot value itself is never
        // added.
        for (int i = 1; i < knots.Count; i++)
        {
            if (knots[i] > knots[i - 1])
                add("knot", nurbs.PointAt(knots[i]));
        }
    }

    public static Dictionary<string, object?> Closest(
        RhinoDoc doc, double[] point, List<Guid> ids)
    {
        // Only the first three entries of the array are read, as x, y, z.
        var target = new Point3d(point[0], point[1], point[2]);
        Point3d best = Point3d.Unset;
        (Guid Id, double Distance) winner = (Guid.Empty, double.MaxValue);
        foreach (Guid id in ids)
        {
            RhinoObject? obj = doc.Objects.FindId(id);
            if (obj == null || obj.IsDeleted)
                continue;
            Point3d p = ClosestOn(obj.Geometry, target);
            if (!p.IsValid)
                continue;
            double d = p.DistanceTo(target);
            if (d < winner.Distance)
            {
                winner = (id, d);
                best = p;
            }
        }
        // If no object gave a valid point, including when the list is empty, the result is only
        // found=false, with no other keys.
        if (!best.IsValid)
            return new Dictionary<string, object?> { ["found"] = false };
        return new Dictionary<string, object?>
        {
            ["found"] = true,
            ["point"] = Xyz(best),
            ["id"] = winner.Id,
            ["distance"] = winner.Distance,
        };
    }

    /// <summary>
    /// Returns Point3d.Unset for geometry it cannot handle or when a closest-point call fails, and
    /// Closest skips that object. A point object's closest point is its own location.
    /// </summary>
    private static Point3d ClosestOn(GeometryBase? geometry, Point3d target)
    {
        switch (geometry)
        {
            case Curve curve:
                return curve.ClosestPoint(target, out double t)
                    ? curve.PointAt(t)
                    : Point3d.Unset;
            case Brep brep:
                return brep.ClosestPoint(target);
            case Extrusion extrusion:
                // An extrusion is converted to a Brep first. If that conversion gives null, the
                // result is Unset.
                return extrusion.ToBrep()?.ClosestPoint(target) ?? Point3d.Unset;
            case Mesh mesh:
                return mesh.ClosestPoint(target);
            case Point point:
                return point.Location;
            default:
                return Point3d.Unset;
        }
    }
}
