// Part of the plain stand-in of RhinoCommon: layers, linetypes, materials, block definitions, groups and construction planes.
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects
{
    // A layer from doc.Layers is a copy: CommitChanges writes it back to its table.
    public class Layer : ModelComponent
    {
        internal LayerTable? Table;
        internal int Sort;
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public bool IsExpanded { get; }
        public Guid ParentLayerId { get; set; }
        public int LinetypeIndex { get; set; }
        public Color PlotColor { get; set; } = Color.Black;
        public double PlotWeight { get; set; }
        public int RenderMaterialIndex { get; set; } = -1;
        public bool ModelIsVisible { get; set; } = true;
        public bool PerViewportIsVisibleInNewDetails { get; set; } = true;
        /// <summary>
        /// Always false here; in Rhino a layer brought in from a linked or worksession file is a
        /// reference.
        /// </summary>
        public bool IsReference => false;
        public string FullPath => Table?.PathOf(this) ?? Name ?? "";
        public RenderMaterial? RenderMaterial
        {
            get => ObjectAttributes.RenderMaterialAt(Table?.Doc, RenderMaterialIndex);
            set => RenderMaterialIndex = value?.MaterialIndex ?? -1;
        }
        public SectionStyle? GetCustomSectionStyle() => null;
        public bool CommitChanges() => Table != null && Table.Commit(this);
    }

    public class SectionStyle { }

    // Dashes and gaps in model units; a pattern string lists them with gaps negative ("1,-0.5").
    public class Linetype : ModelComponent
    {
        internal double[] Segments = Array.Empty<double>();
        public int LinetypeIndex => Index;
        public bool IsReference => false;
        public double PatternLength => Segments.Sum(Math.Abs);
        /// <summary>
        /// millimeters is ignored here and in CreateFromPatternString; RhinoCommon uses it to pick
        /// the units of the string.
        /// </summary>
        public string PatternString(bool millimeters) =>
            string.Join(",", Segments.Select((v, i) => (i % 2 == 0 ? v : -v).ToString("R", CultureInfo.InvariantCulture)));

        public static Linetype? CreateFromPatternString(string patternString, bool millimeters)
        {
            var parts = (patternString ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
            var seg = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || !double.IsFinite(v)) return null;
                else seg[i] = Math.Abs(v);
            return seg.Any(v => v > 0) ? new Linetype { Segments = seg } : null;
        }
    }

    public class Material : ModelComponent
    {
        public const double MaxShine = 255.0;
        public Color DiffuseColor { get; set; } = Color.White;
        public double Transparency { get; set; }
        public double Shine { get; set; }
    }

    public enum InstanceDefinitionUpdateType { Static, Embedded, LinkedAndEmbedded, Linked }

    public class InstanceDefinition : ModelComponent
    {
        internal RhinoDoc Doc = null!;
        internal Guid[] ObjectIds = Array.Empty<Guid>();
        public string Description { get; internal set; } = "";
        /// <summary>
        /// Always Static here, whereas RhinoCommon reports whether a definition is embedded or
        /// linked.
        /// </summary>
        public InstanceDefinitionUpdateType UpdateType => InstanceDefinitionUpdateType.Static;
        public int ObjectCount => ObjectIds.Length;
        public RhinoObject[] GetObjects() => ObjectIds.Select(Doc.Objects.FindId).Where(o => o != null).ToArray()!;

        // 0: the instances in the model; otherwise also those inside other block definitions.
        public InstanceObject[] GetReferences(int wheretoLook) => Doc.Objects.All.OfType<InstanceObject>()
            .Where(o => !o.IsDeleted && (wheretoLook != 0 || !o.StoredAttributes.Idef) && o.Reference.ParentIdefId == Id).ToArray();
    }

    public class Group : ModelComponent { }

    public class ConstructionPlane
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
        public string Name { get; set; } = "";
        internal ConstructionPlane Dup() => (ConstructionPlane)MemberwiseClone();
    }
}
