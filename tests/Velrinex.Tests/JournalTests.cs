/*
 * Tests Journal, which collects touched object ids and table names between flushes. Flush sorts
 * the ids into changed and removed using a liveness test and the ids the journal already knows.
 * Each non-empty set gets a counter and a revision and is kept in a history of limited size. Since
 * and ChangedSince read that history back. The Flush helper treats only the given ids as live and
 * serializes the set with no cap on listed ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraVia.Core;
using Xunit;

namespace Velrinex.Tests;

public class JournalTests
{
    static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid(), C = Guid.NewGuid(), D = Guid.NewGuid();

    /// <summary>
    /// Flush returns null when there is nothing to report, and ?. passes that null through.
    /// </summary>
    static Dictionary<string, object> Flush(Journal j, params Guid[] live) =>
        j.Flush(live.Contains, "rhino", null, null, 1.5)?.ToWire(int.MaxValue);

    [Fact]
    public void FlushSortsPendingIdsByWhatExistsAndWasKnown()
    {
        var j = new Journal("s1", 10);
        j.Seed(new[] { A, B });
        foreach (var id in new[] { A, B, C, D }) j.Touch(id);
        j.TouchTable("layers");
        Assert.True(j.Dirty);
        // A known and live: changed; B known and gone: removed; C new and live; D new and gone: left out.
        var wire = j.Flush(new[] { A, C }.Contains, "editor", "Move", "k1", 2.0).ToWire(int.MaxValue);
        Assert.Equal(new[] { A, C }, wire["changed"]);
        Assert.Equal(new[] { B }, wire["removed"]);
        Assert.Equal(new[] { "layers" }, wire["tables"]);
        Assert.Equal(("editor", "Move", "k1", "s1"), (wire["source"], wire["label"], wire["key"], wire["session"]));
        Assert.False(j.Dirty);
        // C was seen live, so its deletion is a removal; B is no longer known, so it is left out.
        j.Touch(C);
        j.Touch(B);
        // No ids are live now: C is known, so it counts as removed; B was dropped after its
        // removal, so it is left out.
        Assert.Equal(new[] { C }, Flush(j)["removed"]);
    }

    [Fact]
    public void CounterAndRevisionStepOncePerSetOnly()
    {
        var j = new Journal("s1", 10);
        Assert.Equal(0, j.Counter);
        var first = j.Revision;
        Assert.Null(Flush(j));
        j.Touch(A);
        Assert.Null(Flush(j)); // new and gone: nothing to report
        // A flush that reports nothing moves neither the counter nor the revision.
        Assert.Equal((0L, first), (j.Counter, j.Revision));
        j.Touch(A);
        j.Touch(A);
        // Three touches of A collapse into one changed id and one counter step.
        var wire = Flush(j, A);
        Assert.Equal(1L, j.Counter);
        Assert.Equal(1L, wire["counter"]);
        Assert.NotEqual(first, j.Revision);
        Assert.Equal(j.Revision, wire["revision"]);
        Assert.Contains("s1", j.Revision);
        Assert.Single((List<Guid>)wire["changed"]);
    }

    [Fact]
    public void RingOverflowMakesSinceIncompleteAndChangedSinceNull()
    {
        var j = new Journal("s1", 2);
        // Makes three sets with counters 1, 2 and 3, holding A, B and C; a history of two keeps
        // only sets 2 and 3.
        foreach (var id in new[] { A, B, C }) { j.Touch(id); Flush(j, A, B, C); }
        var (complete, sets) = j.Since(1);
        Assert.True(complete);
        Assert.Equal(new[] { 2L, 3L }, sets.Select(s => (long)s.ToWire(0)["counter"]));
        // Set 1 has been dropped, so history after 0 is incomplete, yet both held sets are still
        // returned.
        Assert.False(j.Since(0).complete);
        Assert.Equal(2, j.Since(0).sets.Count);
        // ChangedSince gives null when the needed history is gone; after counter 1, only C among
        // A, C and D changed.
        Assert.Null(j.ChangedSince(0, new[] { A }));
        Assert.Equal(new[] { C }, j.ChangedSince(1, new[] { A, C, D }));
        Assert.Empty(j.ChangedSince(3, new[] { C }));
    }

    [Fact]
    public void ToWireNamesAtMostCapIds()
    {
        var j = new Journal("s1", 10);
        j.Seed(new[] { C, D });
        foreach (var id in new[] { A, B, C, D }) j.Touch(id);
        var set = j.Flush(new[] { A, B }.Contains, "rhino", null, null, 0);
        // Size counts all four ids: A and B changed, C and D removed.
        Assert.Equal(4, set.Size);
        // The cap fills changed first (A, B), leaving room for only C under removed.
        var wire = set.ToWire(3);
        Assert.Equal(new[] { A, B }, wire["changed"]);
        Assert.Equal(new[] { C }, wire["removed"]);
        // A cap of 0 lists no ids, though the counter is still sent.
        Assert.Empty((List<Guid>)set.ToWire(0)["changed"]);
        Assert.Equal(2, ((List<Guid>)set.ToWire(int.MaxValue)["removed"]).Count);
    }
}
