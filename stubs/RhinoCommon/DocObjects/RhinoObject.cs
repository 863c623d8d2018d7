// Part of the plain stand-in of RhinoCommon: document objects, their attributes, the source enums and the object events.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using System.Text;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Render;
using Point = Rhino.Geometry.Point;

namespace Rhino.DocObjects
{
    public enum ObjectColorSource { ColorFromLayer, ColorFromObject, ColorFromMaterial, ColorFromParent }
    public enum ObjectLinetypeSource { LinetypeFromLayer, LinetypeFromObject, LinetypeFromParent }
    public enum ObjectPlotColorSource { PlotColorFromLayer, PlotColorFromObject, PlotColorFromDisplay, PlotColorFromParent }
    public enum ObjectPlotWeightSource { PlotWeightFromLayer, PlotWeightFromObject, PlotWeightFromParent }
    public enum ObjectSectionAttributesSource { FromLayer, FromObject, FromParent, FromSectioner }
    public enum ObjectMaterialSource { MaterialFromLayer, MaterialFromObject, MaterialFromParent }
    public enum ObjectMode { Normal, Hidden, Locked }

    [Flags]
    public enum ObjectType
    {
        None = 0, Point = 1, Curve = 2, Surface = 4, Brep = 8, Extrusion = 16, Mesh = 32, SubD = 64,
        Light = 128, Annotation = 256, Hatch = 512, InstanceReference = 1024,
    }

    public abstract class ModelComponent
    {
        public Guid Id { get; internal set; }
        public int Index { get; internal set; } = -1;
        public string? Name { get; set; }
        public bool IsDeleted { get; internal set; }
        internal long Version; // stamped by its table when changed in place, so undo knows what a record changed
        internal T Dup<T>() where T : ModelComponent => (T)MemberwiseClone();
    }

    public class ObjectAttributes
    {
        internal bool Idef;
        Dictionary<string, string> _user = new();
        List<int> _groups = new();
        Guid _displayMode;

        public string Name { get; set; } = "";
        public int LayerIndex { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public int MaterialIndex { get; set; } = -1;
        public ObjectMaterialSource MaterialSource { get; set; }
        public ObjectLinetypeSource LinetypeSource { get; set; }
        public int LinetypeIndex { get; set; }
        public double LinetypePatternScale { get; set; } = 1;
        public ObjectPlotColorSource PlotColorSource { get; set; }
        public Color PlotColor { get; set; } = Color.Black;
        public ObjectPlotWeightSource PlotWeightSource { get; set; }
        public double PlotWeight { get; set; }
        public ObjectSectionAttributesSource SectionAttributesSource { get; set; }
        public string Url { get; set; } = "";
        public bool CastsShadows { get; set; } = true;
        public bool ReceivesShadows { get; set; } = true;
        public int WireDensity { get; set; } = 1;
        public ObjectMode Mode { get; set; }
        public bool IsInstanceDefinitionObject => Idef;

        public ObjectAttributes Duplicate()
        {
            var a = (ObjectAttributes)MemberwiseClone();
            a._user = new(_user);
            a._groups = new(_groups);
            return a;
        }

        // A null value removes the key.
        public bool SetUserString(string key, string? value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (value == null) _user.Remove(key); else _user[key] = value;
            return true;
        }

        public NameValueCollection GetUserStrings()
        {
            var strings = new NameValueCollection();
            foreach (var pair in _user) strings.Add(pair.Key, pair.Value);
            return strings;
        }

        public int[] GetGroupList() => _groups.ToArray();
        public void AddToGroup(int groupIndex) { if (!_groups.Contains(groupIndex)) _groups.Add(groupIndex); }
        public void RemoveFromAllGroups() => _groups.Clear();

        // The override holds for every viewport.
        public bool SetDisplayModeOverride(DisplayModeDescription mode) { if (mode == null) return false; _displayMode = mode.Id; return true; }
        public void RemoveDisplayModeOverride() => _displayMode = Guid.Empty;
        public bool HasDisplayModeOverride(Guid viewportId) => _displayMode != Guid.Empty;
        public Guid GetDisplayModeOverride(Guid viewportId) => _displayMode;

        public RenderMaterial? RenderMaterial
        {
            set => MaterialIndex = value?.MaterialIndex ?? -1;
        }

        internal static RenderMaterial? RenderMaterialAt(RhinoDoc? doc, int materialIndex) =>
            doc == null || materialIndex < 0 ? null : doc.RenderMaterials.FirstOrDefault(m => m.MaterialIndex == materialIndex);

        // The index in doc.Materials that the object's material comes from.
        internal int MatIndex(RhinoDoc doc) =>
            MaterialSource == ObjectMaterialSource.MaterialFromLayer ? doc.Layers.Get(LayerIndex)?.RenderMaterialIndex ?? -1 : MaterialIndex;

        public Color DrawColor(RhinoDoc document) => ColorSource switch
        {
            ObjectColorSource.ColorFromObject => ObjectColor,
            ObjectColorSource.ColorFromMaterial => document?.Materials[MatIndex(document)]?.DiffuseColor ?? Color.White,
            _ => document?.Layers.Get(LayerIndex)?.Color ?? ObjectColor,
        };
    }

