// Part of the plain stand-in of RhinoCommon: documents (open list, events, undo records, save and open).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc? d) { Document = d; }
        public RhinoDoc? Document { get; }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc d) : base(d) { }
    }

    public class DocumentSaveEventArgs : DocumentEventArgs
    {
        internal DocumentSaveEventArgs(RhinoDoc d) : base(d) { }
    }

    public partial class RhinoDoc : IDisposable, IUndoState, IUndoDelta
    {
        static readonly List<RhinoDoc> Docs = new();
        static int _serials;
        static long _stamp;
        internal static long Stamp() => Interlocked.Increment(ref _stamp);

        internal readonly List<IUndoState> UndoParts = new();
        readonly Stack<(object[] Before, object[] After)> _undo = new(), _redo = new();
        object[]? _record;
        long _changes, _recordAt;
        uint _recordSerial;
        string? _path;
        string _notes = "";
        internal int CurrentLayer, CurrentLinetype;

        RhinoDoc(string? path)
        {
            RuntimeSerialNumber = (uint)Interlocked.Increment(ref _serials);
            _path = path;
            UndoParts.Add(this);
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Linetypes = new LinetypeTable(this);
            Materials = new MaterialTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Groups = new GroupTable(this);
            NamedConstructionPlanes = new NamedConstructionPlaneTable(this);
            NamedPositions = new NamedPositionTable(this);
            NamedLayerStates = new NamedLayerStateTable(this);
            Strings = new StringTable(this);
            Lights = new LightTable(this);
            InitDisplay();
            Modified = false;
        }

        partial void InitDisplay();

        public uint RuntimeSerialNumber { get; }
        public string? Path => _path;
        public string Name => string.IsNullOrEmpty(_path) ? "" : System.IO.Path.GetFileName(_path);
        public bool Modified { get; set; }
        /// <summary>
        /// The unit system and both tolerances are fixed and read-only in this stub. In RhinoCommon
        /// they belong to the model and can be set.
        /// </summary>
        public UnitSystem ModelUnitSystem { get; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; } = 0.001;
        public double ModelAngleToleranceDegrees { get; } = 1.0;
        public string Notes { get => _notes; set { _notes = value ?? ""; Changed(); } }
        public bool NotesLocked { get; }

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public LinetypeTable Linetypes { get; }
        public MaterialTable Materials { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public GroupTable Groups { get; }
        public NamedConstructionPlaneTable NamedConstructionPlanes { get; }
        public NamedPositionTable NamedPositions { get; }
        public NamedLayerStateTable NamedLayerStates { get; }
        public StringTable Strings { get; }
        public LightTable Lights { get; }

        public ObjectAttributes CreateDefaultAttributes() => new() { LayerIndex = CurrentLayer };
        /// <summary>
        /// This always returns the library default here, whereas RhinoCommon returns the document's
        /// current meshing settings.
        /// </summary>
        public MeshingParameters GetCurrentMeshingParameters() => MeshingParameters.Default;

        // Every change calls this: the document is modified and an open undo record holds a change.
        internal void Changed() { Modified = true; _changes++; }

        // ---- the open documents

        public static RhinoDoc? ActiveDoc { get; private set; }
        public static RhinoDoc[] OpenDocuments() { lock (Docs) return Docs.ToArray(); }
        public static RhinoDoc? FromRuntimeSerialNumber(uint serialNumber) { lock (Docs) return Docs.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber); }

        /// <summary>
        /// The template name is never read: the stub always starts an empty document, whereas
        /// RhinoCommon builds the new model from the given template.
        /// </summary>
        public static RhinoDoc Create(string? modelTemplateFileName)
        {
            var doc = new RhinoDoc(null);
            lock (Docs) Docs.Add(doc);
            NewDocument?.Invoke(doc, new DocumentEventArgs(doc));
            Activate(doc);
            return doc;
        }

        // A new document holding the path; the stand-in reads no CAD file.
        public static RhinoDoc? Open(string filePath, out bool wasAlreadyOpen)
        {
            var full = System.IO.Path.GetFullPath(filePath);
            var doc = OpenDocuments().FirstOrDefault(d => d._path == full);
            wasAlreadyOpen = doc != null;
            if (doc == null)
            {
                if (!File.Exists(full)) return null;
                doc = new RhinoDoc(full);
                lock (Docs) Docs.Add(doc);
                EndOpenDocument?.Invoke(doc, new DocumentOpenEventArgs(doc));
            }
            Activate(doc);
            return doc;
        }

        static void Activate(RhinoDoc? doc)
        {
            if (ActiveDoc == doc) return;
            ActiveDoc = doc;
            ActiveDocumentChanged?.Invoke(doc, new DocumentEventArgs(doc));
        }

        public void Dispose()
        {
            if (FromRuntimeSerialNumber(RuntimeSerialNumber) == null) return;
            CloseDocument?.Invoke(this, new DocumentEventArgs(this));
            lock (Docs) Docs.Remove(this);
            if (ActiveDoc == this) Activate(OpenDocuments().LastOrDefault());
        }

        // Writes the document to its path in the stand-in's own plain text.
        public bool Save()
        {
            if (string.IsNullOrEmpty(_path)) return false;
            var text = new StringBuilder("; a document of the plain stand-in of Rhino\nunits " + ModelUnitSystem + "\n");
            foreach (var l in Layers.Part.Items.Where(l => !l.IsDeleted)) text.Append($"layer {l.Id} {l.FullPath}\n");
            foreach (var o in Objects.All.Where(o => !o.IsDeleted))
                text.Append($"object {o.Id} {o.ObjectType} layer {o.StoredAttributes.LayerIndex} name {o.StoredAttributes.Name}\n");
            if (_notes.Length > 0) text.Append("notes ").Append(_notes.Replace("\n", "\\n")).Append('\n');
            try { File.WriteAllText(_path, text.ToString()); }
            catch (Exception) { return false; }
            Modified = false;
            EndSaveDocument?.Invoke(this, new DocumentSaveEventArgs(this));
            return true;
        }

        // ---- undo

        public bool UndoRecordingIsActive => _record != null;

        /// <summary>
        /// The description is not kept anywhere here, whereas RhinoCommon stores it with the undo
        /// record.
        /// </summary>
        public uint BeginUndoRecord(string description)
        {
            if (_record != null) return 0;
            _record = SaveParts();
            _recordAt = _changes;
            return ++_recordSerial;
        }

        // A record that holds no change is not kept.
        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (_record == null || undoRecordSerialNumber != _recordSerial) return false;
            if (_changes != _recordAt) { _undo.Push((_record, SaveParts())); _redo.Clear(); }
            _record = null;
            return true;
        }

        public bool Undo() => Step(_undo, _redo, true);
        public bool Redo() => Step(_redo, _undo, false);

        // Only what the record changed is taken back (or put again); later changes outside records stay.
        bool Step(Stack<(object[] Before, object[] After)> from, Stack<(object[] Before, object[] After)> to, bool back)
        {
            if (_record != null || from.Count == 0) return false;
            var record = from.Pop();
            to.Push(record);
            var (target, other) = back ? (record.Before, record.After) : (record.After, record.Before);
            for (int i = 0; i < Math.Min(Math.Min(target.Length, other.Length), UndoParts.Count); i++)
                if (UndoParts[i] is IUndoDelta d) d.Revert(target[i], other[i]); else UndoParts[i].RestoreState(target[i]);
            Changed();
            return true;
        }

        object[] SaveParts() => UndoParts.Select(p => p.SaveState()).ToArray();

        object IUndoState.SaveState() => (_notes, CurrentLayer, CurrentLinetype);

        void IUndoState.RestoreState(object state) => ((IUndoDelta)this).Revert(state, ((IUndoState)this).SaveState());

        void IUndoDelta.Revert(object target, object other)
        {
            var (notes, layer, linetype) = ((string, int, int))target;
            var (notes0, layer0, linetype0) = ((string, int, int))other;
            if (notes != notes0) _notes = notes;
            if (layer != layer0) { CurrentLayer = layer; OnTable(new LayerTableEventArgs { Document = this }); }
            if (linetype != linetype0) { CurrentLinetype = linetype; OnTable(new LinetypeTableEventArgs { Document = this }); }
        }

        // ---- events

        public static event EventHandler<DocumentEventArgs>? NewDocument, CloseDocument, ActiveDocumentChanged;
        public static event EventHandler<DocumentOpenEventArgs>? EndOpenDocument;
        public static event EventHandler<DocumentSaveEventArgs>? EndSaveDocument;
        public static event EventHandler<RhinoObjectEventArgs>? AddRhinoObject, DeleteRhinoObject, UndeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs>? ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs>? ModifyObjectAttributes;
        public static event EventHandler<LayerTableEventArgs>? LayerTableEvent;
        public static event EventHandler<MaterialTableEventArgs>? MaterialTableEvent;
        public static event EventHandler<InstanceDefinitionTableEventArgs>? InstanceDefinitionTableEvent;
        public static event EventHandler<GroupTableEventArgs>? GroupTableEvent;
        public static event EventHandler<LinetypeTableEventArgs>? LinetypeTableEvent;
        public static event EventHandler<RhinoObjectSelectionEventArgs>? SelectObjects, DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs>? DeselectAllObjects;

        // kind: 0 added, 1 deleted, 2 undeleted, 3 replaced, 4 attributes modified
        internal void OnObject(int kind, RhinoObject o)
        {
            if (kind == 3) ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(o));
            else if (kind == 4) ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(o));
            else (kind == 0 ? AddRhinoObject : kind == 1 ? DeleteRhinoObject : UndeleteRhinoObject)?.Invoke(this, new RhinoObjectEventArgs(o));
        }

        internal void OnSelect(bool select) =>
            (select ? SelectObjects : DeselectObjects)?.Invoke(this, new RhinoObjectSelectionEventArgs(this));

        internal void OnDeselectAll() => DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs(this));

        internal void OnTable(EventArgs e)
        {
            switch (e)
            {
                case LayerTableEventArgs a: LayerTableEvent?.Invoke(this, a); break;
                case MaterialTableEventArgs a: MaterialTableEvent?.Invoke(this, a); break;
                case InstanceDefinitionTableEventArgs a: InstanceDefinitionTableEvent?.Invoke(this, a); break;
                case GroupTableEventArgs a: GroupTableEvent?.Invoke(this, a); break;
                case LinetypeTableEventArgs a: LinetypeTableEvent?.Invoke(this, a); break;
            }
        }
    }
}
