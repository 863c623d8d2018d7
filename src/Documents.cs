using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Display;
using System;
using System.Collections.Generic;
using System.Linq;
using NorraVia.Core;

namespace NorraVia.Bridge
{
    /// <summary>
    /// Owns Rhino's document events and turns them into the two things velrinex's
    /// tool families ask for: cheap answers you can poll (the board), and a push (SSE)
    /// when something changed — so watching is event-driven instead of re-reading
    /// /document.
    ///
    /// The events do no more than mark state; the Rhino idle loop (Tick, below) does
    /// the reading of the document and the publishing, on Rhino's UI thread.
    /// </summary>
    static class Documents
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<uint, DocState> States = new();

        // The board: the picture itself. Poll-first — a watcher that prefers events
        // still needs a truthful poll when a stream drops, so this is the equal of the push.
        private static volatile Dictionary<string, object>? _board;
        public static Dictionary<string, object>? Board => _board;
        private static DateTime _boardAt = DateTime.MinValue;
        private const double BoardRefreshSeconds = 1.0;

        // Command state, tracked off Rhino's own inCommand(): push, otherwise
        // unchanged replies publish nothing and a watcher thinks Rhino is idle.
        private static string _lastPrompt = "";
        private static int _lastDepth;
        private static string _command = "";

        // The active viewport is NOT in the document event set — it is a view event.
        private static string _activeView = "";

        // What a document event reply carries, bounded: an agent visits 200, not 12k.
        // The ring holds 5000; the reply may name 2000 — a watcher that needs
        // more reads /bridge/events?since=.
        private const int EventIdCap = 2000;
        private const int SelectionCap = 2000;

        public static void Install()
        {
            RhinoDoc.EndOpenDocument += (_, e) => Guard(() => Attach(e!.Document, announce: true));
            RhinoDoc.NewDocument += (_, e) => Guard(() => Attach(e.Document, announce: true));
            RhinoDoc.CloseDocument += (_, e) => Guard(() => Detach(e.Document));
            RhinoDoc.EndSaveDocument += (_, e) => Guard(() => OnSaved(e!.Document));

            RhinoDoc.ActiveDocumentChanged += (_, __) => Guard(() => PublishBoard(force: true));

            // When TheObject is null, Find gets null and nothing is journaled.
            RhinoDoc.AddRhinoObject += (_, e) => Guard(() => Touch(e.TheObject?.Document, e.ObjectId));
            RhinoDoc.DeleteRhinoObject += (_, e) => Guard(() => Touch(e.TheObject?.Document, e.ObjectId));
            RhinoDoc.UndeleteRhinoObject += (_, e) => Guard(() => Touch(e.TheObject?.Document, e.ObjectId));
            RhinoDoc.ReplaceRhinoObject += (_, e) => Guard(() => Touch(e.Document, e.ObjectId));
            // Layer / material assignment goes through ModifyObjectAttributes.
            RhinoDoc.ModifyObjectAttributes += (_, e) => Guard(() => Touch(e.Document, (e.RhinoObject as ModelComponent)?.Id ?? Guid.Empty));

            // Tables are journaled as names and must invalidate too.
            RhinoDoc.LayerTableEvent += (_, e) => Guard(() => TouchTable(e.Document, "layers"));
            RhinoDoc.MaterialTableEvent += (_, e) => Guard(() => TouchTable(e.Document, "materials"));
            RhinoDoc.InstanceDefinitionTableEvent += (_, e) => Guard(() => TouchTable(e.Document, "blocks"));
            RhinoDoc.GroupTableEvent += (_, e) => Guard(() => TouchTable(e.Document, "groups"));
            RhinoDoc.LinetypeTableEvent += (_, e) => Guard(() => TouchTable(e.Document, "linetypes"));

            RhinoDoc.SelectObjects += (_, e) => Guard(() => MarkSelection(e.Document));
            RhinoDoc.DeselectObjects += (_, e) => Guard(() => MarkSelection(e.Document));
            RhinoDoc.DeselectAllObjects += (_, e) => Guard(() => MarkSelection(e.Document));

            Command.BeginCommand += (_, e) => { _command = e.CommandEnglishName; /* the Tick sees it */ };
            RhinoView.SetActive += (_, e) => _activeView = e.View?.ActiveViewport?.Name ?? "";

            // Adopt the documents already open, including any reopened from last session:
            // "called into existence" then "opened" would be the same file twice.
            Ui.Post(() =>
            {
                // Documents already open are adopted silently; only the board is published
                // afterwards.
                foreach (var doc in RhinoDoc.OpenDocuments())
                    Attach(doc, announce: false);
                PublishBoard(force: true);
            });
        }

