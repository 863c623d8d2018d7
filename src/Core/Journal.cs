using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraVia.Core;

public class DocState
{
    public uint Serial { get; set; }
    public Journal Journal { get; set; }
    // Set while the bridge edits, so the change sets it causes carry its key and label.
    public (string? key, string label)? Editor { get; set; }
    public int Saves { get; set; }
    public bool SelectionDirty { get; set; }
    public long SelectionSeq { get; set; }
}

public class ChangeSet
{
    readonly Dictionary<string, object> _wire;
    readonly List<Guid> _changed, _removed;

    internal ChangeSet(long counter, Dictionary<string, object> wire, List<Guid> changed, List<Guid> removed)
    {
        Counter = counter;
        _wire = wire;
        _changed = changed;
        _removed = removed;
    }

    internal long Counter { get; }
    internal IEnumerable<Guid> Ids => _changed.Concat(_removed);
    public int Size => _changed.Count + _removed.Count;

    public Dictionary<string, object> ToWire(int cap)
    {
        var wire = new Dictionary<string, object>(_wire);
        var changed = _changed.Take(cap).ToList();
        wire["changed"] = changed;
        wire["removed"] = _removed.Take(cap - changed.Count).ToList();
        return wire;
    }
}

// Ids and tables touched since the last flush, drained into numbered change sets; the last
// `capacity` sets are kept.
public class Journal
{
    readonly object _gate = new();
    readonly int _capacity;
    readonly HashSet<Guid> _known = new();
    readonly List<Guid> _pending = new();
    readonly HashSet<Guid> _pendingSet = new();
    readonly SortedSet<string> _tables = new(StringComparer.Ordinal);
    readonly Queue<ChangeSet> _ring = new();
    long _dropped;
    long _counter;

    public Journal(string session, int capacity)
    {
        Session = session;
        _capacity = capacity;
    }

    public string Session { get; }
    public long Counter { get { lock (_gate) return _counter; } }
    public string Revision { get { lock (_gate) return Session + "-" + _counter; } }
    public bool Dirty { get { lock (_gate) return _pending.Count + _tables.Count > 0; } }

    public void Seed(IEnumerable<Guid> ids)
    {
        lock (_gate) _known.UnionWith(ids);
    }

    public void Touch(Guid id)
    {
        lock (_gate)
            if (_pendingSet.Add(id)) _pending.Add(id);
    }

    public void TouchTable(string name)
    {
        lock (_gate) _tables.Add(name);
    }

    // Null when nothing is pending or every pending id churned away (made and gone unseen).
    public ChangeSet? Flush(Func<Guid, bool> exists, string source, string? label, string? key, double now)
    {
        lock (_gate)
        {
            var changed = new List<Guid>();
            var removed = new List<Guid>();
            foreach (var id in _pending)
            {
                if (exists(id)) { changed.Add(id); _known.Add(id); }
                else if (_known.Remove(id)) removed.Add(id);
            }
            var tables = _tables.ToList();
            _pending.Clear();
            _pendingSet.Clear();
            _tables.Clear();
            if (changed.Count + removed.Count + tables.Count == 0) return null;
            _counter++;
            var set = new ChangeSet(_counter, new Dictionary<string, object>
            {
                ["counter"] = _counter, ["revision"] = Session + "-" + _counter, ["session"] = Session,
                ["source"] = source, ["label"] = label, ["key"] = key, ["time"] = now, ["tables"] = tables,
            }, changed, removed);
            _ring.Enqueue(set);
            while (_ring.Count > _capacity) _dropped = _ring.Dequeue().Counter;
            return set;
        }
    }

    public (bool complete, List<ChangeSet> sets) Since(long since)
    {
        lock (_gate) return (since >= _dropped, _ring.Where(s => s.Counter > since).ToList());
    }

    // Which of ids a set after counter names; null when the ring no longer reaches back to it.
    public List<Guid>? ChangedSince(long counter, IEnumerable<Guid> ids)
    {
        lock (_gate)
        {
            if (counter < _dropped) return null;
            var named = _ring.Where(s => s.Counter > counter).SelectMany(s => s.Ids).ToHashSet();
            return ids.Where(named.Contains).ToList();
        }
    }
}