    public class RhinoObject : ModelComponent
    {
        internal RhinoDoc Doc = null!;
        internal GeometryBase StoredGeometry = null!;
        internal ObjectAttributes StoredAttributes = null!;
        internal MeshingParameters? MeshParameters;
        internal bool Selected;

        internal RhinoObject() { }
        internal static RhinoObject Of(GeometryBase g) =>
            g is InstanceReferenceGeometry ? new InstanceObject() : g is Light ? new LightObject() : new RhinoObject();

        public RhinoDoc Document => Doc;
        public GeometryBase Geometry => StoredGeometry;
        public ObjectAttributes Attributes => StoredAttributes;
        public new string Name => StoredAttributes.Name;
        public bool IsHidden => StoredAttributes.Mode == ObjectMode.Hidden;
        public bool IsLocked => StoredAttributes.Mode == ObjectMode.Locked;

        public ObjectType ObjectType => StoredGeometry switch
        {
            Point => ObjectType.Point,
            Curve => ObjectType.Curve,
            Brep => ObjectType.Brep,
            Extrusion => ObjectType.Extrusion,
            Surface => ObjectType.Surface,
            Mesh => ObjectType.Mesh,
            SubD => ObjectType.SubD,
            Light => ObjectType.Light,
            Hatch => ObjectType.Hatch,
            AnnotationBase => ObjectType.Annotation,
            InstanceReferenceGeometry => ObjectType.InstanceReference,
            _ => ObjectType.None,
        };

        public string ShortDescription(bool plural)
        {
            var noun = StoredGeometry switch
            {
                Brep b => b.Faces.Count == 1 ? "surface" : b.IsSolid ? "closed polysurface" : "polysurface",
                Curve c => c.IsClosed ? "closed curve" : "curve",
                SubD => "SubD",
                InstanceReferenceGeometry => "block instance",
                _ => ObjectType.ToString().ToLowerInvariant(),
            };
            return !plural ? noun : noun.EndsWith("sh") || noun.EndsWith("ch") ? noun + "es" : noun + "s";
        }

        // What the object is, as the List command reports it.
        public void Description(TextLog textLog)
        {
            var s = new StringBuilder();
            void Line(FormattableString text) => s.Append(FormattableString.Invariant(text)).Append('\n');
            static string P(Point3d p) => FormattableString.Invariant($"{p.X:0.######},{p.Y:0.######},{p.Z:0.######}");
            Line($"Object ID: {Id}");
            Line($"Object type: {ShortDescription(false)}");
            Line($"Object name: {StoredAttributes.Name}");
            Line($"Layer name: {Doc.Layers.Get(StoredAttributes.LayerIndex)?.FullPath}");
            if (StoredAttributes.Mode != ObjectMode.Normal) Line($"State: {StoredAttributes.Mode}");
            switch (StoredGeometry)
            {
                case Point p: Line($"Location: {P(p.Location)}"); break;
                case Curve c: Line($"Length: {c.GetLength():0.######}"); Line($"Closed: {c.IsClosed}"); break;
                case Brep b: Line($"Faces: {b.Faces.Count}, edges: {b.Edges.Count}, vertices: {b.Vertices.Count}"); Line($"Solid: {b.IsSolid}"); break;
                case Mesh m: Line($"Vertices: {m.Vertices.Count}, faces: {m.Faces.Count}"); break;
                case Light l: Line($"Light style: {l.LightStyle}, intensity: {l.Intensity}"); break;
                case InstanceReferenceGeometry: Line($"Block definition: {(this as InstanceObject)?.InstanceDefinition?.Name}"); break;
            }
            var box = Box();
            if (box.IsValid) Line($"Bounding box: {P(box.Min)} to {P(box.Max)}");
            textLog.Print(s.ToString());
        }

