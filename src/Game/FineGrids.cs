using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FE3HAccess.Game;

/// <summary>
/// Tracks one collision build at a time, run off the main thread, and keeps every finished result per
/// map. Single-threaded use: callers route their builds through this, so "busy" is the whole answer.
/// </summary>
internal sealed class FineGrids
{
    /// <summary>
    /// A null entry means the map was built with no result, so Built still returns true and the
    /// build is not started again.
    /// </summary>
    private readonly Dictionary<int, FineGrid?> _done = new();   // null cached to not rebuild on fallback
    private Task<FineGrid?>? _task;
    private int _taskMap = -1;
    internal Action<Exception>? Failed { get; set; }

    /// <summary>Whatever last came out of this for <paramref name="map"/>: false until any has, and a null
    /// grid when that build failed or had nothing walkable.</summary>
    internal bool Built(int map, out FineGrid? grid)
    {
        Collect();
        return _done.TryGetValue(map, out grid);
    }

    /// <summary>True while a build is still running.</summary>
    internal bool Busy { get { Collect(); return _task is not null; } }

    /// <summary>Track a build for <paramref name="map"/>. <paramref name="build"/> may be null: the map
    /// is then recorded straight away as having no grid.</summary>
    internal void Start(int map, Task<FineGrid?>? build)
    {
        if (build is null) { _done[map] = null; return; }
        // Starting a new build replaces any build still being tracked, whose result is then never
        // collected.
        _task = build; _taskMap = map; Collect();
    }

    private void Collect()
    {
        var t = _task;
        if (t is null || !t.IsCompleted) return;
        // A build that faulted or was cancelled is stored as null, just like one where nothing was
        // walkable.
        _done[_taskMap] = t.IsCompletedSuccessfully ? t.Result : null;
        if (t.Exception is { } ex) Failed?.Invoke(ex.InnerException ?? ex);
        _task = null;
    }
}
