// Part of the plain stand-in of RhinoCommon: the document's object table (add, find, change, select, undo).
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Snap = (Rhino.DocObjects.RhinoObject o, Rhino.Geometry.GeometryBase g, Rhino.DocObjects.ObjectAttributes a, bool deleted, Rhino.Geometry.MeshingParameters mp);

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable : IUndoState, IUndoDelta
    {
        readonly RhinoDoc Doc;
        internal readonly List<RhinoObject> All = new();
        readonly Dictionary<Guid, RhinoObject> _ids = new();
        internal ObjectTable(RhinoDoc doc) { Doc = doc; doc.UndoParts.Add(this); }

        // Deleted objects are found too, as Rhino keeps them for undo.
        public RhinoObject? FindId(Guid id) => _ids.TryGetValue(id, out var o) ? o : null;
        internal RhinoObject? Live(Guid id) => FindId(id) is { IsDeleted: false } o && !o.StoredAttributes.Idef ? o : null;

        internal Guid Add(GeometryBase g, ObjectAttributes? attributes, bool idef = false)
        {
            var o = RhinoObject.Of(g);
            var a = attributes?.Duplicate() ?? Doc.CreateDefaultAttributes();
            if (Doc.Layers.Get(a.LayerIndex) is not { IsDeleted: false }) a.LayerIndex = Doc.CurrentLayer;
            a.Idef = idef;
            (o.Id, o.Doc, o.StoredGeometry, o.StoredAttributes) = (Guid.NewGuid(), Doc, g, a);
            All.Add(o);
            _ids[o.Id] = o;
            Doc.Changed();
            Doc.OnObject(0, o);
            return o.Id;
        }

        // Geometry with no extent, or a curve of no length, is refused.
        Guid AddValid(GeometryBase? g, ObjectAttributes? a) =>
            g != null && g.GetBoundingBox(true).IsValid && !(g is Curve c && !(c.GetLength() > 0)) ? Add(g, a) : Guid.Empty;

        public Guid AddPoint(Point3d point, ObjectAttributes? attributes = null) => point.IsValid ? Add(new Point(point), attributes) : Guid.Empty;
        public Guid AddLine(Line line, ObjectAttributes? attributes = null) => AddValid(new LineCurve(line), attributes);
        public Guid AddPolyline(IEnumerable<Point3d> points, ObjectAttributes? attributes = null) => AddValid(new PolylineCurve(points), attributes);
        public Guid AddCircle(Circle circle, ObjectAttributes? attributes = null) => AddValid(new ArcCurve(circle), attributes);
        public Guid AddArc(Arc arc, ObjectAttributes? attributes = null) => arc.IsValid ? AddValid(new ArcCurve(arc), attributes) : Guid.Empty;
        public Guid AddEllipse(Ellipse ellipse, ObjectAttributes? attributes = null) => AddValid(ellipse.ToNurbsCurve(), attributes);
        public Guid AddCurve(Curve curve, ObjectAttributes? attributes = null) => AddValid(curve?.Duplicate(), attributes);
        public Guid AddBrep(Brep brep, ObjectAttributes? attributes = null) => AddValid(brep?.Duplicate(), attributes);
        public Guid AddMesh(Mesh mesh, ObjectAttributes? attributes = null) => AddValid(mesh?.Duplicate(), attributes);

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes? attributes = null) =>
            Doc.InstanceDefinitions.Get(instanceDefinitionIndex) is { IsDeleted: false } def
                ? Add(new InstanceReferenceGeometry(def.Id, instanceXform), attributes) : Guid.Empty;

        internal bool Remove(RhinoObject o)
        {
            if (o.IsDeleted) return false;
            (o.IsDeleted, o.Selected) = (true, false);
            Doc.Changed();
            Doc.OnObject(1, o);
            return true;
        }

        internal void Replace(RhinoObject o, GeometryBase g)
        {
            o.StoredGeometry = g;
            Doc.Changed();
            Doc.OnObject(3, o);
        }

        internal void SetAttributes(RhinoObject o, ObjectAttributes a)
        {
            (a.Idef, o.StoredAttributes) = (o.StoredAttributes.Idef, a);
            if (a.Mode != ObjectMode.Normal) o.Selected = false;
            Doc.Changed();
            Doc.OnObject(4, o);
        }

        internal bool SetMesh(RhinoObject o, MeshingParameters? mp)
        {
            if (o.IsDeleted || o.StoredGeometry is not (Brep or Extrusion or Surface or SubD)) return false;
            o.MeshParameters = mp;
            Doc.Changed();
            Doc.OnObject(4, o);
            return true;
        }

        // A locked object is neither deleted nor transformed.
        public bool Delete(Guid objectId, bool quiet) => Live(objectId) is { IsLocked: false } o && Remove(o);

        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            if (Live(objectId) is not { IsLocked: false } o) return Guid.Empty;
            var g = o.StoredGeometry.Duplicate();
            if (!g.Transform(xform)) return Guid.Empty;
            if (!deleteOriginal) return Add(g, o.StoredAttributes);
            Replace(o, g);
            return o.Id;
        }

        public Guid Duplicate(Guid objectId) => Live(objectId) is { } o ? Add(o.StoredGeometry.Duplicate(), o.StoredAttributes) : Guid.Empty;

        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
        {
            if (Live(objectId) is not { } o || newAttributes == null || Doc.Layers.Get(newAttributes.LayerIndex) is not { IsDeleted: false }) return false;
            SetAttributes(o, newAttributes.Duplicate());
            return true;
        }

        // A hidden object is not locked and a locked one is not hidden: each leaves only the normal state.
        public bool Hide(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Hidden);
        /// <summary>
        /// None of Hide, Show, Lock or Unlock reads ignoreLayerMode, so an off or locked layer
        /// never blocks them. In RhinoCommon the flag decides whether the layer's state is taken
        /// into account.
        /// </summary>
        public bool Show(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Normal, ObjectMode.Hidden);
        public bool Lock(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Locked);
        public bool Unlock(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Normal, ObjectMode.Locked);

        bool SetMode(Guid id, ObjectMode to, ObjectMode from = ObjectMode.Normal)
        {
            if (Live(id) is not { } o || (o.StoredAttributes.Mode != to && o.StoredAttributes.Mode != from)) return false;
            if (o.StoredAttributes.Mode == to) return true;
            var a = o.StoredAttributes.Duplicate();
            a.Mode = to;
            SetAttributes(o, a);
            return true;
        }

        // Hidden and locked objects are not selected; returns how many of the ids are selected.
        public int Select(IEnumerable<Guid> objectIds, bool select)
        {
            var count = 0;
            var changed = new List<RhinoObject>();
            foreach (var id in objectIds)
            {
                if (Live(id) is not { } o || (select && o.StoredAttributes.Mode != ObjectMode.Normal)) continue;
                count++;
                if (o.Selected != select) { o.Selected = select; changed.Add(o); }
            }
            if (changed.Count > 0) Doc.OnSelect(select);
            return count;
        }

        public int UnselectAll()
        {
            var selected = All.Where(o => o.Selected).ToList();
            foreach (var o in selected) o.Selected = false;
            if (selected.Count > 0) Doc.OnDeselectAll();
            return selected.Count;
        }

        /// <summary>
        /// includeGrips is never read, as this stub keeps no grip objects. RhinoCommon adds
        /// selected grips to the result when it is true.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            All.Where(o => o.Selected && !o.IsDeleted && (includeLights || o is not LightObject)).ToList();

        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) => All.Where(o =>
            (!o.IsDeleted || settings.DeletedObjects) && (o.StoredAttributes.Idef ? settings.IdefObjects : settings.ActiveObjects)
            && (o is not LightObject || settings.IncludeLights)
            && (o.IsHidden ? settings.HiddenObjects : o.IsLocked ? settings.LockedObjects : settings.NormalObjects)).ToList();

        // The objects that can be seen: not hidden, on a visible layer; lights and block parts aside.
        public BoundingBox BoundingBoxVisible
        {
            get
            {
                var box = BoundingBox.Unset;
                foreach (var o in All)
                    if (!o.IsDeleted && !o.StoredAttributes.Idef && !o.IsHidden && o is not LightObject && Doc.Layers.Get(o.StoredAttributes.LayerIndex) is { IsVisible: true }
                        && o.Box() is { IsValid: true } b)
                        box.Union(b);
                return box;
            }
        }

        object IUndoState.SaveState() => All.Select(o => (Snap)(o, o.StoredGeometry, o.StoredAttributes, o.IsDeleted, o.MeshParameters)).ToArray();

        void IUndoState.RestoreState(object state) => ((IUndoDelta)this).Revert(state, ((IUndoState)this).SaveState());

        // Each object that differs between the states takes the target's geometry, attributes and state;
        // one that the target does not hold (made since) is deleted.
        void IUndoDelta.Revert(object target, object other)
        {
            var to = Map(target);
            var from = Map(other);
            foreach (var o in from.Keys) if (!to.ContainsKey(o)) Remove(o);
            foreach (var (o, s) in to) if (!from.TryGetValue(o, out var f) || !f.Equals(s)) Set(o, s);
        }

        static Dictionary<RhinoObject, Snap> Map(object state) => ((Snap[])state).ToDictionary(s => s.o);

        void Set(RhinoObject o, Snap s)
        {
            if (o.IsDeleted != s.deleted)
            {
                (o.StoredGeometry, o.StoredAttributes, o.MeshParameters, o.IsDeleted, o.Selected) = (s.g, s.a, s.mp, s.deleted, false);
                Doc.OnObject(s.deleted ? 1 : 2, o);
                return;
            }
            if ((object)o.StoredGeometry != s.g) { o.StoredGeometry = s.g; Doc.OnObject(3, o); }
            if ((object)o.StoredAttributes != s.a || (object?)o.MeshParameters != s.mp) { (o.StoredAttributes, o.MeshParameters) = (s.a, s.mp); Doc.OnObject(4, o); }
        }
    }
}
