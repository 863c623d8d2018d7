// Part of the plain stand-in of RhinoCommon: render materials, sun, ground plane and render settings (values only; nothing is rendered).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino.Display;
using Rhino.DocObjects;

namespace Rhino.Render
{
    public abstract class RenderContent
    {
        public enum ChangeContexts { UI, Drop, Program, Ignore, Tree, Undo, FunctionCall, Preset, RealTimeUI }
    }

    public abstract class RenderTexture : RenderContent
    {
        public enum TextureGeneration { Allow, Disallow, Skip }
    }

    public class RenderMaterial : RenderContent
    {
        internal RhinoDoc? Doc;
        internal int MaterialIndex = -1;
        int depth;
        string name = "";
        internal Color4f Diffuse;
        internal double Transparency, Shine; // shine 0..1
        RenderMaterial() { }
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get => name; set { name = value ?? ""; Touch(); } }
        public string TypeName => "Custom";

        public static RenderMaterial CreateBasicMaterial(Material material, RhinoDoc doc) => new()
        {
            name = material.Name ?? "", Diffuse = new Color4f(material.DiffuseColor),
            Transparency = material.Transparency, Shine = material.Shine / Material.MaxShine, Doc = doc
        };

        public bool BeginChange(ChangeContexts changeContext) { depth++; return true; }
        public bool EndChange()
        {
            if (depth == 0) return false;
            if (--depth == 0) Push();
            return true;
        }

        public bool SetParameter(string parameterName, object value)
        {
            switch (parameterName)
            {
                case "diffuse" when value is Color4f c: Diffuse = c; break;
                case "diffuse" when value is System.Drawing.Color c: Diffuse = new Color4f(c); break;
                case "transparency" when value is IConvertible: Transparency = Math.Clamp(Convert.ToDouble(value), 0, 1); break;
                case "shine" when value is IConvertible: Shine = Math.Clamp(Convert.ToDouble(value), 0, 1); break;
                default: return false;
            }
            Touch();
            return true;
        }

        public Material ToMaterial(RenderTexture.TextureGeneration tg)
        {
            // tg is ignored in this stub, where no textures exist; in RhinoCommon it decides
            // whether texture files are generated for the new Material.
            var m = new Material();
            Fill(m);
            return m;
        }

        void Fill(Material m)
        {
            m.Name = name; m.DiffuseColor = Diffuse.AsSystemColor();
            m.Transparency = Transparency; m.Shine = Shine * Material.MaxShine;
        }