        /// <summary>
        /// Exceptions are logged and swallowed so a failure in one handler never propagates back
        /// into Rhino's event dispatch.
        /// </summary>
        private static void Guard(Action work)
        {
            try { work(); }
            catch (Exception e) { Host.Log("event: " + e); }
        }

        private static DocState? Attach(RhinoDoc? doc, bool announce)
        {
            if (doc is null) return null;
            var state = new DocState
            {
                Serial = doc.RuntimeSerialNumber,
                Journal = new Journal(Guid.NewGuid().ToString("N")[..8], 5000),
            };
            // Existing == no revision: every object the journal already holds at adoption
            // is seeded, so it is not mistaken for an edit.
            state.Journal.Seed(LiveIds(doc));
            // Attaching a serial that is already held replaces its state, which starts a new
            // journal session and resets the save count.
            lock (Gate) States[state.Serial] = state;
            if (announce)
                Notifier.Publish("document", state.Serial,
                    new Dictionary<string, object?> { ["state"] = "opened", ["path"] = doc.Path ?? "" });
            PublishBoard(force: true);
            return state;
        }

        private static void Detach(RhinoDoc? doc)
        {
            if (doc is null) return;
            lock (Gate) States.Remove(doc.RuntimeSerialNumber);
            // The closed notice is sent even for a document that was never attached.
            Notifier.Publish("document", doc.RuntimeSerialNumber,
                new Dictionary<string, object?> { ["state"] = "closed", ["path"] = doc.Path ?? "" });
            PublishBoard(force: true);
        }

        private static void OnSaved(RhinoDoc? doc)
        {
            var state = Find(doc);
            // Saves of documents that were never attached are ignored.
            if (state is null) return;
            state.Saves++;
            Notifier.Publish("document", state.Serial,
                new Dictionary<string, object?>
                {
                    ["state"] = "saved", ["path"] = doc!.Path ?? "", ["saves"] = state.Saves,
                });
            PublishBoard(force: true);
        }

        public static DocState? Find(RhinoDoc? doc)
        {
            if (doc is null) return null;
            lock (Gate) return States.TryGetValue(doc.RuntimeSerialNumber, out var s) ? s : null;
        }

        public static DocState? Find(uint serial)
        {
            lock (Gate) return States.TryGetValue(serial, out var s) ? s : null;
        }

        private static void Touch(RhinoDoc? doc, Guid id)
        {
            // Events carrying an empty id are dropped rather than journaled.
            if (id == Guid.Empty) return;                 // the geometry-table resync sweep
            Find(doc)?.Journal.Touch(id);
        }

        private static void TouchTable(RhinoDoc? doc, string table) =>
            Find(doc)?.Journal.TouchTable(table);

        private static void MarkSelection(RhinoDoc? doc)
        {
            var state = Find(doc);
            if (state is not null) state.SelectionDirty = true;
        }

        /// <summary>Picks the document a request names, by runtime serial or by path;
        /// with none named, the only open document.</summary>
        public static RhinoDoc Resolve(Dictionary<string, object?> body)
        {
            var docs = RhinoDoc.OpenDocuments();
            if (body.TryGetValue("document", out var named) && named is not null)
            {
                // A number is matched as a runtime serial and a string as a path. Any other type
                // finds nothing and falls through to the not-open error.
                RhinoDoc? hit = named is double d
                    ? docs.FirstOrDefault(x => x.RuntimeSerialNumber == (uint)d)      // wires carry JSON doubles
                    : named is string s ? docs.FirstOrDefault(x => SamePath(x.Path, s))
                    : null;
                // Not open is a FACT — the file may exist and simply not be loaded.
                return hit ?? throw new BridgeError(404, "no_document", "That document is not open in Rhino.");
            }
            // With nothing named, one open document is picked implicitly. Zero is reported as not
            // found, and several must be disambiguated by the caller.
            if (docs.Length == 1) return docs[0];
            if (docs.Length == 0) throw new BridgeError(404, "no_document", "No document is open in Rhino.");
            throw new BridgeError(400, "document_required",
                "Several documents are open: name one.");
        }