        internal virtual BoundingBox Box() => StoredGeometry.GetBoundingBox(true);

        /// <summary>
        /// frontMaterial is ignored here; RhinoCommon uses it to choose between the front and back
        /// material.
        /// </summary>
        public Material GetMaterial(bool frontMaterial) =>
            Doc.Materials[StoredAttributes.MatIndex(Doc)] is { IsDeleted: false } m ? m : new Material();

        public RenderMaterial? RenderMaterial => ObjectAttributes.RenderMaterialAt(Doc, StoredAttributes.MatIndex(Doc));

        /// <summary>
        /// meshType is ignored, and meshes are built afresh from the brep form on each call;
        /// RhinoCommon returns the render meshes already cached on the object, which may be none.
        /// </summary>
        public Mesh[] GetMeshes(MeshType meshType)
        {
            var brep = StoredGeometry switch { Brep b => b, Extrusion x => x.ToBrep(), Surface f => f.ToBrep(), _ => null };
            return brep == null ? Array.Empty<Mesh>() : Mesh.CreateFromBrep(brep, MeshParameters ?? Doc.GetCurrentMeshingParameters()) ?? Array.Empty<Mesh>();
        }

        public MeshingParameters? GetRenderMeshParameters(bool returnDocumentParametersIfUnset) =>
            MeshParameters ?? (returnDocumentParametersIfUnset ? Doc.GetCurrentMeshingParameters() : null);

        // Null goes back to the document's meshing; only objects that are meshed to render take it.
        public bool SetRenderMeshParameters(MeshingParameters? mp) => Doc.Objects.SetMesh(this, mp);
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject() { }
        internal InstanceReferenceGeometry Reference => (InstanceReferenceGeometry)StoredGeometry;
        public InstanceDefinition? InstanceDefinition => Doc.InstanceDefinitions.Find(Reference.ParentIdefId, true);
        public Transform InstanceXform => Reference.Xform;

        internal override BoundingBox Box()
        {
            var box = BoundingBox.Unset;
            var xform = Reference.Xform;
            foreach (var child in InstanceDefinition?.GetObjects() ?? Array.Empty<RhinoObject>())
            {
                var b = child.Box();
                if (b.IsValid) foreach (var c in b.GetCorners()) { var p = xform * c; box.Union(new BoundingBox(p, p)); }
            }
            return box;
        }
    }

    public class LightObject : RhinoObject
    {
        internal LightObject() { }
        // A copy: changes reach the document through doc.Lights.Modify.
        public Light LightGeometry => (Light)StoredGeometry.Duplicate();
    }

    public class ObjectEnumeratorSettings
    {
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool DeletedObjects { get; set; }
        public bool ActiveObjects { get; set; } = true;
        public bool ReferenceObjects { get; set; }
        public bool IdefObjects { get; set; }
        public bool IncludeLights { get; set; }
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject o) { TheObject = o; }
        public RhinoObject TheObject { get; }
        public Guid ObjectId => TheObject.Id;
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoObject o) { NewRhinoObject = o; }
        public RhinoObject NewRhinoObject { get; }
        public RhinoDoc Document => NewRhinoObject.Doc;
        public Guid ObjectId => NewRhinoObject.Id;
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoObject o) { RhinoObject = o; }
        public RhinoObject RhinoObject { get; }
        public RhinoDoc Document => RhinoObject.Doc;
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc d) { Document = d; }
        public RhinoDoc Document { get; }
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        internal RhinoDeselectAllObjectsEventArgs(RhinoDoc d) { Document = d; }
        public RhinoDoc Document { get; }
    }
}