        bool Linked => Doc != null && MaterialIndex >= 0 && Doc.RenderMaterials.Contains(this);
        bool dirty;
        void Touch()
        {
            if (!Linked) return;
            Doc!.Changed();
            dirty = true;
            if (depth == 0) Push();
        }
        // Writes the values to the linked document Material and raises its table's event.
        void Push() { if (dirty && Linked) { dirty = false; Sync(); Doc!.Materials.Part.Touch(Doc.Materials[MaterialIndex]!); } }
        internal void Restore(string n, Color4f d, double t, double s) { name = n; Diffuse = d; Transparency = t; Shine = s; Sync(); }
        // Keeps the document Material made for this one in step.
        internal void Sync() { if (Linked) Fill(Doc!.Materials[MaterialIndex]); }
    }

    public sealed class RenderMaterialTable : IEnumerable<RenderMaterial>, IUndoState, IUndoDelta
    {
        readonly RhinoDoc doc;
        List<RenderMaterial> list = new();
        internal RenderMaterialTable(RhinoDoc doc) { this.doc = doc; doc.UndoParts.Add(this); }
        internal bool Contains(RenderMaterial m) => list.Contains(m);

        public bool Add(RenderMaterial material)
        {
            if (material == null || list.Contains(material) || (material.Doc != null && material.Doc != doc)) return false;
            material.Doc = doc;
            list.Add(material);
            material.MaterialIndex = doc.Materials.Add(material.ToMaterial(RenderTexture.TextureGeneration.Skip));
            doc.Changed();
            return true;
        }

        public bool Remove(RenderMaterial material)
        {
            if (!list.Remove(material)) return false;
            doc.Changed();
            if (doc.Materials.Get(material.MaterialIndex) is { } m) { m.IsDeleted = true; doc.Materials.Part.Touch(m); }
            return true;
        }

        public IEnumerator<RenderMaterial> GetEnumerator() => list.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        object IUndoState.SaveState() => list.Select(m => (m, m.Name, m.Diffuse, m.Transparency, m.Shine)).ToList();
        void IUndoState.RestoreState(object state) => ((IUndoDelta)this).Revert(state, ((IUndoState)this).SaveState());
        // Takes back only what differs between the two states: membership, then each material's values.
        void IUndoDelta.Revert(object target, object other)
        {
            var (t, o) = ((List<(RenderMaterial m, string, Color4f, double, double)>)target, (List<(RenderMaterial m, string, Color4f, double, double)>)other);
            foreach (var s in o) if (!t.Any(x => x.m == s.m)) list.Remove(s.m);
            foreach (var (m, n, d, tr, sh) in t.Where(s => !o.Contains(s)))
            {
                if (!list.Contains(m)) list.Add(m);
                m.Restore(n, d, tr, sh);
            }
        }
    }

    // Named values of a document setting; a change calls doc.Changed(), and undo takes the values back.
    internal sealed class Values : IUndoState, IUndoDelta
    {
        internal Dictionary<string, object> Entries;
        readonly RhinoDoc? doc;
        internal Values(RhinoDoc? doc, Dictionary<string, object> d) { this.doc = doc; Entries = d; doc?.UndoParts.Add(this); }
        internal T Get<T>([CallerMemberName] string k = "") => (T)Entries[k];
        internal void Set(object v, [CallerMemberName] string k = "")
        {
            if (Equals(Entries[k], v)) return;
            Entries[k] = v; doc?.Changed();
        }
        public object SaveState() => new Dictionary<string, object>(Entries);
        public void RestoreState(object state) => Revert(state, SaveState());
        public void Revert(object target, object other)
        {
            var (t, o) = ((Dictionary<string, object>)target, (Dictionary<string, object>)other);
            foreach (var k in t.Keys) if (!Equals(t[k], o[k])) Entries[k] = t[k];
        }
    }

    public abstract class DocumentSetting
    {
        internal Values Values = null!;
        /// <summary>
        /// Both bodies are empty in this stub, so every setter in the derived classes writes at
        /// once and calls doc.Changed(); in RhinoCommon, changes to a document's setting are
        /// gathered between these calls and committed by EndChange.
        /// </summary>
        public void BeginChange(RenderContent.ChangeContexts changeContext) { }
        public void EndChange() { }
    }

    public sealed class Sun : DocumentSetting
    {
        internal Sun(RhinoDoc doc) => Values = new Values(doc, new()
        {
            [nameof(Enabled)] = false, [nameof(ManualControlOn)] = false, [nameof(Azimuth)] = 0.0, [nameof(Altitude)] = 45.0,
            [nameof(Latitude)] = 0.0, [nameof(Longitude)] = 0.0, [nameof(North)] = 90.0, [nameof(Intensity)] = 1.0,
            [nameof(TimeZone)] = 0.0, [nameof(DaylightSavingOn)] = false
        });
        public bool Enabled { get => Values.Get<bool>(); set => Values.Set(value); }
        public bool ManualControlOn { get => Values.Get<bool>(); set => Values.Set(value); }
        public double Azimuth { get => Values.Get<double>(); set => Values.Set(value); }
        public double Altitude { get => Values.Get<double>(); set => Values.Set(value); }
        public double Latitude { get => Values.Get<double>(); set => Values.Set(value); }
        public double Longitude { get => Values.Get<double>(); set => Values.Set(value); }
        public double North { get => Values.Get<double>(); set => Values.Set(value); }
        public double Intensity { get => Values.Get<double>(); set => Values.Set(value); }
        public double TimeZone => Values.Get<double>();
        public bool DaylightSavingOn => Values.Get<bool>();
    }

    public sealed class GroundPlane : DocumentSetting
    {
        internal GroundPlane(RhinoDoc doc) => Values = new Values(doc, new()
        {
            [nameof(Enabled)] = false, [nameof(AutoAltitude)] = true, [nameof(Altitude)] = 0.0,
            [nameof(ShadowOnly)] = false, [nameof(ShowUnderside)] = false
        });
        public bool Enabled { get => Values.Get<bool>(); set => Values.Set(value); }
        public bool AutoAltitude { get => Values.Get<bool>(); set => Values.Set(value); }
        public double Altitude { get => Values.Get<double>(); set => Values.Set(value); }
        public bool ShadowOnly { get => Values.Get<bool>(); set => Values.Set(value); }
        public bool ShowUnderside { get => Values.Get<bool>(); set => Values.Set(value); }
    }

    public sealed class SafeFrame : DocumentSetting
    {
        internal static Dictionary<string, object> Defaults() => new()
        {
            [nameof(Enabled)] = false, [nameof(PerspectiveOnly)] = true, [nameof(LiveFrameOn)] = true,
            [nameof(ActionFrameOn)] = true, [nameof(ActionFrameLinked)] = true, [nameof(ActionFrameXScale)] = 0.9, [nameof(ActionFrameYScale)] = 0.9,
            [nameof(TitleFrameOn)] = true, [nameof(TitleFrameLinked)] = true, [nameof(TitleFrameXScale)] = 0.8, [nameof(TitleFrameYScale)] = 0.8,
            [nameof(FieldsOn)] = false
        };
        internal SafeFrame(Dictionary<string, object> d) => Values = new Values(null, new(d));
        public bool Enabled { get => Values.Get<bool>(); set => Values.Set(value); }
        public bool PerspectiveOnly { get => Values.Get<bool>(); set => Values.Set(value); }
        public bool LiveFrameOn { get => Values.Get<bool>(); set => Values.Set(value); }
        public bool ActionFrameOn { get => Values.Get<bool>(); set => Values.Set(value); }
        public bool ActionFrameLinked { get => Values.Get<bool>(); set => Values.Set(value); }
        public double ActionFrameXScale { get => Values.Get<double>(); set => Values.Set(value); }
        public double ActionFrameYScale { get => Values.Get<double>(); set => Values.Set(value); }
        public bool TitleFrameOn { get => Values.Get<bool>(); set => Values.Set(value); }
        public bool TitleFrameLinked { get => Values.Get<bool>(); set => Values.Set(value); }
        public double TitleFrameXScale { get => Values.Get<double>(); set => Values.Set(value); }
        public double TitleFrameYScale { get => Values.Get<double>(); set => Values.Set(value); }
        public bool FieldsOn { get => Values.Get<bool>(); set => Values.Set(value); }
    }

    // A copy of the document's settings: assign it back to doc.RenderSettings to store it.
    public sealed class RenderSettings
    {
        internal RenderSettings(Dictionary<string, object> safeFrame) => SafeFrame = new SafeFrame(safeFrame);
        public SafeFrame SafeFrame { get; }
    }
}
