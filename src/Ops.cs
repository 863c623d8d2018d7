/*
 * Applies a batch of edit operations from the write endpoint to a Rhino document and answers with
 * a reply that is remembered by key. Apply first checks the replay cache, then refuses while a
 * command or dialog is active, then checks the request's expectations against the document's
 * journal. It runs each operation through Run inside one undo record. Run picks a handler by the
 * "op" string and hands names it does not know to Panels.Run. Handlers resolve their targets with
 * Targets or LayerIndex, change the document through its object and layer tables, and return a
 * result dictionary that Apply tags. A failure stops the batch, undoes the record and rethrows; a
 * success flushes the journal as an editor change and caches the reply under the key and the hash
 * of the operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using NorraVia.Core;

namespace NorraVia.Bridge;

/// Everything the write endpoint does to a Rhino document, one request at a time.
///
/// Every operation here that can put work in the undo stack does so inside one undo
/// record, so a single Cmd+Z takes back the whole edit. The (key, hash) keyed reply
/// cache keeps a retried request and the model's repair retry from applying twice.
internal static class Ops
{
    /// <summary>
    /// Upper bound on cached replies. Remember evicts the oldest stored keys in insertion order
    /// once the queue passes this count, so storing the 1001st key drops the first.
    /// </summary>
    const int RememberedKeys = 1000;

    /// <summary>
    /// Guards Entries and Order together, so the dictionary and the eviction queue always change as
    /// one step.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Reply cache by request key. Each entry keeps the hash of the operations it was made for, so
    /// Replay can tell a plain retry from a key reused for other work.
    /// </summary>
    static readonly Dictionary<string, Entry> Entries = new();
    /// <summary>
    /// Keys in the order they were stored, which is the order in which Entries is trimmed.
    /// </summary>
    static readonly Queue<string> Order = new();

    /// <summary>
    /// One cached reply: the hash of the operations and the reply dictionary itself, which Replay
    /// hands back as the same instance.
    /// </summary>
    sealed class Entry
    {
        public string Hash;
        public Dictionary<string, object> Result;
    }

    /// A reply already sent for this key, so a retry does not apply it twice.
    public static Dictionary<string, object> Lookup(string key)
    {
        // Unlike Replay, this compares no hash and answers for the key alone; null means nothing
        // is remembered under it.
        lock (Gate) return Entries.TryGetValue(key, out var entry) ? entry.Result : null;
    }

    /// A remembered reply. A key reused for different work is an error, so the
    /// operations are checked before the result is handed back.
    public static Dictionary<string, object> Replay(string key, string hash)
    {
        lock (Gate)
        {
            // A key never stored, or one already evicted, gives null, and Apply goes on to run the
            // operations.
            if (!Entries.TryGetValue(key, out var entry)) return null;
            // The hash is compared as a hex string, so any difference in the serialised operations
            // text counts as different work and gets a 409.
            if (entry.Hash != hash)
                throw new BridgeError(409, "key_reused",
                    "This key was used for different operations.");
            return entry.Result;
        }
    }

    /// <summary>
    /// Called only after a successful batch in Apply, so a failed batch is never cached and a retry
    /// of it runs again.
    /// </summary>
    static void Remember(string key, string hash, Dictionary<string, object> result)
    {
        lock (Gate)
        {
            // Indexer assignment replaces any entry already under the key instead of throwing as
            // Add would.
            Entries[key] = new Entry { Hash = hash, Result = result };
            Order.Enqueue(key);
            while (Order.Count > RememberedKeys) Entries.Remove(Order.Dequeue());
        }
    }

    /// <summary>
    /// Serialises the operations to JSON, hashes the UTF-8 bytes with SHA-1 and renders the 20
    /// bytes as 40 upper-case hex digits. BitConverter gives "AB-CD-…", so the dashes are stripped.
    /// The value only identifies work for the replay cache.
    /// </summary>
    public static string HashOf(object operations) =>
        BitConverter.ToString(SHA1.HashData(Encoding.UTF8.GetBytes(Json.Write(operations)))
            ).Replace("-", "");

    /// Refuse a write while Rhino is busy, the same as the read endpoints do.
    public static void RefuseWhileBusy()
    {
        // CommandState gives the command nesting depth, the active prompt and whether a modal
        // dialog is up; a depth of 0 means Rhino is idle and the write may go ahead.
        var (depth, prompt, modal) = Documents.CommandState();
        if (depth == 0) return;
        // A dialog is reported as 503, a running command as 409 carrying the command-line prompt
        // text in the error's extra fields.
        if (modal) throw new BridgeError(503, "dialog", "Rhino is showing a dialog.");
        throw new BridgeError(409, "command_running", "A command is running in Rhino.",
            new() { ["prompt"] = prompt });
    }

    /// <summary>
    /// Runs one write request whose body carries "key" and "operations", and optionally "label" and
    /// "expected". Returns the cached reply or a fresh one. Every refusal is a thrown BridgeError,
    /// and after a failed batch the document has been rolled back by undo.
    /// </summary>
    public static Dictionary<string, object> Apply(RhinoDoc doc, Dictionary<string, object> body)
    {
        var key = JsonFields.NeedStr(body, "key");
        var operations = JsonFields.Items(body, "operations")
            ?? throw BridgeError.BadRequest("Missing \"operations\"");
        // The hash is taken, and the cache consulted, before the busy and staleness checks, so a
        // retry of an edit that already succeeded is answered even while Rhino is busy or the
        // document has moved on.
        var hash = HashOf(operations);

        var replay = Replay(key, hash);
        if (replay != null) return replay;

        RefuseWhileBusy();
        var state = Documents.Find(doc)
            ?? throw new BridgeError(404, "no_document", "That document is not ready.");
        // An undo record already open means another change is being recorded; this batch needs its
        // own record so that one undo removes it alone.
        if (doc.UndoRecordingIsActive)
            throw new BridgeError(503, "busy", "Rhino is recording another change.");

        // Every element must be a JSON object. ToList forces the whole Select, so a bad element is
        // refused before anything in the document changes.
        var ops = operations.Select(o => o as Dictionary<string, object>
            ?? throw BridgeError.BadRequest("An operation must be an object")).ToList();
        // Staleness is checked before the flush and before the undo record opens, so a stale
        // request leaves nothing behind.
        CheckStale(doc, state, body, ops);

        // Pending journal changes are flushed with the source "rhino" before editing starts, so
        // the "editor" flush after the batch holds only what these operations changed.
        Documents.Flush(doc, state, "rhino");
        var label = JsonFields.Str(body, "label", "Velrinex edit");
        // Editor marks the key and label of the edit in progress on the shared document state. It
        // is set back to null on both the failure and success paths.
        state.Editor = (key, label);
        // One undo record spans every operation in the batch, so a single undo reverses all of
        // them together.
        var record = doc.BeginUndoRecord("Velrinex: " + label);
        var results = new List<object>();
        BridgeError failure = null;
        try
        {
            // Operations run in request order. The first one that throws ends the loop, and the
            // operations after it never run.
            for (int i = 0; i < ops.Count; i++)
            {
                var result = Run(doc, ops[i]);
                // Each result is tagged with its position and op name, so the reply's results line
                // up one to one with the request's operations.
                result["index"] = i;
                result["op"] = JsonFields.Str(ops[i], "op");
                results.Add(result);
            }
        }
        catch (BridgeError error) { failure = error; }
        catch (Exception error)
        {
            // Any exception that is not a BridgeError, from Rhino or from a bad cast or lookup, is
            // logged in full and becomes a 422 that carries only its message.
            Host.Log("op failed: " + error);
            failure = new BridgeError(422, "rejected", error.Message);
        }
        // The record is closed on both paths, before the failure branch, so the undo there acts on
        // this whole finished record.
        doc.EndUndoRecord(record);

        if (failure != null)
        {
            // When at least one operation ran, or the failing one changed something before it
            // failed, a single undo takes back the whole record. Otherwise the record is empty
            // and nothing is undone.
            if (results.Count > 0 || state.Journal.Dirty) UndoRoute.Run(doc, false);
            // Editor is cleared and the rollback is flushed as Rhino's change before the error is
            // rethrown. No reply is remembered, so a retry with the same key runs again from
            // scratch.
            state.Editor = null;
            Documents.Flush(doc, state, "rhino");
            throw failure;
        }

        // The views are redrawn only on success. The editor flush collects the changes these
        // operations made, and they go into the reply.
        doc.Views.Redraw();
        var changes = Documents.Flush(doc, state, "editor");
        state.Editor = null;

        // The reply carries the journal's session-scoped revision and counter after this edit; a
        // later request can send the counter back in "expected" for CheckStale.
        var reply = new Dictionary<string, object>
        {
            ["status"] = "applied",
            ["key"] = key,
            ["results"] = results,
            ["revision"] = state.Journal.Revision,
            ["counter"] = state.Journal.Counter,
            ["changes"] = changes?.ToWire(int.MaxValue),
        };
        // Cached only now, after the edit is applied, so a retry with the same key and operations
        // gets this same reply instead of a second edit.
        Remember(key, hash, reply);
        return reply;
    }

    /// The model reads a document and edits it a few seconds later; the edit is refused
    /// rather than applied when the document changed underneath it. The caller sends
    /// the session and counter its reads carried.
    static void CheckStale(RhinoDoc doc, DocState state,
        Dictionary<string, object> body, List<Dictionary<string, object>> operations)
    {
        // A request with no "expected" map is not checked at all.
        var expected = JsonFields.Map(body, "expected");
        if (expected is null) return;

        var session = JsonFields.Str(expected, "session");
        // A different session means the document was reopened, so counters from the old session
        // say nothing. A request without a session skips this check.
        if (session != null && session != state.Journal.Session)
            throw new BridgeError(409, "stale", "The document was reopened since this was read.");
        // With no counter, only the session is checked.
        if (!JsonFields.Has(expected, "counter")) return;

        // Only the objects these operations act on matter: an edit elsewhere does not
        // make this one stale, so the journal is asked only about them.
        var ids = operations.SelectMany(o => JsonFields.Ids(o, "ids") ?? new List<Guid>())
            .Distinct().ToList();
        // Operations that name no "ids" never go stale this way; the layer operations name "id" or
        // "targets", and create names none.
        if (ids.Count == 0) return;

        // ChangedSince gives null when it cannot answer for that counter, and otherwise the subset
        // of ids changed after it. For example, counter 40 with ids A and B, where B changed at
        // 42, gives [B] and a 409 listing B.
        var changed = state.Journal.ChangedSince(
            (long)JsonFields.Num(expected, "counter", 0), ids);
        if (changed == null)
            throw new BridgeError(409, "stale", "Too much changed since this was read.");
        if (changed.Count > 0)
            throw new BridgeError(409, "stale", "Changed in Rhino since this was read.",
                new() { ["ids"] = changed.ToList() });
    }

    /// <summary>
    /// Picks the handler for one operation by its "op" string. Each handler returns a fresh result
    /// dictionary, which Apply then tags with index and op.
    /// </summary>
    static Dictionary<string, object> Run(RhinoDoc doc, Dictionary<string, object> op)
    {
        // A missing "op" throws here, inside Apply's try, so it rolls back the batch like any
        // other failure.
        var name = JsonFields.NeedStr(op, "op");
        switch (name)
        {
            case "rh.transform":
                return Transforms(doc, op);
            case "rh.delete":
                return Delete(doc, op);
            case "rh.attributes":
                return Attributes(doc, op);
            case "rh.visibility":
                return Visibility(doc, op);
            case "rh.usertext":
                return UserText(doc, op);
            case "rh.create":
                return Create(doc, op);
            case "rh.group":
                return Group(doc, op);
            case "rh.ungroup":
                return Ungroup(doc, op);
            case "rh.layer.create":
                return LayerCreate(doc, op);
            case "rh.layer.update":
                return LayerUpdate(doc, op);
            case "rh.layer.delete":
                return LayerDelete(doc, op);
            case "rh.layer.duplicate":
                return LayerDuplicate(doc, op);
            case "rh.layer.one_on":
                return LayerOneOn(doc, op);
            case "rh.layer.all_on":
                return LayerAllOn(doc);
            case "rh.layer.move":
                return LayerMove(doc, op);
            case "rh.layer.match":
                return LayerMatch(doc, op);
            case "rh.copy_to_layer":
                return CopyToLayer(doc, op);
            case "rh.match":
                return Match(doc, op);
            case "rh.render_mesh":
                return RenderMesh(doc, op);
            // A null from Panels.Run means no handler took the name, and it is reported as a 422
            // "unsupported".
            default:
                // Per-panel operations live in Panels.
                return Panels.Run(doc, name, op)
                    ?? throw new BridgeError(422, "unsupported", "Unknown operation " + name);
        }
    }

    // Every operation names the objects it acts on. A name Rhino does not have is the
    // model's mistake and is said so, rather than being quietly left out.
    static List<Guid> Targets(RhinoDoc doc, Dictionary<string, object> op)
    {
        // Every id is checked before any is returned, so an operation naming one unknown id fails
        // before it touches any object.
        var ids = JsonFields.Ids(op, "ids");
        if (ids == null || ids.Count == 0)
            throw BridgeError.BadRequest("Missing \"ids\"");
        foreach (var id in ids)
            if (!Documents.Exists(doc, id))
                throw new BridgeError(404, "not_found",
                    "Object " + id + " is not in the document.");
        return ids;
    }

    /// <summary>
    /// The common result shape: "ids" lists the objects acted on and "created" lists new ids, an
    /// empty list when there are none.
    /// </summary>
    static Dictionary<string, object> Done(IEnumerable<Guid> ids, IEnumerable<Guid> created = null) =>
        new() { ["ids"] = ids.ToList(), ["created"] = created?.ToList() ?? new List<Guid>() };

    /// Transform the objects by a 4x4 matrix given row by row. The change reaches the
    /// document when its events run, like every mutation the bridge makes.
    static Dictionary<string, object> Transforms(RhinoDoc doc, Dictionary<string, object> op)
    {
        var ids = Targets(doc, op);
        // Sixteen numbers in row-major order fill row r, column c from values[r*4+c]. A move by 5
        // along x is sent as 1,0,0,5, 0,1,0,0, 0,0,1,0, 0,0,0,1.
        var values = JsonFields.Numbers(op, "matrix", 16)
            ?? throw BridgeError.BadRequest("Missing \"matrix\"");
        var matrix = new Transform();
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++) matrix[r, c] = values[r * 4 + c];
        // An invalid matrix is refused before any object moves.
        if (!matrix.IsValid) throw BridgeError.BadRequest("That matrix is not a valid transform");

        // With "copy", the originals stay and transformed duplicates are added. Without it, the
        // third argument tells Rhino to delete each original, so the object is replaced in place.
        bool copy = JsonFields.Flag(op, "copy", false);
        var made = new List<Guid>();
        foreach (var id in ids)
        {
            // Guid.Empty is Rhino's refusal. Objects earlier in the list have already moved by
            // then, and Apply's undo reverses them.
            var result = doc.Objects.Transform(id, matrix, !copy);
            if (result == Guid.Empty)
                throw new BridgeError(422, "rejected",
                    "Rhino refused to transform " + id + ". It may be locked.");
            // Only copies count as created; an in-place transform reports just the ids it acted
            // on.
            if (copy) made.Add(result);
        }
        return Done(ids, made);
    }

    static Dictionary<string, object> Delete(RhinoDoc doc, Dictionary<string, object> op)
    {
        // The true argument is Rhino's quiet flag. A refusal stops the batch with earlier ids
        // already deleted, and Apply's undo restores them.
        var ids = Targets(doc, op);
        foreach (var id in ids)
            if (!doc.Objects.Delete(id, true))
                throw new BridgeError(422, "rejected",
                    "Rhino refused to delete " + id + ". It may be locked.");
        return Done(ids);
    }

    /// The Layer and Object panels' core operation. Only the keys given are changed,
    /// so an object given only "layer" changes layer and nothing else. The change
    /// reaches the document when its ModifyAttributes event runs, then the front end.
    static Dictionary<string, object> Attributes(RhinoDoc doc, Dictionary<string, object> op)
    {
        var ids = Targets(doc, op);
        // The "set" map names the attribute keys to change; a key left out keeps the object's
        // current value.
        var set = JsonFields.Map(op, "set")
            ?? throw BridgeError.BadRequest("Missing \"set\"");
        foreach (var id in ids)
        {
            // The object's attributes are copied and the copy is edited; nothing reaches the
            // object until ModifyAttributes commits the copy.
            var attributes = doc.Objects.FindId(id).Attributes.Duplicate();
            // A present "name" whose value gives no string becomes the empty name, which clears
            // it.
            if (set.ContainsKey("name")) attributes.Name = JsonFields.Str(set, "name", "");
            if (JsonFields.Has(set, "layer"))
                attributes.LayerIndex = LayerIndex(doc, JsonFields.NeedStr(set, "layer"));
            // Three numbers set the object colour and make the object the colour source; for
            // example [255, 0, 0] gives red. A present "color" that is not three numbers, such as
            // null, hands colour back to the layer.
            if (set.ContainsKey("color"))
            {
                var color = JsonFields.Numbers(set, "color", 3);
                if (color is null)
                    attributes.ColorSource = ObjectColorSource.ColorFromLayer;
                else
                {
                    attributes.ColorSource = ObjectColorSource.ColorFromObject;
                    // FromArgb takes each component from 0 to 255 and throws outside that range,
                    // which Apply reports as a 422.
                    attributes.ObjectColor = System.Drawing.Color.FromArgb(
                        (int)color[0], (int)color[1], (int)color[2]);
                }
            }
            if (JsonFields.Has(set, "material"))
            {
                // A negative index means the layer's material. An index of 0 or above picks that
                // entry of the document's material table, with the object as the material source.
                attributes.MaterialIndex = (int)JsonFields.NeedNum(set, "material");
                attributes.MaterialSource = attributes.MaterialIndex < 0
                    ? ObjectMaterialSource.MaterialFromLayer
                    : ObjectMaterialSource.MaterialFromObject;
            }
            // The remaining panel keys run after these, so for example a "color_source" in the
            // same set overrides the source that "color" just chose.
            SetPanelAttributes(doc, attributes, set);
            // The true argument is the quiet flag. A refusal stops the batch after earlier ids
            // were already changed, and Apply's undo reverts them.
            if (!doc.Objects.ModifyAttributes(id, attributes, true))
                throw new BridgeError(422, "rejected",
                    "Rhino refused to change " + id + ".");
        }
        return Done(ids);
    }

    /// The remainder of what the Object panel sets. Each key only moves what it names,
    /// the same rule the Layer panel's LayerUpdate keeps. Enum spellings are Reads',
    /// so they cannot disagree.
    static void SetPanelAttributes(RhinoDoc doc, ObjectAttributes attributes,
        Dictionary<string, object> set)
    {
        // Source names index Reads' dictionaries. A name not in them throws KeyNotFoundException,
        // which Apply turns into a 422.
        if (JsonFields.Has(set, "color_source"))
            attributes.ColorSource = Reads.ColorSources[JsonFields.NeedStr(set, "color_source")];
        // A null "display_mode" removes the override. A string must parse as a Guid that names an
        // existing display mode, or the request gets a not-found error.
        if (set.ContainsKey("display_mode"))
        {
            var uuid = JsonFields.Str(set, "display_mode");
            if (uuid == null)
                attributes.RemoveDisplayModeOverride();
            else
            {
                var mode = Guid.TryParse(uuid, out var id)
                    ? Rhino.Display.DisplayModeDescription.GetDisplayMode(id) : null;
                attributes.SetDisplayModeOverride(mode
                    ?? throw BridgeError.NotFound("No such display mode"));
            }
        }
        if (JsonFields.Has(set, "linetype_source"))
            attributes.LinetypeSource = Reads.LinetypeSources[JsonFields.NeedStr(set, "linetype_source")];
        if (JsonFields.Has(set, "linetype"))
        {
            // An explicit linetype index also forces the object as the linetype source, overriding
            // "linetype_source" given in the same set.
            attributes.LinetypeIndex = (int)JsonFields.NeedNum(set, "linetype");
            attributes.LinetypeSource = ObjectLinetypeSource.LinetypeFromObject;
        }
        if (JsonFields.Has(set, "linetype_name"))
        {
            // Handled after "linetype", so when both are sent the named linetype wins.
            attributes.LinetypeIndex = LinetypeNamed(doc, JsonFields.NeedStr(set, "linetype_name"));
            attributes.LinetypeSource = ObjectLinetypeSource.LinetypeFromObject;
        }
        if (JsonFields.Has(set, "linetype_scale"))
            attributes.LinetypePatternScale = JsonFields.NeedNum(set, "linetype_scale");
        if (JsonFields.Has(set, "plot_color_source"))
            attributes.PlotColorSource = Reads.PlotColorSources[JsonFields.NeedStr(set, "plot_color_source")];
        // Numbers gives null when "plot_color" is absent or not three numbers, so only a full
        // colour changes it. A full colour also makes the object the plot colour source,
        // overriding "plot_color_source".
        var plotColor = JsonFields.Numbers(set, "plot_color", 3);
        if (plotColor != null)
        {
            attributes.PlotColorSource = ObjectPlotColorSource.PlotColorFromObject;
            attributes.PlotColor = System.Drawing.Color.FromArgb((int)plotColor[0],
                (int)plotColor[1], (int)plotColor[2]);
        }
        if (JsonFields.Has(set, "plot_weight_source"))
            attributes.PlotWeightSource = Reads.PlotWeightSources[JsonFields.NeedStr(set, "plot_weight_source")];
        // A plot weight likewise takes over the weight source, whatever "plot_weight_source" said.
        if (JsonFields.Has(set, "plot_weight"))
        {
            attributes.PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject;
            attributes.PlotWeight = JsonFields.NeedNum(set, "plot_weight");
        }
        if (JsonFields.Has(set, "section_source"))
            attributes.SectionAttributesSource =
                Reads.SectionSources[JsonFields.NeedStr(set, "section_source")];
        // As with "name", a present "url" that gives no string clears the URL to empty.
        if (set.ContainsKey("url")) attributes.Url = JsonFields.Str(set, "url", "");
        if (JsonFields.Has(set, "casts_shadows"))
            attributes.CastsShadows = JsonFields.Flag(set, "casts_shadows", false);
        if (JsonFields.Has(set, "receives_shadows"))
            attributes.ReceivesShadows = JsonFields.Flag(set, "receives_shadows", false);
        if (JsonFields.Has(set, "wire_density"))
            attributes.WireDensity = (int)JsonFields.NeedNum(set, "wire_density");
        // Applied after the "material" key in Attributes, so it can override the source that a
        // material index chose. "render_material" below runs later still and sets the object as
        // the source again.
        if (JsonFields.Has(set, "material_source"))
            attributes.MaterialSource = Reads.MaterialSources[JsonFields.NeedStr(set, "material_source")];
        if (JsonFields.Has(set, "render_material"))
        {
            // The render material is looked up by its Guid among the document's render materials.
            // A malformed id is a bad request, and an unknown one is a 404.
            if (!Guid.TryParse(JsonFields.NeedStr(set, "render_material"), out var id))
                throw BridgeError.BadRequest("Bad material id");
            attributes.RenderMaterial =
                doc.RenderMaterials.FirstOrDefault(m => m.Id == id)
                ?? throw new BridgeError(404, "not_found", "That material is not in the document.");
            attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
        }
    }

    /// An indexed linetype named in plain terms, loading Rhino's defaults when a name is
    /// not there yet, because the set a document starts with is only a subset of them.
    static int LinetypeNamed(RhinoDoc doc, string name)
    {
        // Find gives a negative index when the name is not in the table.
        int index = doc.Linetypes.Find(name);
        if (index >= 0) return index;
        // The defaults are loaded only after a miss, and the name is then looked up once more. A
        // name that is not among the defaults either gets a 404.
        doc.Linetypes.LoadDefaultLinetypes();
        index = doc.Linetypes.Find(name);
        return index >= 0 ? index
            : throw new BridgeError(404, "not_found", "No linetype by that name.");
    }

    /// Match Properties: copy what the Object panel's gear menu matches from a source
    /// object onto the targets. "all" copies the whole set; "material" copies only the
    /// material source and index.
    static Dictionary<string, object> Match(RhinoDoc doc, Dictionary<string, object> op)
    {
        var ids = Targets(doc, op);
        // Guid.Parse throws on a malformed source id, which Apply reports as a 422; a well-formed
        // id that finds no object is a not-found error.
        var source = doc.Objects.FindId(Guid.Parse(JsonFields.NeedStr(op, "source")))?.Attributes
            ?? throw BridgeError.NotFound("That object is not in the document");
        // Any "what" other than "material", or none at all, copies the full set.
        bool materialOnly = JsonFields.Str(op, "what", "all") == "material";
        foreach (var id in ids)
        {
            var attributes = doc.Objects.FindId(id).Attributes.Duplicate();
            // The material source and index are copied in both modes.
            attributes.MaterialSource = source.MaterialSource;
            attributes.MaterialIndex = source.MaterialIndex;
            if (!materialOnly)
            {
                // Name, user text, group membership and display mode are not in this list, so each
                // target keeps its own.
                attributes.LayerIndex = source.LayerIndex;
                attributes.ColorSource = source.ColorSource;
                attributes.ObjectColor = source.ObjectColor;
                attributes.LinetypeSource = source.LinetypeSource;
                attributes.LinetypeIndex = source.LinetypeIndex;
                attributes.LinetypePatternScale = source.LinetypePatternScale;
                attributes.PlotColorSource = source.PlotColorSource;
                attributes.PlotColor = source.PlotColor;
                attributes.PlotWeightSource = source.PlotWeightSource;
                attributes.PlotWeight = source.PlotWeight;
                attributes.CastsShadows = source.CastsShadows;
                attributes.ReceivesShadows = source.ReceivesShadows;
                attributes.WireDensity = source.WireDensity;
            }
            // Each target is committed in turn; a refusal part way through leaves earlier targets
            // changed until Apply's undo reverts them.
            if (!doc.Objects.ModifyAttributes(id, attributes, true))
                throw new BridgeError(422, "rejected",
                    "Rhino refused to change " + id + ".");
        }
        return Done(ids);
    }

    /// Mesh Object Mode: ordinary or custom render mesh.
    static Dictionary<string, object> RenderMesh(RhinoDoc doc, Dictionary<string, object> op)
    {
        var ids = Targets(doc, op);
        // With "custom" off, null is passed, which gives the object its ordinary render mesh. With
        // it on, the document's current meshing parameters become the object's own.
        bool custom = JsonFields.Flag(op, "custom", false);
        foreach (var id in ids)
            if (!doc.Objects.FindId(id).SetRenderMeshParameters(
                custom ? doc.GetCurrentMeshingParameters() : null))
                throw new BridgeError(422, "rejected",
                    "Rhino refused to change the render mesh of " + id + ".");
        return Done(ids);
    }

    /// Copy Objects to Layer: duplicates, put on the layer.
    static Dictionary<string, object> CopyToLayer(RhinoDoc doc, Dictionary<string, object> op)
    {
        // The layer is resolved before any duplicate is made, so a bad layer id fails with nothing
        // copied.
        var index = LayerIndex(doc, JsonFields.NeedStr(op, "layer"));
        var made = new List<Guid>();
        foreach (var id in Targets(doc, op))
        {
            // Duplicate first adds a copy on the original's layer, and the second ModifyAttributes
            // moves it, so each copy is two changes inside the same undo record.
            var copy = doc.Objects.Duplicate(id);
            if (copy == Guid.Empty)
                throw new BridgeError(422, "rejected",
                    "Rhino refused to copy " + id + ".");
            var attributes = doc.Objects.FindId(copy).Attributes.Duplicate();
            attributes.LayerIndex = index;
            if (!doc.Objects.ModifyAttributes(copy, attributes, true))
                throw new BridgeError(422, "rejected",
                    "Rhino refused to move the copy of " + id + " to the layer.");
            made.Add(copy);
        }
        // The reply lists only the new copies, under "ids", and not the originals.
        return new() { ["ids"] = made.Select(c => (object)c).ToList() };
    }

    /// The model's layer id, checked to be one this document actually has.
    static int LayerIndex(RhinoDoc doc, string id)
    {
        // A layer is named by its Guid string; anything that does not parse is a bad request.
        if (!Guid.TryParse(id, out var uuid)) throw BridgeError.BadRequest("Bad layer id");
        var layer = doc.Layers.FindId(uuid);
        // IsDeleted is checked as well as null, so a layer marked deleted counts as absent.
        if (layer is null || layer.IsDeleted)
            throw new BridgeError(404, "not_found", "That layer is not in the document.");
        return layer.Index;
    }

    static Dictionary<string, object> Visibility(RhinoDoc doc, Dictionary<string, object> op)
    {
        // These ids are taken as given, without the Targets check, and each change is left to
        // Rhino to accept or refuse.
        var ids = JsonFields.Ids(op, "ids") ?? throw BridgeError.BadRequest("Missing \"ids\"");
        foreach (var id in ids)
        {
            // "hidden" and "locked" are independent. A request may carry either or both, and one
            // carrying neither changes nothing but still returns its ids.
            if (JsonFields.Has(op, "hidden"))
            {
                var ok = JsonFields.Flag(op, "hidden", false)
                    ? doc.Objects.Hide(id, true) : doc.Objects.Show(id, true);
                if (!ok) throw new BridgeError(422, "rejected",
                    "Rhino refused to change the visibility of " + id + ".");
            }
            if (JsonFields.Has(op, "locked"))
            {
                var ok = JsonFields.Flag(op, "locked", false)
                    ? doc.Objects.Lock(id, true) : doc.Objects.Unlock(id, true);
                if (!ok) throw new BridgeError(422, "rejected",
                    "Rhino refused to change the lock of " + id + ".");
            }
        }
        return Done(ids);
    }

    /// Key/value user text. Keys in "set" are written, a value that is not a string as
    /// an empty one; keys in "remove" are deleted.
    static Dictionary<string, object> UserText(RhinoDoc doc, Dictionary<string, object> op)
    {
        var ids = Targets(doc, op);
        var set = JsonFields.Map(op, "set");
        var remove = JsonFields.Items(op, "remove");
        foreach (var id in ids)
        {
            var attributes = doc.Objects.FindId(id).Attributes.Duplicate();
            // Keys in "set" are written before "remove" is applied, so a key named in both ends up
            // removed.
            if (set != null)
                foreach (var pair in set)
                    attributes.SetUserString(pair.Key, pair.Value as string ?? "");
            if (remove != null)
                foreach (var key in remove)
                    attributes.SetUserString(key as string, null);
            if (!doc.Objects.ModifyAttributes(id, attributes, true))
                throw new BridgeError(422, "rejected",
                    "Rhino refused to change " + id + ".");
        }
        return Done(ids);
    }

    static Dictionary<string, object> Group(RhinoDoc doc, Dictionary<string, object> op)
    {
        var ids = Targets(doc, op);
        // Groups.Add gives the new group's index, negative on refusal. The index is added to the
        // result as "group".
        int index = doc.Groups.Add(ids);
        if (index < 0) throw new BridgeError(422, "rejected",
            "Rhino refused to group these objects.");
        var result = Done(ids);
        result["group"] = index;
        return result;
    }

    static Dictionary<string, object> Ungroup(RhinoDoc doc, Dictionary<string, object> op)
    {
        var ids = Targets(doc, op);
        foreach (var id in ids)
        {
            var attributes = doc.Objects.FindId(id).Attributes.Duplicate();
            // Each object leaves every group it belongs to, not only the group it shares with the
            // other ids.
            attributes.RemoveFromAllGroups();
            if (!doc.Objects.ModifyAttributes(id, attributes, true))
                throw new BridgeError(422, "rejected",
                    "Rhino refused to change " + id + ".");
        }
        return Done(ids);
    }

    // ---------------------------------------------------------------- layers

    static Dictionary<string, object> LayerCreate(RhinoDoc doc, Dictionary<string, object> op)
    {
        // NeedStr makes "name" required.
        var layer = new Layer { Name = JsonFields.NeedStr(op, "name") };
        var color = JsonFields.Numbers(op, "color", 3);
        if (color != null)
            layer.Color = System.Drawing.Color.FromArgb(
                (int)color[0], (int)color[1], (int)color[2]);
        var parent = JsonFields.Str(op, "parent");
        // A "parent" that is absent or not a Guid is ignored, and the layer is created at the top
        // level.
        if (JsonFields.Has(op, "parent") && Guid.TryParse(parent, out var parentId))
            layer.ParentLayerId = parentId;
        // Add gives a negative index when Rhino refuses the layer.
        var index = doc.Layers.Add(layer);
        if (index < 0) throw new BridgeError(422, "rejected",
            "Rhino refused that layer. The name may already be in use.");
        // Replies with the new layer's Guid, which is the id the other layer operations take.
        return new() { ["layer"] = doc.Layers[index].Id };
    }

    static Layer FindLayer(RhinoDoc doc, Dictionary<string, object> op)
    {
        // Layer operations name their layer by "id". It goes through LayerIndex, so a deleted or
        // unknown layer is refused.
        var index = LayerIndex(doc, JsonFields.NeedStr(op, "id"));
        return doc.Layers[index];
    }

    /// Only the keys present are changed; CommitChanges is the change's commit.
    static Dictionary<string, object> LayerUpdate(RhinoDoc doc, Dictionary<string, object> op)
    {
        // Properties are set on the table's Layer instance and take effect when CommitChanges runs
        // after every key is handled.
        var layer = FindLayer(doc, op);
        if (JsonFields.Has(op, "name"))
            layer.Name = JsonFields.Str(op, "name");
        var color = JsonFields.Numbers(op, "color", 3);
        if (color != null)
            layer.Color = System.Drawing.Color.FromArgb(
                (int)color[0], (int)color[1], (int)color[2]);
        // "visible" sets the layer's general visibility; "model_visible" and "new_detail_visible"
        // set the model-view and new-detail flags separately.
        if (JsonFields.Has(op, "visible"))
            layer.IsVisible = JsonFields.Flag(op, "visible", false);
        if (JsonFields.Has(op, "locked"))
            layer.IsLocked = JsonFields.Flag(op, "locked", false);
        if (JsonFields.Has(op, "model_visible"))
            layer.ModelIsVisible = JsonFields.Flag(op, "model_visible", false);
        if (JsonFields.Has(op, "new_detail_visible"))
            layer.PerViewportIsVisibleInNewDetails =
                JsonFields.Flag(op, "new_detail_visible", false);
        if (JsonFields.Has(op, "linetype"))
            layer.LinetypeIndex = (int)JsonFields.NeedNum(op, "linetype");
        // Handled after "linetype", so the name wins when both are sent.
        if (JsonFields.Has(op, "linetype_name"))
            layer.LinetypeIndex = LinetypeNamed(doc, JsonFields.NeedStr(op, "linetype_name"));
        // As for objects, only three numbers change the plot colour; an absent or malformed
        // "plot_color" is skipped.
        var plotColor = JsonFields.Numbers(op, "plot_color", 3);
        if (plotColor != null)
            layer.PlotColor = System.Drawing.Color.FromArgb(
                (int)plotColor[0], (int)plotColor[1], (int)plotColor[2]);
        if (JsonFields.Has(op, "plot_weight"))
            layer.PlotWeight = JsonFields.NeedNum(op, "plot_weight");
        // A null "render_material" sets the index to -1, dropping the layer's material. A string
        // must be the Guid of one of the document's render materials.
        if (op.ContainsKey("render_material"))
        {
            var id = JsonFields.Str(op, "render_material");
            if (id is null)
                layer.RenderMaterialIndex = -1;
            else
            {
                if (!Guid.TryParse(id, out var uuid))
                    throw BridgeError.BadRequest("Bad material id");
                layer.RenderMaterial =
                    doc.RenderMaterials.FirstOrDefault(m => m.Id == uuid)
                    ?? throw new BridgeError(404, "not_found", "That material is not in the document.");
            }
        }
        layer.CommitChanges();
        // "current" is applied after the commit, so the layer that becomes current already has its
        // new settings.
        if (JsonFields.Flag(op, "current", false) && !doc.Layers.SetCurrentLayerIndex(layer.Index, true))
            throw new BridgeError(422, "rejected", "Rhino refused to make that layer current.");
        return new() { ["layer"] = layer.Id };
    }

    static Dictionary<string, object> LayerDelete(RhinoDoc doc, Dictionary<string, object> op)
    {
        var layer = FindLayer(doc, op);
        // Quiet: Rhino's confirmation would be a dialog this path cannot answer.
        if (!doc.Layers.Delete(layer.Index, true))
            throw new BridgeError(422, "rejected",
                "Rhino refused to delete that layer. It may be current or hold objects.");
        return new() { ["layer"] = layer.Id };
    }

    static Dictionary<string, object> LayerDuplicate(RhinoDoc doc, Dictionary<string, object> op)
    {
        var layer = FindLayer(doc, op);
        // The second argument copies the layer's objects when "objects" is true; the third asks
        // for the sublayers as well.
        var made = doc.Layers.Duplicate(layer.Index, JsonFields.Flag(op, "objects", false), true);
        if (made is null || made.Length == 0)
            throw new BridgeError(422, "rejected", "Rhino refused to duplicate that layer.");
        // The first index returned is taken as the new copy of the named layer itself.
        return new() { ["layer"] = doc.Layers[made[0]].Id };
    }

    /// The layers that are neither deleted nor referenced.
    static IEnumerable<Layer> Live(RhinoDoc doc) =>
        doc.Layers.Where(l => !l.IsDeleted && !l.IsReference);

    /// Solo turns one layer and its ancestors on and every other layer off.
    static Dictionary<string, object> LayerOneOn(RhinoDoc doc, Dictionary<string, object> op)
    {
        var layer = FindLayer(doc, op);
        // Current as well: anything created afterwards follows the work.
        doc.Layers.SetCurrentLayerIndex(layer.Index, true);

        // keep starts with the chosen layer and gains each ancestor while walking ParentLayerId up
        // to Guid.Empty. For Walls under Building under Site, keep is {Walls, Building, Site}.
        var keep = new HashSet<Guid> { layer.Id };
        for (var up = layer; up.ParentLayerId != Guid.Empty;)
        {
            keep.Add(up.ParentLayerId);
            up = doc.Layers.FindId(up.ParentLayerId);
        }
        // Every live layer, the chosen one included, is set and committed, so the chosen layer's
        // own children are turned off too. ToList takes a snapshot before the table changes.
        foreach (var other in Live(doc).ToList())
        {
            other.IsVisible = keep.Contains(other.Id);
            other.CommitChanges();
        }
        return new() { ["layer"] = layer.Id };
    }

    static Dictionary<string, object> LayerAllOn(RhinoDoc doc)
    {
        // Only live layers that are hidden are touched; each is turned on and committed.
        foreach (var other in Live(doc).Where(l => !l.IsVisible).ToList())
        {
            other.IsVisible = true;
            other.CommitChanges();
        }
        return new() { ["done"] = true };
    }

    /// Move a layer within its siblings or out of its parent. The whole tree's order is
    /// rebuilt with the two siblings swapped and handed to Rhino's Sort.
    static Dictionary<string, object> LayerMove(RhinoDoc doc, Dictionary<string, object> op)
    {
        var layer = FindLayer(doc, op);
        // "out" leaves the parent, "up" moves one place earlier, and any other value moves one
        // place later.
        var direction = JsonFields.NeedStr(op, "direction");

        if (direction == "out")
        {
            // A top-level layer has no parent to leave, so it is returned unchanged.
            if (layer.ParentLayerId == Guid.Empty)
                return new() { ["layer"] = layer.Id };
            var parent = doc.Layers.FindId(layer.ParentLayerId);
            var grand = parent.ParentLayerId;
            // The layer becomes a sibling of its former parent. When that parent is at the top
            // level, grand is Guid.Empty and the layer goes to the top level.
            layer.ParentLayerId = grand;
            layer.CommitChanges();
            // Nothing moves when the target level already holds the name.
            if (doc.Layers.FindId(layer.Id).ParentLayerId != grand)
                throw new BridgeError(422, "rejected",
                    "Rhino refused to move that layer. The name may be in use there.");
            // The layer is re-read by id above to see whether Rhino kept the new parent.
            return new() { ["layer"] = layer.Id };
        }

        // Rhino's sorted list interleaves parents with their children, so the sibling
        // group of any level is rebuilt here from each layer's parent.
        var children = new Dictionary<Guid, List<Layer>>();
        // Deleted layers are dropped. Each parent id maps to its children in sorted order, and
        // Guid.Empty holds the top level.
        foreach (var l in doc.Layers.GetSorted().Select(i => doc.Layers[i])
            .Where(l => !l.IsDeleted))
        {
            if (!children.TryGetValue(l.ParentLayerId, out var list))
                children[l.ParentLayerId] = list = new List<Layer>();
            list.Add(l);
        }
        var siblings = children[layer.ParentLayerId];
        var at = siblings.FindIndex(l => l.Id == layer.Id);
        // For siblings [A, B, C] with B at 1, "up" gives [B, A, C] and "down" gives [A, C, B]. At
        // either end the target falls outside the list, and nothing is sorted.
        var to = direction == "up" ? at - 1 : at + 1;
        if (to >= 0 && to < siblings.Count)
        {
            (siblings[at], siblings[to]) = (siblings[to], siblings[at]);
            var order = new List<int>();
            // A depth-first walk lists each layer followed by its whole subtree, such as A, A's
            // children, then B, rebuilding the full tree order from the changed sibling list.
            void Walk(Guid parent)
            {
                if (!children.TryGetValue(parent, out var list)) return;
                foreach (var l in list) { order.Add(l.Index); Walk(l.Id); }
            }
            Walk(Guid.Empty);
            // Sort takes the full list of layer indices in the new order.
            doc.Layers.Sort(order);
        }
        return new() { ["layer"] = layer.Id };
    }

    /// Match Layer Properties: target layers take the source's colour, linetype, print
    /// colour, print width and material.
    static Dictionary<string, object> LayerMatch(RhinoDoc doc, Dictionary<string, object> op)
    {
        // The source and every target are resolved through LayerIndex. Target Guids are turned
        // back into strings so they pass the same deleted-layer check.
        var source = doc.Layers[LayerIndex(doc, JsonFields.NeedStr(op, "source"))];
        foreach (var id in JsonFields.Ids(op, "targets")
            ?? throw BridgeError.BadRequest("Missing \"targets\""))
        {
            var target = doc.Layers[LayerIndex(doc, id.ToString())];
            // Only these five properties are copied; visibility, lock, name and parent stay the
            // target's own.
            target.Color = source.Color;
            target.LinetypeIndex = source.LinetypeIndex;
            target.PlotColor = source.PlotColor;
            target.PlotWeight = source.PlotWeight;
            target.RenderMaterialIndex = source.RenderMaterialIndex;
            // Each target commits on its own, so an unknown target later in the list stops the
            // operation with earlier targets changed, and Apply's undo reverts them.
            target.CommitChanges();
        }
        return new() { ["layer"] = source.Id };
    }

    // ----------------------------------------------------------------- create

    static Point3d P(Dictionary<string, object> map, string key)
    {
        // A point is exactly three numbers under the key; an absent or malformed value is a bad
        // request naming the key.
        var value = JsonFields.Numbers(map, key, 3)
            ?? throw BridgeError.BadRequest("Missing \"" + key + "\"");
        return new Point3d(value[0], value[1], value[2]);
    }

    /// The plane a planar kind is built on. A model usually wants the world XY plane;
    /// one that wants an oriented circle or ellipse sends "plane" {x, y}.
    static Plane PlaneOf(Dictionary<string, object> op, Point3d origin)
    {
        var spec = JsonFields.Map(op, "plane");
        // Without "plane", the world XY directions are used at the given origin.
        if (spec == null) return new Plane(origin, Vector3d.XAxis, Vector3d.YAxis);
        var x = JsonFields.Numbers(spec, "x", 3) ?? throw BridgeError.BadRequest("Missing plane \"x\"");
        var y = JsonFields.Numbers(spec, "y", 3) ?? throw BridgeError.BadRequest("Missing plane \"y\"");
        // y need not be perpendicular to x, only not parallel to it: Rhino takes x as the x axis
        // and turns y into the perpendicular axis within the plane.
        var plane = new Plane(origin, new Vector3d(x[0], x[1], x[2]), new Vector3d(y[0], y[1], y[2]));
        if (!plane.IsValid) throw BridgeError.BadRequest("That plane is not valid");
        return plane;
    }

    static List<Point3d> Points(Dictionary<string, object> op, int least)
    {
        var items = JsonFields.Items(op, "points")
            ?? throw BridgeError.BadRequest("Missing \"points\"");
        // least is the minimum count: 2 for polylines and curves, 3 for surfaces.
        if (items.Count < least)
            throw BridgeError.BadRequest("At least " + least + " points are needed");
        return items.Select(i =>
        {
            var v = i as List<object>;
            // Each item must be a list whose elements are doubles, and there must be exactly three
            // of them.
            var coordinate = v?.Cast<double>().ToArray();
            if (coordinate is not { Length: 3 })
                throw BridgeError.BadRequest("A point needs three numbers");
            return new Point3d(coordinate[0], coordinate[1], coordinate[2]);
        }).ToList();
    }

    /// Make one object of a named kind and return its id. The same attributes an
    /// untouched object would have, layer included when named.
    static Dictionary<string, object> Create(RhinoDoc doc, Dictionary<string, object> op)
    {
        // The document's default attributes are the starting point, as for an object made by hand;
        // "layer" and "name" then override them.
        var attributes = doc.CreateDefaultAttributes();
        if (JsonFields.Has(op, "layer"))
            attributes.LayerIndex = LayerIndex(doc, JsonFields.NeedStr(op, "layer"));
        if (JsonFields.Has(op, "name"))
            attributes.Name = JsonFields.Str(op, "name");

        var kind = JsonFields.NeedStr(op, "kind");
        // Add gives Guid.Empty for geometry Rhino could not make, which becomes a 422 naming the
        // kind.
        var id = Add(doc, op, kind, attributes);
        if (id == Guid.Empty)
            throw new BridgeError(422, "rejected", "Rhino could not make that " + kind + ".");
        var created = new[] { id };
        // The new id serves both as the acted-on id and as the created id of the result.
        return Done(created, created);
    }

    static Guid Add(RhinoDoc doc, Dictionary<string, object> op, string kind,
        ObjectAttributes attributes)
    {
        var table = doc.Objects;
        switch (kind)
        {
            case "point":
                return table.AddPoint(P(op, "point"), attributes);
            case "line":
                return table.AddLine(new Line(P(op, "from"), P(op, "to")), attributes);
            case "polyline":
            {
                var points = Points(op, 2);
                // "closed" repeats the first point at the end, so [a, b, c] becomes [a, b, c, a].
                if (JsonFields.Flag(op, "closed", false)) points.Add(points[0]);
                return table.AddPolyline(points, attributes);
            }
            case "circle":
            {
                var center = P(op, "center");
                return table.AddCircle(
                    new Circle(PlaneOf(op, center), JsonFields.NeedNum(op, "radius")), attributes);
            }
            case "arc":
            {
                // An arc through three points; collinear or coincident points make an invalid arc,
                // which is refused before anything is added.
                var arc = new Arc(P(op, "start"), P(op, "through"), P(op, "end"));
                if (!arc.IsValid)
                    throw new BridgeError(422, "rejected", "Those three points make no arc.");
                return table.AddArc(arc, attributes);
            }
            case "ellipse":
            {
                var center = P(op, "center");
                return table.AddEllipse(new Ellipse(PlaneOf(op, center),
                    JsonFields.NeedNum(op, "radius_x"), JsonFields.NeedNum(op, "radius_y")), attributes);
            }
            case "curve":
            {
                var points = Points(op, 2);
                // The degree defaults to 3. A control-point curve is held to at most the point
                // count minus one, so two points with degree 3 give a degree-1 line; an
                // interpolated curve takes the degree as given.
                int degree = (int)JsonFields.Num(op, "degree", 3);
                var curve = JsonFields.Flag(op, "interpolate", false)
                    ? Curve.CreateInterpolatedCurve(points, degree)
                    : Curve.CreateControlPointCurve(points, Math.Min(degree, points.Count - 1));
                // A curve that could not be built becomes Guid.Empty, which Create reports.
                return curve is null ? Guid.Empty : table.AddCurve(curve, attributes);
            }
            case "box":
            {
                // The two points are opposite corners of an axis-aligned box.
                var brep = Brep.CreateFromBox(new BoundingBox(P(op, "min"), P(op, "max")));
                return brep is null ? Guid.Empty : table.AddBrep(brep, attributes);
            }
            case "sphere":
            {
                var sphere = new Sphere(P(op, "center"), JsonFields.NeedNum(op, "radius"));
                // An invalid sphere, for example from a non-positive radius, becomes Guid.Empty
                // instead of being added.
                return sphere.IsValid ? table.AddBrep(sphere.ToBrep(), attributes) : Guid.Empty;
            }
            case "cylinder":
            {
                var center = P(op, "center");
                var circle = new Circle(PlaneOf(op, center), JsonFields.NeedNum(op, "radius"));
                // The base circle lies in the plane at the centre and the height runs along the
                // plane's normal; ToBrep(true, true) caps both ends.
                var cylinder = new Cylinder(circle, JsonFields.NeedNum(op, "height"));
                return table.AddBrep(cylinder.ToBrep(true, true), attributes);
            }
            case "cone":
            {
                var center = P(op, "center");
                double height = JsonFields.NeedNum(op, "height");
                // The cone's plane sits at the centre moved height along the base plane's normal
                // and is then flipped. The apex is therefore height above the centre, and the base
                // circle of the given radius sits at the centre.
                var plane = PlaneOf(op, center + PlaneOf(op, center).ZAxis * height);
                plane.Flip();
                var cone = new Cone(plane, height, JsonFields.NeedNum(op, "radius"));
                // ToBrep(true) closes the base with a cap.
                return table.AddBrep(cone.ToBrep(true), attributes);
            }
            case "surface":
            {
                // Three corners name a triangle, four a quad.
                var corners = Points(op, 3);
                // A fourth point makes a quad; points after the fourth are not read.
                var brep = corners.Count == 3
                    ? Brep.CreateFromCornerPoints(corners[0], corners[1], corners[2],
                        doc.ModelAbsoluteTolerance)
                    : Brep.CreateFromCornerPoints(corners[0], corners[1], corners[2],
                        corners[3], doc.ModelAbsoluteTolerance);
                return brep is null ? Guid.Empty : table.AddBrep(brep, attributes);
            }
            case "extrude":
            {
                // The profile is an existing document object named by its Guid, and its geometry
                // must be a curve.
                if (!Guid.TryParse(JsonFields.NeedStr(op, "curve"), out var curveId))
                    throw BridgeError.BadRequest("Bad curve id");
                var curveObject = doc.Objects.FindId(curveId);
                var curve = curveObject?.Geometry as Curve
                    ?? throw new BridgeError(404, "not_found", "That curve is not in the document.");
                var vector = JsonFields.Numbers(op, "vector", 3)
                    ?? throw BridgeError.BadRequest("Missing \"vector\"");
                // CreateExtrusion sweeps the curve along the vector, whose length sets the
                // extrusion's length.
                var surface = Surface.CreateExtrusion(curve, new Vector3d(vector[0], vector[1], vector[2]));
                if (surface is null) return Guid.Empty;
                // A closed profile is capped with planar ends unless "cap" says otherwise.
                var brep = surface.ToBrep();
                // "cap" defaults to whether the curve is closed. CapPlanarHoles gives null when it
                // cannot cap, and the uncapped brep is kept then.
                if (JsonFields.Flag(op, "cap", curve.IsClosed))
                    brep = brep.CapPlanarHoles(doc.ModelAbsoluteTolerance) ?? brep;
                return table.AddBrep(brep, attributes);
            }
            default:
                // An unknown kind throws here, so Create's Guid.Empty check is never reached for
                // it.
                throw new BridgeError(422, "unsupported", "Unknown kind " + kind);
        }
    }
}
