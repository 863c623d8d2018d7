// Part of the plain stand-in of RhinoCommon: a document's views and viewports (cameras only; nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public sealed class ViewTable
    {
        readonly List<RhinoView> views = new();
        RhinoView? active;
        /// <summary>
        /// Every document starts with the same Top, Front, Right and Perspective views, with
        /// Perspective active and no page views; in Rhino the views come from the opened file or
        /// template.
        /// </summary>
        internal ViewTable(RhinoDoc doc)
        {
            Vector3d x = new(1, 0, 0), y = new(0, 1, 0), z = new(0, 0, 1);
            views.Add(new RhinoView(doc, "Top", true, new Point3d(0, 0, 100), y, new Plane(Point3d.Origin, x, y)));
            views.Add(new RhinoView(doc, "Front", true, new Point3d(0, -100, 0), z, new Plane(Point3d.Origin, x, z)));
            views.Add(new RhinoView(doc, "Right", true, new Point3d(100, 0, 0), z, new Plane(Point3d.Origin, y, z)));
            active = new RhinoView(doc, "Perspective", false, new Point3d(60, -90, 60), z, new Plane(Point3d.Origin, x, y));
            views.Add(active);
        }
        public RhinoView? ActiveView
        {
            get => active;
            set { active = value; if (value != null) RhinoView.RaiseSetActive(value); }
        }
        public RhinoView[] GetViewList(bool includeStandardViews, bool includePageViews) =>
            views.Where(v => v is RhinoPageView ? includePageViews : includeStandardViews).ToArray();
        public RhinoPageView[] GetPageViews() => views.OfType<RhinoPageView>().ToArray();
        internal RhinoViewport? FindViewport(Guid id) => views.Select(v => v.ActiveViewport).FirstOrDefault(v => v.Id == id);
        /// <summary>
        /// Does nothing here, like RhinoView.Redraw; in RhinoCommon both repaint the views.
        /// </summary>
        public void Redraw() { }
    }
}

namespace Rhino.Display
{
    public class ViewEventArgs : EventArgs
    {
        internal ViewEventArgs(RhinoView view) { View = view; }
        public RhinoView View { get; }
    }

    public class RhinoView
    {
        internal RhinoView(RhinoDoc doc, string name, bool parallel, Point3d camera, Vector3d up, Plane cplane)
        {
            ActiveViewport = new RhinoViewport(doc, name, parallel, camera, up, cplane);
        }
        public static event EventHandler<ViewEventArgs>? SetActive;
        internal static void RaiseSetActive(RhinoView v) => SetActive?.Invoke(null, new ViewEventArgs(v));
        public RhinoViewport ActiveViewport { get; }
        public RhinoViewport MainViewport => ActiveViewport;
        public Guid ActiveViewportID => ActiveViewport.Id;
        public void Redraw() { }
    }

    public class RhinoPageView : RhinoView
    {
        internal RhinoPageView(RhinoDoc doc, string name, int number, double width, double height)
            : base(doc, name, true, new Point3d(0, 0, 100), new Vector3d(0, 1, 0), Plane.WorldXY)
        { PageName = name; PageNumber = number; PageWidth = width; PageHeight = height; }
        public string PageName { get; }
        public int PageNumber { get; }
        public double PageWidth { get; }
        public double PageHeight { get; }
        /// <summary>
        /// Always empty here; RhinoCommon returns the page's detail viewports.
        /// </summary>
        public RhinoViewport[] GetDetailViews() => Array.Empty<RhinoViewport>();
    }

    public class RhinoViewport
    {
        readonly RhinoDoc doc;
        ConstructionPlane cplane;
        internal RhinoViewport(RhinoDoc doc, string name, bool parallel, Point3d camera, Vector3d up, Plane cp)
        {
            this.doc = doc; Name = name; IsParallelProjection = parallel;
            CameraLocation = camera; CameraTarget = Point3d.Origin;
            Vector3d d = CameraTarget - camera; d.Unitize();
            up -= up * d * d; up.Unitize();
            CameraUp = up;
            cplane = new ConstructionPlane { Plane = cp, Name = name };
            DisplayMode = DisplayModeDescription.GetDisplayMode(DisplayModeDescription.Ids[parallel ? 0 : 1]);
        }
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool IsParallelProjection { get; internal set; }
        public Point3d CameraLocation { get; internal set; }
        public Point3d CameraTarget { get; internal set; }
        public Vector3d CameraUp { get; internal set; }
        public double Camera35mmLensLength { get; internal set; } = 50;
        public DisplayModeDescription? DisplayMode { get; set; }
        internal ViewInfoFocalBlurModes BlurMode;
        internal double BlurDistance = 100, BlurAperture = 0.1, BlurJitter = 0.1;
        internal uint BlurSamples = 10;

        public ConstructionPlane GetConstructionPlane() => new() { Plane = cplane.Plane, Name = cplane.Name };
        public void SetConstructionPlane(ConstructionPlane cp) => cplane = new() { Plane = cp.Plane, Name = cp.Name };

        public bool ZoomExtents() => Frame(doc.Objects.BoundingBoxVisible);
        public bool ZoomExtentsSelected()
        {
            var box = BoundingBox.Unset;
            foreach (var o in doc.Objects.GetSelectedObjects(false, false)) box.Union(o.Geometry.GetBoundingBox(true));
            return Frame(box);
        }
        // Keeps the view direction; moves the target to the box centre and backs the camera off so the
        // box's bounding sphere fits the shorter (24 mm) side of the 35 mm frame.
        bool Frame(BoundingBox box)
        {
            if (!box.IsValid) return false;
            Vector3d dir = CameraLocation - CameraTarget;
            dir.Unitize();
            double r = Math.Max(box.Diagonal.Length / 2, 1);
            CameraTarget = box.Center;
            CameraLocation = box.Center + dir * (r / Math.Sin(Math.Atan(12 / Camera35mmLensLength)));
            return true;
        }

        /// <summary>
        /// updateTargetLocation is ignored and the target always comes from the stored view; the
        /// call always returns true.
        /// </summary>
        public bool PushViewInfo(ViewInfo info, bool updateTargetLocation)
        {
            var v = info.Viewport;
            IsParallelProjection = v.IsParallelProjection; CameraLocation = v.CameraLocation;
            CameraTarget = v.TargetPoint; CameraUp = v.CameraUp; Camera35mmLensLength = v.Camera35mmLensLength;
            BlurMode = info.FocalBlurMode; BlurDistance = info.FocalBlurDistance; BlurAperture = info.FocalBlurAperture;
            BlurJitter = info.FocalBlurJitter; BlurSamples = info.FocalBlurSampleCount;
            return true;
        }
    }
}