        /// <summary>
        /// Slashes are normalised and case is ignored, so C:\a\b.3dm matches c:/A/b.3dm. A document
        /// with no path never matches a named path.
        /// </summary>
        private static bool SamePath(string? a, string b) =>
            !string.IsNullOrEmpty(a)
            && string.Equals(a!.Replace('\\', '/'), b.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);

        public static IEnumerable<RhinoObject> LiveObjects(RhinoDoc doc)
        {
            // Hidden, locked, reference objects and lights count as live. Deleted objects and
            // objects inside block definitions do not.
            var settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true, HiddenObjects = true, LockedObjects = true,
                DeletedObjects = false, ActiveObjects = true, IdefObjects = false,
                ReferenceObjects = true, IncludeLights = true,
            };
            return doc.Objects.GetObjectList(settings);
        }

        public static IEnumerable<Guid> LiveIds(RhinoDoc doc) => LiveObjects(doc).Select(o => o.Id);

        public static bool Exists(RhinoDoc doc, Guid id)
        {
            var o = doc.Objects.FindId(id);
            // Deleted objects and block-definition geometry count as gone, matching what
            // LiveObjects enumerates.
            return o is not null && !o.IsDeleted && !o.Attributes.IsInstanceDefinitionObject;
        }

        // Read off Rhino's own inCommand() — agents watch for RHINO-level silence, not the daemon's.
        public static (int Depth, string Prompt, bool Dialog) CommandState()
        {
            var depth = RhinoApp.InCommand();
            var prompt = depth > 0 ? RhinoApp.CommandPrompt ?? "" : "";   // may hand back NULL
            // Dialog is true only inside a command whose prompt is empty. An empty prompt outside
            // a command is plain idle.
            return (depth, prompt, depth > 0 && prompt.Length == 0);      // in a command, empty prompt = parked on a dialog (IMAGE, EXPORT)
        }

        /// <summary>
        /// Drain one document's journal into a topology-filtered change set: only ids that still EXIST
        /// count as changed — an id that churned away is the command making and replacing objects
        /// (MIRROR), invisible in /document, and surviving ids cover it. SSE and /changes/drain share it.
        /// </summary>
        public static ChangeSet? Flush(RhinoDoc doc, DocState state, string source)
        {
            var editor = state.Editor;
            // When an editor is set it overrides the source, and its two parts fill the editor
            // fields. Otherwise those fields are null.
            var set = state.Journal.Flush(id => Exists(doc, id), editor.HasValue ? "editor" : source,
                editor?.label, editor?.key, UnixNow());
            if (set is null) return null;
            var wire = set.ToWire(EventIdCap);
            // With a set of 2500 ids the reply names the first 2000 and ids_capped is true. With
            // exactly 2000 it is false.
            wire["ids_capped"] = set.Size > EventIdCap;     // ids are only the first 2000 — fetch the ring, not the id
            Notifier.Publish("doc-changed", state.Serial, wire);
            PublishBoard(force: true);
            return set;
        }

        /// <summary>
        /// Seconds since the Unix epoch as a fraction, e.g. 1.5 means 1970-01-01 00:00:01.5 UTC.
        /// </summary>
        public static double UnixNow() => (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

        /// <summary>
        /// Rhino's idle event — velrinex's render heartbeat. No timer thread, nothing
        /// to misfire against the RhinoCommon single-thread contract.
        /// </summary>
        public static void Tick()
        {
            var (depth, prompt, dialog) = CommandState();
            if (depth == 0)
            {
                List<DocState> states;
                // Copied under the lock so Flush and the publishes run without holding Gate. An
                // Attach or Detach during the loop then cannot disturb the enumeration.
                lock (Gate) states = States.Values.ToList();
                foreach (var state in states)
                {
                    var doc = RhinoDoc.FromRuntimeSerialNumber(state.Serial);
                    // The state can outlive its document until CloseDocument is handled; such
                    // states are skipped.
                    if (doc is null) continue;
                    // Journals flush only when no command is running, so everything one command
                    // creates and replaces lands in a single change set. A document with an editor
                    // set is never flushed here.
                    if (state.Journal.Dirty && state.Editor is null) Flush(doc, state, "rhino");
                    if (state.SelectionDirty) PublishSelection(doc, state);
                }
            }

            // Change only — a watcher needs transitions.
            if (depth != _lastDepth || prompt != _lastPrompt)
            {
                _lastDepth = depth; _lastPrompt = prompt;
                Notifier.Publish("command", null, new()
                {
                    ["active"] = depth > 0, ["depth"] = depth,
                    ["name"] = depth > 0 ? _command : null,
                    ["prompt"] = prompt, ["dialog"] = dialog,
                });
                PublishBoard(force: true);
            }

            PublishBoard(force: false);
        }

        private static void PublishSelection(RhinoDoc doc, DocState state)
        {
            // Cleared before the read, so a selection event raised while publishing marks the
            // document dirty again for the next Tick.
            state.SelectionDirty = false;
            // One id past the cap is fetched only to learn whether the cap was hit: 2001 selected
            // gives 2000 ids and truncated true, while exactly 2000 gives 2000 ids and truncated
            // false.
            var ids = doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).Take(SelectionCap + 1).ToList();
            var truncated = ids.Count > SelectionCap;
            if (truncated) ids.RemoveAt(SelectionCap);
            Notifier.Publish("selection", state.Serial, new()
            {
                ["seq"] = ++state.SelectionSeq, ["ids"] = ids, ["truncated"] = truncated,
            });
        }

        public static void PublishBoard(bool force)
        {
            var now = DateTime.UtcNow;
            // Forced calls always rebuild. Unforced calls from Tick rebuild at most once per
            // BoardRefreshSeconds, so the board is never older than about a second while Rhino
            // idles.
            if (!force && (now - _boardAt).TotalSeconds < BoardRefreshSeconds) return;
            _boardAt = now;

            var docs = new List<object?>();
            var active = RhinoDoc.ActiveDoc;
            foreach (var doc in RhinoDoc.OpenDocuments())
            {
                // Documents that were never attached have no state and are left off the board.
                if (Find(doc) is not { } state) continue;
                docs.Add(new Dictionary<string, object?>
                {
                    ["serial"] = doc.RuntimeSerialNumber,
                    ["path"] = doc.Path ?? "",
                    ["title"] = doc.Name ?? "",
                    ["units"] = doc.ModelUnitSystem.ToString(),
                    ["revision"] = state.Journal.Revision,
                    ["counter"] = state.Journal.Counter,   // monotone edit tick — what "what changed since my snapshot" diffs against
                    ["session"] = state.Journal.Session,   // who minted the counter, so the diff knows when its base is dead
                    ["saves"] = state.Saves,
                    ["modified"] = doc.Modified,
                    ["active"] = (active is not null && active.RuntimeSerialNumber == doc.RuntimeSerialNumber),
                });
            }
            var (depth, prompt, dialog) = CommandState();
            // The whole dictionary is built first and then swapped in through the volatile field.
            // A poller reading Board gets either the old picture or the new one, never a
            // half-filled one.
            _board = new Dictionary<string, object>
            {
                ["documents"] = docs,
                ["command"] = new Dictionary<string, object?> { ["active"] = depth > 0, ["depth"] = depth,
                    ["name"] = depth > 0 ? _command : null, ["prompt"] = prompt, ["dialog"] = dialog },
                ["active_view"] = _activeView,
                ["rhino_version"] = RhinoApp.Version.ToString(),
                ["at"] = UnixNow(),
            };
        }
    }
}
