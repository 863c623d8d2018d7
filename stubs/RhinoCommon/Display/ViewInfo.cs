// Part of the plain stand-in of RhinoCommon: view info, viewport info and the named view table.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public enum ViewInfoFocalBlurModes { None, Auto, Manual }

    /// <summary>
    /// Only the projection kind, camera location, target, up vector and lens length are kept here;
    /// RhinoCommon's ViewportInfo also holds the frustum and the rest of the view setup.
    /// </summary>
    public class ViewportInfo
    {
        public ViewportInfo(RhinoViewport v)
        {
            IsParallelProjection = v.IsParallelProjection; CameraLocation = v.CameraLocation;
            TargetPoint = v.CameraTarget; CameraUp = v.CameraUp; Camera35mmLensLength = v.Camera35mmLensLength;
        }
        public bool IsParallelProjection { get; }
        public Point3d CameraLocation { get; }
        public Point3d TargetPoint { get; }
        public Vector3d CameraUp { get; }
        public double Camera35mmLensLength { get; }
    }

    public class ViewInfo
    {
        public ViewInfo(RhinoViewport v)
        {
            Name = v.Name; Viewport = new ViewportInfo(v);
            FocalBlurMode = v.BlurMode; FocalBlurDistance = v.BlurDistance; FocalBlurAperture = v.BlurAperture;
            FocalBlurJitter = v.BlurJitter; FocalBlurSampleCount = v.BlurSamples;
        }
        public string Name { get; set; }
        public ViewportInfo Viewport { get; }
        public ViewInfoFocalBlurModes FocalBlurMode { get; set; }
        public double FocalBlurDistance { get; set; }
        public double FocalBlurAperture { get; set; }
        public double FocalBlurJitter { get; set; }
        public uint FocalBlurSampleCount { get; set; }
        internal ViewInfo Copy() => (ViewInfo)MemberwiseClone();
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class NamedViewTable : IEnumerable<ViewInfo>, IUndoState, IUndoDelta
    {
        readonly RhinoDoc doc;
        List<ViewInfo> list = new();
        long version;
        internal NamedViewTable(RhinoDoc doc) { this.doc = doc; doc.UndoParts.Add(this); }
        void Touch() { version = RhinoDoc.Stamp(); doc.Changed(); }
        int Find(string name) => list.FindIndex(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));

        // A name already in the table is replaced in place.
        public int Add(string name, Guid viewportId)
        {
            var vp = doc.Views.FindViewport(viewportId);
            if (vp == null || string.IsNullOrWhiteSpace(name)) return -1;
            var info = new ViewInfo(vp) { Name = name };
            int at = Find(name);
            if (at >= 0) list[at] = info; else { at = list.Count; list.Add(info); }
            Touch();
            return at;
        }
        public bool Restore(int index, RhinoViewport viewport) =>
            index >= 0 && index < list.Count && viewport != null && viewport.PushViewInfo(list[index], true);
        public bool Delete(int index)
        {
            if (index < 0 || index >= list.Count) return false;
            list.RemoveAt(index); Touch(); return true;
        }
        public bool Rename(int index, string newName)
        {
            if (index < 0 || index >= list.Count || string.IsNullOrWhiteSpace(newName)) return false;
            int other = Find(newName);
            if (other >= 0 && other != index) return false;
            list[index].Name = newName; Touch(); return true;
        }
        public IEnumerator<ViewInfo> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        object IUndoState.SaveState() => (version, list.Select(v => v.Copy()).ToList());
        void IUndoState.RestoreState(object state) => ((IUndoDelta)this).Revert(state, (-1L, list));
        // The list is taken back whole when the record changed it.
        void IUndoDelta.Revert(object target, object other)
        {
            var (tv, tl) = ((long, List<ViewInfo>))target;
            if (tv != (((long, List<ViewInfo>))other).Item1) (version, list) = (tv, tl.Select(v => v.Copy()).ToList());
        }
    }
}
