// Part of the plain stand-in of RhinoCommon: the document's tables (layers, linetypes, materials, blocks, groups, named states, strings, lights).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects.Tables
{
    public abstract class TableEventArgs : EventArgs { public RhinoDoc Document { get; internal set; } = null!; }
    public class LayerTableEventArgs : TableEventArgs { }
    public class MaterialTableEventArgs : TableEventArgs { }
    public class InstanceDefinitionTableEventArgs : TableEventArgs { }
    public class GroupTableEventArgs : TableEventArgs { }
    public class LinetypeTableEventArgs : TableEventArgs { }

    /// <summary>
    /// RhinoCommon's RestoreLayerProperties names more layer properties, such as the linetype, and
    /// numbers its flags differently. This stub stores and applies only visibility, lock and
    /// colour.
    /// </summary>
    [Flags] public enum RestoreLayerProperties { None = 0, Visible = 1, Locked = 2, Color = 4, All = 7 }

    // A list that undo takes back; a change calls Touch (with the items changed in place), which raises the
    // table's event. A list of components is taken back item by item: those the record made become deleted.
    internal sealed class Part<T> : IUndoState, IUndoDelta
    {
        internal List<T> Items = new();
        long _version;
        readonly RhinoDoc _doc;
        readonly Action? _raise;
        readonly Func<T, T> _copy;

        internal Part(RhinoDoc doc, Action? raise, Func<T, T>? copy)
        {
            (_doc, _raise, _copy) = (doc, raise, copy ?? (x => x));
            doc.UndoParts.Add(this);
        }

        internal void Touch(params ModelComponent[] changed)
        {
            _version = RhinoDoc.Stamp();
            foreach (var c in changed) c.Version = _version;
            _doc.Changed();
            _raise?.Invoke();
        }

        public object SaveState() => (_version, Items.Select(_copy).ToList());

        public void RestoreState(object state)
        {
            var (version, list) = ((long, List<T>))state;
            Items = list.Select(_copy).ToList();
            if (version != _version) { _version = version; _raise?.Invoke(); }
        }

        public void Revert(object target, object other)
        {
            var (tv, tl) = ((long, List<T>))target;
            var (ov, ol) = ((long, List<T>))other;
            if (tv == ov) return;
            if (!typeof(ModelComponent).IsAssignableFrom(typeof(T))) { RestoreState(target); return; }
            for (int i = 0; i < Items.Count && i < Math.Max(tl.Count, ol.Count); i++)
            {
                var t = i < tl.Count ? (ModelComponent)(object)tl[i]! : null;
                var o = i < ol.Count ? (ModelComponent)(object)ol[i]! : null;
                if (t == null) { Items[i] = _copy(Items[i]); ((ModelComponent)(object)Items[i]!).IsDeleted = true; }
                else if (o == null || t.Version != o.Version) Items[i] = _copy(tl[i]);
            }
            _version = RhinoDoc.Stamp();
            _raise?.Invoke();
        }
    }

    public abstract class DocTable<T> : IEnumerable<T> where T : class
    {
        internal readonly RhinoDoc Doc;
        internal readonly Part<T> Part;
        internal DocTable(RhinoDoc doc, TableEventArgs? e, Func<T, T> copy)
        {
            Doc = doc;
            if (e != null) e.Document = doc;
            Part = new Part<T>(doc, e == null ? null : () => doc.OnTable(e), copy);
        }
        public int Count => Part.Items.Count;
        internal T? Get(int index) => index >= 0 && index < Part.Items.Count ? Part.Items[index] : null;
        internal virtual T? Out(T? item) => item;
        public T? this[int index] => Out(Get(index));
        public IEnumerator<T> GetEnumerator() => Part.Items.Select(x => Out(x)!).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public sealed class LayerTable : DocTable<Layer>
    {
        internal LayerTable(RhinoDoc doc) : base(doc, new LayerTableEventArgs(), l => l.Dup<Layer>()) =>
            Part.Items.Add(new Layer { Name = "Default", Id = Guid.NewGuid(), Index = 0, Table = this });

        internal override Layer? Out(Layer? l) => l?.Dup<Layer>();
        public int CurrentLayerIndex => Doc.CurrentLayer;
        public Layer? FindId(Guid layerId) => Out(Part.Items.FirstOrDefault(l => l.Id == layerId));
        Layer? Parent(Layer l) => Part.Items.FirstOrDefault(p => p.Id == l.ParentLayerId && !p.IsDeleted);
        internal string PathOf(Layer l) => Parent(l) is { } p ? PathOf(p) + "::" + l.Name : l.Name ?? "";

        // A name is unique among its siblings; the parent is a live layer not under this one.
        bool Fits(Layer l)
        {
            if (string.IsNullOrWhiteSpace(l.Name) || l.Name.Contains("::")) return false;
            for (var up = l.ParentLayerId; up != Guid.Empty;)
            {
                var p = Part.Items.FirstOrDefault(x => x.Id == up && !x.IsDeleted);
                if (p == null || p.Id == l.Id) return false;
                up = p.ParentLayerId;
            }
            return !Part.Items.Any(x => !x.IsDeleted && x.Id != l.Id && x.ParentLayerId == l.ParentLayerId && Same(x.Name, l.Name));
        }

        public int Add(Layer layer)
        {
            var l = layer.Dup<Layer>();
            if (l.Id == Guid.Empty || Part.Items.Any(x => x.Id == l.Id)) l.Id = Guid.NewGuid();
            (l.IsDeleted, l.Index, l.Sort, l.Table) = (false, Part.Items.Count, Part.Items.Count, this);
            if (!Fits(l)) return -1;
            Part.Items.Add(l);
            Part.Touch();
            return l.Index;
        }

        // The current layer stays visible and unlocked.
        internal bool Commit(Layer l)
        {
            var old = Get(l.Index);
            if (old == null || old.IsDeleted || old.Id != l.Id || !Fits(l) || (l.Index == Doc.CurrentLayer && (!l.IsVisible || l.IsLocked))) return false;
            var c = l.Dup<Layer>();
            (c.Table, c.Sort) = (this, old.Sort);
            Part.Items[l.Index] = c;
            Part.Touch(c);
            return true;
        }

        // Deletes the layer and its sublayers, unless one is current or holds objects.
        public bool Delete(int layerIndex, bool quiet)
        {
            var l = Get(layerIndex);
            if (l == null || l.IsDeleted) return false;
            var all = new List<Layer>();
            void Walk(Layer x) { all.Add(x); foreach (var c in Part.Items.Where(c => !c.IsDeleted && c.ParentLayerId == x.Id)) Walk(c); }
            Walk(l);
            if (all.Any(x => x.Index == Doc.CurrentLayer || Doc.Objects.All.Any(o => !o.IsDeleted && o.StoredAttributes.LayerIndex == x.Index))) return false;
            foreach (var x in all) x.IsDeleted = true;
            Part.Touch(all.ToArray());
            return true;
        }

        public int[] Duplicate(int layerIndex, bool duplicateObjects, bool duplicateSublayers)
        {
            var made = new List<int>();
            if (Get(layerIndex) is { IsDeleted: false } l) Copy(l, l.ParentLayerId, true);
            return made.ToArray();

            void Copy(Layer x, Guid parent, bool top)
            {
                var c = x.Dup<Layer>();
                (c.Id, c.ParentLayerId) = (Guid.Empty, parent);
                for (int n = 1; top && n < 1000; n++)
                {
                    c.Name = x.Name + (n == 1 ? " (copy)" : " (copy " + n + ")");
                    if (Fits(c)) break;
                }
                var i = Add(c);
                if (i < 0) return;
                made.Add(i);
                if (duplicateObjects)
                    foreach (var o in Doc.Objects.All.Where(o => !o.IsDeleted && !o.StoredAttributes.Idef && o.StoredAttributes.LayerIndex == x.Index).ToList())
                    {
                        var a = o.StoredAttributes.Duplicate();
                        a.LayerIndex = i;
                        Doc.Objects.Add(o.StoredGeometry.Duplicate(), a);
                    }
                if (duplicateSublayers)
                    foreach (var s in Part.Items.Where(s => !s.IsDeleted && s.ParentLayerId == x.Id).ToList()) Copy(s, Part.Items[i].Id, false);
            }
        }

        // Parents before their children, siblings in sort order.
        public int[] GetSorted()
        {
            var order = new List<int>();
            void Walk(Guid parent)
            {
                foreach (var l in Part.Items.Where(l => !l.IsDeleted && l.ParentLayerId == parent).OrderBy(l => l.Sort)) { order.Add(l.Index); Walk(l.Id); }
            }
            Walk(Guid.Empty);
            return order.ToArray();
        }

        public bool Sort(IEnumerable<int> sortedIndices)
        {
            var list = sortedIndices.ToList();
            if (list.Any(i => Get(i) == null)) return false;
            foreach (var l in Part.Items) l.Sort = list.Count + l.Index;
            for (int n = 0; n < list.Count; n++) Part.Items[list[n]].Sort = n;
            Part.Touch(Part.Items.ToArray());
            return true;
        }

        // The layer made current is turned on and unlocked.
        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (Get(layerIndex) is not { IsDeleted: false } l) return false;
            (l.IsVisible, l.IsLocked, Doc.CurrentLayer) = (true, false, layerIndex);
            Part.Touch(l);
            return true;
        }
    }

    public sealed class LinetypeTable : DocTable<Linetype>
    {
        static readonly (string Name, string Pattern)[] Defaults =
        {
            ("Border", "1,-0.5,1,-0.5,0,-0.5"), ("Center", "2,-0.5,0.5,-0.5"), ("DashDot", "1,-0.25,0,-0.25"),
            ("Dashed", "1,-0.5"), ("Dots", "0,-0.5"), ("Hidden", "0.5,-0.25"),
        };

        internal LinetypeTable(RhinoDoc doc) : base(doc, new LinetypeTableEventArgs(), l => l.Dup<Linetype>()) =>
            Part.Items.Add(new Linetype { Name = "Continuous", Id = Guid.NewGuid(), Index = 0 });

        public int CurrentLinetypeIndex => Doc.CurrentLinetype;
        public int Find(string name) => Part.Items.FindIndex(l => !l.IsDeleted && Same(l.Name, name));

        public int Add(Linetype linetype)
        {
            if (linetype == null || string.IsNullOrWhiteSpace(linetype.Name) || Find(linetype.Name) >= 0) return -1;
            var l = linetype.Dup<Linetype>();
            (l.Id, l.Index, l.IsDeleted) = (Guid.NewGuid(), Part.Items.Count, false);
            Part.Items.Add(l);
            Part.Touch();
            return l.Index;
        }

        // Continuous, the current linetype and one in use by a layer or object are not deleted.
        public bool Delete(int index, bool quiet)
        {
            if (Get(index) is not { IsDeleted: false } l || index == 0 || index == Doc.CurrentLinetype
                || Doc.Layers.Part.Items.Any(x => !x.IsDeleted && x.LinetypeIndex == index)
                || Doc.Objects.All.Any(o => !o.IsDeleted && o.StoredAttributes.LinetypeSource == ObjectLinetypeSource.LinetypeFromObject && o.StoredAttributes.LinetypeIndex == index))
                return false;
            l.IsDeleted = true;
            Part.Touch(l);
            return true;
        }

        public bool SetCurrentLinetypeIndex(int index, bool quiet)
        {
            if (Get(index) is not { IsDeleted: false }) return false;
            Doc.CurrentLinetype = index;
            Part.Touch();
            return true;
        }

        public void LoadDefaultLinetypes()
        {
            var missing = Defaults.Where(d => Find(d.Name) < 0).ToList();
            foreach (var (name, pattern) in missing)
            {
                var l = Linetype.CreateFromPatternString(pattern, false)!;
                (l.Name, l.Id, l.Index) = (name, Guid.NewGuid(), Part.Items.Count);
                Part.Items.Add(l);
            }
            if (missing.Count > 0) Part.Touch();
        }
    }

    public sealed class MaterialTable : DocTable<Material>
    {
        internal MaterialTable(RhinoDoc doc) : base(doc, new MaterialTableEventArgs(), m => m.Dup<Material>()) { }

        public int Add(Material material)
        {
            var m = (material ?? new Material()).Dup<Material>();
            (m.Id, m.Index, m.IsDeleted) = (Guid.NewGuid(), Part.Items.Count, false);
            Part.Items.Add(m);
            Part.Touch();
            return m.Index;
        }
    }

    public sealed class GroupTable : DocTable<Group>
    {
        internal GroupTable(RhinoDoc doc) : base(doc, new GroupTableEventArgs(), g => g.Dup<Group>()) { }

        public int Add(IEnumerable<Guid> objectIds) => Add(null, objectIds);

        // Every object must be in the model; a name, when given, is unique.
        public int Add(string? groupName, IEnumerable<Guid> objectIds)
        {
            var objects = objectIds.Select(Doc.Objects.Live).ToList();
            if (objects.Any(o => o == null) || (groupName != null && Part.Items.Any(g => !g.IsDeleted && Same(g.Name, groupName)))) return -1;
            var group = new Group { Name = groupName, Id = Guid.NewGuid(), Index = Part.Items.Count };
            Part.Items.Add(group);
            Part.Touch();
            foreach (var o in objects)
            {
                var a = o!.StoredAttributes.Duplicate();
                a.AddToGroup(group.Index);
                Doc.Objects.SetAttributes(o, a);
            }
            return group.Index;
        }
    }

    public sealed class InstanceDefinitionTable : DocTable<InstanceDefinition>
    {
        internal InstanceDefinitionTable(RhinoDoc doc) : base(doc, new InstanceDefinitionTableEventArgs(), d => d.Dup<InstanceDefinition>()) { }

        bool Taken(string name, int except) =>
            string.IsNullOrWhiteSpace(name) || Part.Items.Any(x => !x.IsDeleted && x.Index != except && Same(x.Name, name));

        // The geometry is stored with the base point at the definition's origin.
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes>? attributes = null)
        {
            if (Taken(name, -1) || geometry == null) return -1;
            var shift = Transform.Translation(new Vector3d(-basePoint.X, -basePoint.Y, -basePoint.Z));
            var attrs = attributes?.ToList() ?? new List<ObjectAttributes>();
            var ids = geometry.Select((g, i) =>
            {
                var c = g.Duplicate();
                c.Transform(shift);
                return Doc.Objects.Add(c, i < attrs.Count ? attrs[i] : null, true);
            }).ToArray();
            var def = new InstanceDefinition { Name = name, Description = description ?? "", Id = Guid.NewGuid(), Index = Part.Items.Count, Doc = Doc, ObjectIds = ids };
            Part.Items.Add(def);
            Part.Touch();
            return def.Index;
        }

        public InstanceDefinition? Find(Guid instanceId, bool ignoreDeletedInstanceDefinitions) =>
            Part.Items.FirstOrDefault(x => x.Id == instanceId && !(ignoreDeletedInstanceDefinitions && x.IsDeleted));

        public bool Modify(int idefIndex, string newName, string newDescription, bool quiet)
        {
            if (Get(idefIndex) is not { IsDeleted: false } x || Taken(newName, idefIndex)) return false;
            (x.Name, x.Description) = (newName, newDescription ?? "");
            Part.Touch(x);
            return true;
        }

        // Refused while instances remain (unless they go too) or another block holds one.
        public bool Delete(int idefIndex, bool deleteReferences, bool quiet)
        {
            if (Get(idefIndex) is not { IsDeleted: false } x) return false;
            var refs = x.GetReferences(1);
            if (refs.Any(r => r.StoredAttributes.Idef) || (refs.Length > 0 && !deleteReferences)) return false;
            foreach (var o in refs.Concat(x.GetObjects())) Doc.Objects.Remove(o);
            x.IsDeleted = true;
            Part.Touch(x);
            return true;
        }
    }

    public sealed class NamedConstructionPlaneTable : DocTable<ConstructionPlane>
    {
        internal NamedConstructionPlaneTable(RhinoDoc doc) : base(doc, null, c => c.Dup()) { }
        internal override ConstructionPlane? Out(ConstructionPlane? c) => c?.Dup();

        public int Add(string name, Plane plane)
        {
            if (string.IsNullOrWhiteSpace(name) || Part.Items.Any(c => Same(c.Name, name))) return -1;
            Part.Items.Add(new ConstructionPlane { Name = name, Plane = plane });
            Part.Touch();
            return Part.Items.Count - 1;
        }

        public bool Delete(int index)
        {
            if (Get(index) == null) return false;
            Part.Items.RemoveAt(index);
            Part.Touch();
            return true;
        }
    }

    // Save remembers the objects' geometry; Restore puts it back.
    public sealed class NamedPositionTable
    {
        internal sealed record Pos(Guid Id, string Name, Dictionary<Guid, GeometryBase> Geometry);
        readonly RhinoDoc Doc;
        readonly Part<Pos> Part;
        internal NamedPositionTable(RhinoDoc doc) { Doc = doc; Part = new Part<Pos>(doc, null, null); }

        Pos? At(Guid id) => Part.Items.FirstOrDefault(p => p.Id == id);
        bool Free(string name) => !string.IsNullOrWhiteSpace(name) && !Part.Items.Any(p => DocTable<Layer>.Same(p.Name, name));
        Dictionary<Guid, GeometryBase> Take(IEnumerable<Guid> ids) =>
            ids.Distinct().Select(Doc.Objects.Live).Where(o => o != null).ToDictionary(o => o!.Id, o => o!.StoredGeometry.Duplicate());

        public Guid[] Ids => Part.Items.Select(p => p.Id).ToArray();
        public string? Name(Guid id) => At(id)?.Name;
        public Guid[]? ObjectIds(Guid id) => At(id)?.Geometry.Keys.ToArray();

        public Guid Save(string name, IEnumerable<Guid> objectIds)
        {
            var g = Take(objectIds);
            if (!Free(name) || g.Count == 0) return Guid.Empty;
            var p = new Pos(Guid.NewGuid(), name, g);
            Part.Items.Add(p);
            Part.Touch();
            return p.Id;
        }

        public bool Restore(Guid id)
        {
            if (At(id) is not { } p) return false;
            foreach (var (objectId, g) in p.Geometry)
                if (Doc.Objects.Live(objectId) is { IsLocked: false } o && o.StoredGeometry.DataCRC(0) != g.DataCRC(0)) Doc.Objects.Replace(o, g.Duplicate());
            return true;
        }

        public bool Update(Guid id) => Change(id, p => p with { Geometry = Take(p.Geometry.Keys) });
        public bool Rename(Guid id, string name) => Free(name) && Change(id, p => p with { Name = name });
        public bool Delete(Guid id) => Change(id, null);

        bool Change(Guid id, Func<Pos, Pos>? change)
        {
            var i = Part.Items.FindIndex(p => p.Id == id);
            if (i < 0) return false;
            if (change == null) Part.Items.RemoveAt(i); else Part.Items[i] = change(Part.Items[i]);
            Part.Touch();
            return true;
        }
    }

    // Save remembers each layer's visibility, lock and colour; Restore applies them.
    public sealed class NamedLayerStateTable
    {
        readonly RhinoDoc Doc;
        readonly Part<(string Name, Dictionary<Guid, (bool, bool, Color)> Layers)> Part;
        internal NamedLayerStateTable(RhinoDoc doc) { Doc = doc; Part = new(doc, null, null); }

        int At(string name) => Part.Items.FindIndex(s => DocTable<Layer>.Same(s.Name, name));
        public string[] Names => Part.Items.Select(s => s.Name).ToArray();

        public int Save(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return -1;
            var state = (name, Doc.Layers.Part.Items.Where(l => !l.IsDeleted).ToDictionary(l => l.Id, l => (l.IsVisible, l.IsLocked, l.Color)));
            var i = At(name);
            if (i < 0) { i = Part.Items.Count; Part.Items.Add(state); } else Part.Items[i] = state;
            Part.Touch();
            return i;
        }

        public bool Restore(string name, RestoreLayerProperties properties)
        {
            var i = At(name);
            if (i < 0) return false;
            foreach (var (id, (visible, locked, color)) in Part.Items[i].Layers)
            {
                if (Doc.Layers.FindId(id) is not { IsDeleted: false } l) continue;
                if (properties.HasFlag(RestoreLayerProperties.Visible)) l.IsVisible = visible;
                if (properties.HasFlag(RestoreLayerProperties.Locked)) l.IsLocked = locked;
                if (properties.HasFlag(RestoreLayerProperties.Color)) l.Color = color;
                l.CommitChanges();
            }
            return true;
        }

        public bool Delete(string name)
        {
            var i = At(name);
            if (i < 0) return false;
            Part.Items.RemoveAt(i);
            Part.Touch();
            return true;
        }

        public bool Rename(string oldName, string newName)
        {
            var i = At(oldName);
            var j = At(newName);
            if (i < 0 || string.IsNullOrWhiteSpace(newName) || (j >= 0 && j != i)) return false;
            Part.Items[i] = (newName, Part.Items[i].Layers);
            Part.Touch();
            return true;
        }
    }

    public sealed class StringTable
    {
        readonly Part<KeyValuePair<string, string>> Part;
        internal StringTable(RhinoDoc doc) => Part = new(doc, null, null);

        int At(string key) => Part.Items.FindIndex(p => p.Key == key);
        public int Count => Part.Items.Count;
        public string? GetKey(int i) => i >= 0 && i < Count ? Part.Items[i].Key : null;
        public string? GetValue(int i) => i >= 0 && i < Count ? Part.Items[i].Value : null;

        // Hands back the value the key had.
        public string? SetString(string key, string value)
        {
            if (key == null) return null;
            var i = At(key);
            var old = GetValue(i);
            if (value == null) { Delete(key); return old; }
            if (i < 0) Part.Items.Add(new(key, value)); else Part.Items[i] = new(key, value);
            Part.Touch();
            return old;
        }

        public void Delete(string key)
        {
            var i = key == null ? -1 : At(key);
            if (i < 0) return;
            Part.Items.RemoveAt(i);
            Part.Touch();
        }
    }

    // The lights are objects of the object table.
    public sealed class LightTable : IEnumerable<LightObject>
    {
        readonly RhinoDoc Doc;
        internal LightTable(RhinoDoc doc) { Doc = doc; Sun = new Sun(doc); }
        public Sun Sun { get; }
        List<LightObject> All => Doc.Objects.All.OfType<LightObject>().ToList();
        public int Add(Light light) => Add(light, null);

        public int Add(Light light, ObjectAttributes? attributes)
        {
            if (light == null) return -1;
            var id = Doc.Objects.Add(light.Duplicate(), attributes);
            return All.FindIndex(l => l.Id == id);
        }

        public bool Modify(Guid id, Light light)
        {
            if (light == null || Doc.Objects.Live(id) is not LightObject o) return false;
            Doc.Objects.Replace(o, light.Duplicate());
            return true;
        }

        public IEnumerator<LightObject> GetEnumerator() => All.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
