/*
 * Serves HTTP requests under a fixed prefix by reading or changing Rhino documents, and moves all
 * Rhino work onto Rhino's UI thread. Router.Handle strips the prefix, Route picks a handler by
 * path, and each handler turns the request's JSON fields into a dictionary reply. A BridgeError
 * thrown anywhere becomes its status and wire body, and any other exception becomes a 500. The
 * capture, ops, undo, redo, select, view, save, open, panel/open and command routes first pass
 * through Secured, which checks a header token. Ui.Run blocks the request thread until queued UI
 * work returns, with start and finish timeouts, while Ui.Post queues work without waiting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Linq;
using Rhino;
using Rhino.Display;
using NorraVia.Core;

namespace NorraVia.Bridge
{
    internal static class Router
    {
        /// <summary>
        /// Route receives only what follows this prefix, so "/velrinex/status" is dispatched as
        /// "status".
        /// </summary>
        private const string Prefix = "/velrinex/";
        /// <summary>
        /// Default slice length in milliseconds when a snapshot request gives no budget_ms.
        /// </summary>
        private const int SliceBudgetMs = 250;
        /// <summary>
        /// The objects route uses this page size when "limit" is absent, and clamps any limit to
        /// 1..MaxPage: 10000 becomes 5000 and 0 becomes 1.
        /// </summary>
        private const int DefaultPage = 500;
        private const int MaxPage = 5_000;

        /// <summary>
        /// Never throws. A BridgeError keeps its own status, and any other exception is logged and
        /// answered as a 500 with code "internal" and the exception message.
        /// </summary>
        public static HttpResponse Handle(HttpRequest request)
        {
            try
            {
                // The comparison is ordinal, so the prefix match is case-sensitive.
                if (!request.Path.StartsWith(Prefix, StringComparison.Ordinal))
                    throw BridgeError.NotFound("Unknown route");
                return new HttpResponse(200, Route(request, request.Path.Substring(Prefix.Length)));
            }
            catch (BridgeError failure)
            {
                return new HttpResponse(failure.Status, failure.ToWire());
            }
            catch (Exception failure)
            {
                Host.Log($"route {request.Path}: {failure}");
                return new HttpResponse(500, new BridgeError(500, "internal", failure.Message).ToWire());
            }
        }

        private static object Route(HttpRequest request, string route)
        {
            // "ops/" is tested before the switch because whatever follows it is a free key rather
            // than a fixed route name.
            if (route.StartsWith("ops/", StringComparison.Ordinal))
            {
                // The key is percent-decoded, so "ops/a%2Fb" looks up "a/b".
                string key = Uri.UnescapeDataString(route.Substring(4));
                return Ops.Lookup(key) ?? throw BridgeError.NotFound("No such key");
            }

            switch (route)
            {
                case "status": return Status();
                case "changes": return Changes(request);
                // The event routes run on the request thread without Ui.Run and without the token
                // check.
                case "events/subscribe": return Notifier.Subscribe(request.Fields());
                case "events/unsubscribe":
                    Notifier.Unsubscribe(JsonFields.NeedStr(request.Fields(), "subscriber_id"));
                    return new Dictionary<string, object> { ["ok"] = true };
                case "catalog":
                {
                    // Fields are parsed on the request thread and captured by the lambda, while
                    // the document is resolved inside it on Rhino's thread.
                    Dictionary<string, object> body = request.Fields();
                    return Ui.Run(() => Reads.Catalog(
                        Documents.Resolve(body),
                        JsonFields.Flag(body, "commands", false)));
                }
                case "objects":
                {
                    Dictionary<string, object> body = request.Fields();
                    // A negative offset is raised to 0.
                    int offset = Math.Max(0, (int)JsonFields.Num(body, "offset", 0));
                    int limit = Math.Max(1, Math.Min(MaxPage, (int)JsonFields.Num(body, "limit", DefaultPage)));
                    return Ui.Run(() => Reads.ObjectsPage(Documents.Resolve(body), offset, limit));
                }
                case "records":
                {
                    Dictionary<string, object> body = request.Fields();
                    // A null result from Ids is answered with a 400 before any UI work is queued.
                    List<Guid> ids = JsonFields.Ids(body, "ids")
                        ?? throw BridgeError.BadRequest("Missing \"ids\"");
                    return Ui.Run(() =>
                    {
                        RhinoDoc doc = Documents.Resolve(body);
                        DocState state = Documents.Find(doc);
                        // When the document has no DocState, revision is null and counter falls
                        // back to 0.
                        return new Dictionary<string, object>
                        {
                            ["objects"] = Reads.Records(doc, ids),
                            ["revision"] = state?.Journal.Revision,
                            ["counter"] = state?.Journal.Counter ?? 0
                        };
                    });
                }
                case "details":
                {
                    Dictionary<string, object> body = request.Fields();
                    List<Guid> ids = JsonFields.Ids(body, "ids")
                        ?? throw BridgeError.BadRequest("Missing \"ids\"");
                    return Ui.Run(() => Reads.Details(Documents.Resolve(body), ids));
                }
                case "snaps":
                {
                    Dictionary<string, object> body = request.Fields();
                    List<Guid> ids = JsonFields.Ids(body, "ids")
                        ?? throw BridgeError.BadRequest("Missing \"ids\"");
                    return Ui.Run(() => Reads.Snaps(Documents.Resolve(body), ids));
                }
                case "closest":
                {
                    Dictionary<string, object> body = request.Fields();
                    List<Guid> ids = JsonFields.Ids(body, "ids")
                        ?? throw BridgeError.BadRequest("Missing \"ids\"");
                    // Numbers is asked for three values, and a null result becomes a 400.
                    double[] point = JsonFields.Numbers(body, "point", 3)
                        ?? throw BridgeError.BadRequest("Missing \"point\"");
                    return Ui.Run(() => Reads.Closest(Documents.Resolve(body), point, ids));
                }
                case "panel":
                {
                    Dictionary<string, object> body = request.Fields();
                    return Ui.Run(() => Panels.Read(
                        Documents.Resolve(body),
                        JsonFields.NeedStr(body, "panel")));
                }
                case "snapshot/3d": return Snapshot(request.Fields());
                case "capture": return Capture(Secured(request));
                case "ops":
                {
                    Dictionary<string, object> body = Secured(request);
                    // Ops gets 15 seconds to start on Rhino's thread instead of Ui.Run's 8-second
                    // default, and the finish limit stays at its default.
                    return Ui.Run(() => Ops.Apply(Documents.Resolve(body), body), 15_000);
                }
                case "undo": return Undo(Secured(request), redo: false);
                case "redo": return Undo(Secured(request), redo: true);
                case "select": return Select(Secured(request));
                case "view": return View(Secured(request));
                case "save": return Save(Secured(request));
                case "open": return Open(Secured(request));
                case "panel/open":
                {
                    Dictionary<string, object> body = Secured(request);
                    return Ui.Run(() => Panels.Open(JsonFields.NeedStr(body, "panel")));
                }
                case "command": return RunCommand(Secured(request));
                case "command/enter": return Enter(Secured(request));
                default: throw BridgeError.NotFound("Unknown route");
            }
        }

        /// <summary>Everything that moves state requires the per-user token.</summary>
        private static Dictionary<string, object> Secured(HttpRequest request)
        {
            // A missing header leaves supplied null, which fails the ordinal comparison against
            // any non-null token, and the error message tells the caller where the token file
            // lives.
            request.Headers.TryGetValue("X-Velrinex-Token", out string supplied);
            if (supplied != Host.Token)
                throw new BridgeError(401, "unauthorized",
                    "Missing or wrong token. It is in " + Path.Combine(Host.Dir, "token"));
            return request.Fields();
        }

        private static Dictionary<string, object> Status()
        {
            // Board is read on the request thread, outside Ui.Run.
            Dictionary<string, object> document = Documents.Board;
            Dictionary<string, object> status = new Dictionary<string, object>
            {
                ["velrinex"] = 1,
                ["protocol"] = 1,
                ["version"] = Host.Version,
                ["port"] = Host.Port,
                ["pid"] = System.Diagnostics.Process.GetCurrentProcess().Id,
                ["platform"] = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "mac" : "windows",
                ["runtime"] = RuntimeInformation.FrameworkDescription,
                ["now"] = Documents.UnixNow()
            };
            // Board entries are copied after the fixed fields, so a Board key such as "version"
            // overwrites the fixed value; a null Board leaves only the fixed fields.
            if (document != null)
                foreach (KeyValuePair<string, object> pair in document)
                    status[pair.Key] = pair.Value;
            return status;
        }

        private static Dictionary<string, object> Changes(HttpRequest request)
        {
            // Unlike the other routes, this one reads the query string rather than the body.
            request.Query.TryGetValue("document", out string serial);
            // A missing or non-numeric serial is a 400, and a serial with no open document is a
            // 404.
            if (!uint.TryParse(serial, out uint id))
                throw BridgeError.BadRequest("Missing \"document\" serial");
            DocState state = Documents.Find(id)
                ?? throw new BridgeError(404, "no_document",
                    "That document is not open in Rhino.");
            request.Query.TryGetValue("since", out string sinceText);
            // A missing or unparsable "since" leaves since at 0, so Journal.Since is asked for
            // everything from 0.
            long.TryParse(sinceText, out long since);
            (bool complete, List<ChangeSet> sets) = state.Journal.Since(since);
            return new Dictionary<string, object>
            {
                ["complete"] = complete,
                ["session"] = state.Journal.Session,
                ["counter"] = state.Journal.Counter,
                ["revision"] = state.Journal.Revision,
                ["sets"] = sets.Select(s => s.ToWire(int.MaxValue)).ToList()
            };
        }

        /// <summary>
        /// A slice is just how long one request may hold Rhino's thread.
        /// The state lives on the job so the next request can resume.
        /// </summary>
        private static Dictionary<string, object> Snapshot(Dictionary<string, object> body)
        {
            // budget_ms is clamped to 20..2000: 5 becomes 20, 9000 becomes 2000, and a missing
            // value gives 250.
            int budget = Math.Max(20, Math.Min(2000, (int)JsonFields.Num(body, "budget_ms", SliceBudgetMs)));
            // These three locals are written inside the UI lambda and read once Ui.Run returns.
            ExportJob job = null;
            string revision = null;
            long counter = 0;
            bool ready = Ui.Run(() =>
            {
                RhinoDoc doc = Documents.Resolve(body);
                DocState state = Documents.Find(doc);
                revision = state?.Journal.Revision;
                counter = state?.Journal.Counter ?? 0;
                // With a "job" field an existing export is resumed and "output" is not needed;
                // otherwise a new job starts and "output" is required.
                job = JsonFields.Has(body, "job")
                    ? ExportJob.Find(JsonFields.Str(body, "job", null))
                    : ExportJob.Begin(doc, JsonFields.Ids(body, "ids"),
                        JsonFields.Map(body, "output") ?? throw BridgeError.BadRequest("Missing \"output\""),
                        JsonFields.Numbers(body, "origin", 3));
                // The revision and counter are read before the slice runs. A true result selects
                // Finish with them, and false returns Progress so the caller can call again with
                // the job id.
                return job.Slice(budget);
            });
            return ready ? job.Finish(revision, counter) : job.Progress();
        }

        private static Dictionary<string, object> Capture(Dictionary<string, object> body)
        {
            string output = JsonFields.NeedStr(body, "output");
            // Width and height default to 1600 by 1000 and are read before any UI work.
            int width = (int)JsonFields.Num(body, "width", 1600);
            int height = (int)JsonFields.Num(body, "height", 1000);

            return Ui.Run(() =>
            {
                RhinoDoc doc = Documents.Resolve(body);
                string name = JsonFields.Str(body, "view", null);
                // Without a name the active view is used. Otherwise the first view is taken whose
                // active or main viewport name matches case-insensitively, page views included.
                RhinoView view = name == null ? doc.Views.ActiveView
                    : doc.Views.GetViewList(true, true)
                        .FirstOrDefault(v => string.Equals(v.ActiveViewport.Name, name, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(v.MainViewport.Name, name, StringComparison.OrdinalIgnoreCase));
                if (view == null) throw BridgeError.NotFound("No such view");

                // Grid, axes and screen-item scaling are switched off, so the image carries no
                // grid or axes.
                ViewCapture capture = new ViewCapture
                {
                    Width = width,
                    Height = height,
                    ScaleScreenItems = false,
                    DrawAxes = false,
                    DrawGrid = false,
                    DrawGridAxes = false,
                    TransparentBackground = false
                };
                Bitmap bitmap = capture.CaptureToBitmap(view);
                // A failed capture is answered with 422 rather than 500.
                if (bitmap == null)
                    throw new BridgeError(422, "rejected", "Rhino could not capture that view.");
                using (bitmap)
                {
                    // The output folder is created if missing, and the image is always written as
                    // PNG whatever the output's extension. The size reported is the bitmap's own.
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                    bitmap.Save(output, ImageFormat.Png);
                    return new Dictionary<string, object>
                    {
                        ["path"] = output,
                        ["width"] = bitmap.Width,
                        ["height"] = bitmap.Height
                    };
                }
            });
        }

        private static Dictionary<string, object> Undo(Dictionary<string, object> body, bool redo)
        {
            return Ui.Run(() =>
            {
                RhinoDoc doc = Documents.Resolve(body);
                DocState state = Documents.Find(doc)
                    ?? throw new BridgeError(404, "no_document", "That document is not ready.");
                // The busy check comes before any flush, so a refusal leaves the journal
                // untouched.
                Ops.RefuseWhileBusy();
                // Anything earlier in the queue lands before the step,
                // so the event is this command's and nothing else's.
                Documents.Flush(doc, state, "rhino");
                // For the step, Editor holds a null key and the label "Undo" or "Redo".
                state.Editor = (null, redo ? "Redo" : "Undo");
                bool stepped = UndoRoute.Run(doc, redo);
                // This second flush collects only what the step changed, and it may be null.
                ChangeSet set = Documents.Flush(doc, state, "editor");
                state.Editor = null;
                // The 409 is thrown after Editor is cleared, so a missing undo or redo step still
                // releases it.
                if (!stepped)
                    throw new BridgeError(409, "undo_unavailable", redo
                        ? "Nothing to redo." : "Nothing to undo.");
                return new Dictionary<string, object>
                {
                    ["revision"] = state.Journal.Revision,
                    ["counter"] = state.Journal.Counter,
                    ["changes"] = set?.ToWire(int.MaxValue)
                };
            });
        }

        private static Dictionary<string, object> Select(Dictionary<string, object> body)
        {
            return Ui.Run(() =>
            {
                RhinoDoc doc = Documents.Resolve(body);
                // Missing ids become an empty list, so a non-additive request with no ids just
                // clears the selection.
                List<Guid> ids = JsonFields.Ids(body, "ids") ?? new List<Guid>();
                bool additive = JsonFields.Flag(body, "add", false);
                Ops.RefuseWhileBusy();
                if (!additive) doc.Objects.UnselectAll();
                int selected = doc.Objects.Select(ids, true);
                doc.Views.Redraw();
                return new Dictionary<string, object> { ["selected"] = selected };
            });
        }

        private static Dictionary<string, object> View(Dictionary<string, object> body)
        {
            return Ui.Run(() =>
            {
                RhinoDoc doc = Documents.Resolve(body);
                string name = JsonFields.Str(body, "view", null);
                // Unlike Capture, only standard views are searched here and only the active
                // viewport name is matched.
                RhinoView view = name == null ? doc.Views.ActiveView
                    : doc.Views.GetViewList(true, false)
                        .FirstOrDefault(v => string.Equals(v.ActiveViewport.Name, name, StringComparison.OrdinalIgnoreCase));
                if (view == null) throw BridgeError.NotFound("No such view");
                doc.Views.ActiveView = view;
                // When both flags are set, zoom_selected wins.
                if (JsonFields.Flag(body, "zoom_selected", false)) view.ActiveViewport.ZoomExtentsSelected();
                else if (JsonFields.Flag(body, "zoom_extents", false)) view.ActiveViewport.ZoomExtents();
                view.Redraw();
                // The reply gives the viewport's own name, which may differ in case from the
                // requested one.
                return new Dictionary<string, object> { ["view"] = view.ActiveViewport.Name };
            });
        }

        private static Dictionary<string, object> Save(Dictionary<string, object> body)
        {
            return Ui.Run(() =>
            {
                RhinoDoc doc = Documents.Resolve(body);
                Ops.RefuseWhileBusy();
                // A document without a path is refused with 409 instead of prompting for one.
                if (string.IsNullOrEmpty(doc.Path))
                    throw new BridgeError(409, "no_path", "This document has never been saved. Save it in Rhino first.");
                if (!doc.Save()) throw new BridgeError(422, "rejected", "Rhino could not save the file.");
                return new Dictionary<string, object> { ["path"] = doc.Path };
            });
        }

        private static Dictionary<string, object> Open(Dictionary<string, object> body)
        {
            string path = JsonFields.NeedStr(body, "path");
            // The file check runs on the request thread before any UI work.
            if (!File.Exists(path)) throw BridgeError.NotFound("No such file");
            // Opening a path replaces the document Rhino has. The check has to
            // ask Rhino on its own thread.
            Ui.Run(() =>
            {
                Ops.RefuseWhileBusy();
                RhinoDoc current = RhinoDoc.ActiveDoc;
                // A refusal happens only on Windows, and only when the active document has a path
                // and is modified; otherwise the open goes ahead.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && current != null
                    && !string.IsNullOrEmpty(current.Path) && current.Modified)
                    throw new BridgeError(409, "document_modified",
                        "This Rhino holds unsaved changes.");
                return true;
            });
            // Posted, not awaited.
            Ui.Post(() => RhinoDoc.Open(path, out _));
            return new Dictionary<string, object> { ["posted"] = true };
        }

        private static Dictionary<string, object> Enter(Dictionary<string, object> body)
        {
            // macOS gets a single space and other platforms an empty string, each sent with a
            // return appended.
            string text = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? " " : "";
            Ui.Post(() => RhinoApp.SendKeystrokes(text, true));
            return new Dictionary<string, object> { ["posted"] = true };
        }

        /// <summary>
        /// The work is split in two: a blocking Ui.Run checks the document and sets Editor, then
        /// Execute is posted. The reply therefore returns before the script runs, and the outcome
        /// arrives later as a command-finished event.
        /// </summary>
        private static Dictionary<string, object> RunCommand(Dictionary<string, object> body)
        {
            string script = JsonFields.NeedStr(body, "script");
            // Without a key, a fresh 32-hex-digit GUID is used; the label defaults to the script
            // text.
            string key = JsonFields.Str(body, "key", Guid.NewGuid().ToString("N"));
            string label = JsonFields.Str(body, "label", script);
            (RhinoDoc target, DocState targetState) = Ui.Run(() =>
            {
                RhinoDoc doc = Documents.Resolve(body);
                DocState state = Documents.Find(doc)
                    ?? throw new BridgeError(404, "no_document", "That document is not ready.");
                Ops.RefuseWhileBusy();
                // Pending changes are flushed as "rhino" before Editor is set, so they are not
                // credited to this command.
                Documents.Flush(doc, state, "rhino");
                state.Editor = (key, label);
                return (doc, state);
            });
            Ui.Post(() => Execute(target, targetState, script, key));
            return new Dictionary<string, object> { ["posted"] = true, ["key"] = key };
        }

        /// <summary>
        /// The capture is taken after the command finishes, on Rhino's own
        /// thread, for the command's own target.
        /// </summary>
        private static void Execute(RhinoDoc doc, DocState state, string script, string key)
        {
            // ran starts false, so if RunScript throws, the finally block still turns capture off,
            // flushes, clears Editor and publishes with ok false.
            bool ran = false;
            string[] seen = null;
            RhinoApp.CommandWindowCaptureEnabled = true;
            try
            {
                ran = RhinoApp.RunScript(script, echo: false);
            }
            finally
            {
                RhinoApp.CommandWindowCaptureEnabled = false;
                // Passing true clears the captured lines once they are read.
                seen = RhinoApp.CapturedCommandWindowStrings(true);
                doc.Views.Redraw();
                // The command's own change first, then the field released.
                Documents.Flush(doc, state, "editor");
                state.Editor = null;
                // The event reports the revision and counter after the editor flush, keyed by this
                // document's serial.
                Notifier.Publish("command-finished", state.Serial, new Dictionary<string, object>
                {
                    ["key"] = key,
                    ["ok"] = ran,
                    ["output"] = seen,
                    ["revision"] = state.Journal.Revision,
                    ["counter"] = state.Journal.Counter
                });
            }
        }
    }

    internal static class Ui
    {
        /// <summary>
        /// Slot states: Queued until the UI thread claims the slot, Running once claimed, and
        /// Abandoned once the waiting thread gives up first. Only one side can move the slot out of
        /// Queued.
        /// </summary>
        private const int Queued = 0;
        private const int Running = 1;
        private const int Abandoned = 2;

        /// <summary>
        /// A thread-pool thread calls InvokeOnUiThread, so the caller never blocks on that call;
        /// its failures are only logged.
        /// </summary>
        private static void Invoke(Action action)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    RhinoApp.InvokeOnUiThread(action);
                }
                catch (Exception failure)
                {
                    Host.Log($"invoke failed: {failure}");
                }
            });
        }

        /// <summary>
        /// Defaults are 8 seconds to start and 180 seconds to finish.
        /// </summary>
        public static T Run<T>(Func<T> work, int startMs = 8000, int finishMs = 180000)
        {
            Slot<T> slot = new Slot<T>();
            Invoke(() =>
            {
                // If the waiter has already marked the slot Abandoned, the work is skipped, so a
                // request that timed out never runs later.
                if (Interlocked.CompareExchange(ref slot.State, Running, Queued) != Queued) return;
                slot.Started.Set();
                try
                {
                    slot.Result = work();
                }
                catch (Exception failure)
                {
                    slot.Error = failure;
                }
                slot.Done.Set();
            });
            // If Started times out but the UI thread claimed the slot in the meantime, the
            // exchange fails and the request goes on to wait for Done instead of throwing.
            if (!slot.Started.Wait(startMs)
                && Interlocked.CompareExchange(ref slot.State, Abandoned, Queued) == Queued)
                throw new BridgeError(503, "busy", "Rhino did not respond. It may be showing a dialog.");
            // After this timeout the work keeps running on Rhino's thread, and its result is
            // dropped.
            if (!slot.Done.Wait(finishMs))
                throw new BridgeError(503, "timeout", "Rhino is still working on this request.");
            // A BridgeError from the work is rethrown unchanged so its status reaches the client;
            // any other exception is logged and becomes a 500.
            if (slot.Error is BridgeError bridgeError) throw bridgeError;
            if (slot.Error != null)
            {
                Host.Log("ui work failed: " + slot.Error);
                throw new BridgeError(500, "internal", slot.Error.Message);
            }
            return slot.Result;
        }

        /// <summary>
        /// Any exception from the work is logged and goes nowhere else.
        /// </summary>
        public static void Post(Action work)
        {
            Invoke(() =>
            {
                try
                {
                    work();
                }
                catch (Exception failure)
                {
                    Host.Log($"ui post failed: {failure}");
                }
            });
        }

        /// <summary>
        /// Per-call handoff between the request thread and the UI thread. State changes only
        /// through CompareExchange, and Result and Error are written before Done is set.
        /// </summary>
        private sealed class Slot<T>
        {
            public int State;
            public T Result;
            public Exception Error;
            public readonly ManualResetEventSlim Started = new ManualResetEventSlim();
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
        }
    }
}
