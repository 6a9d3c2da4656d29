using System;
using System.Collections.Generic;

namespace SwiftPack.Views;

/// <summary>
/// Tracks which automatic and manual jobs are currently running, keyed by
/// name, and raises <see cref="Changed"/> only when the set of running jobs
/// actually changes.
/// </summary>
internal static class AppBusy
{
    /// <summary>
    /// One lock guards both sets, so a reader never sees one set mid-update while the other is
    /// being changed.
    /// </summary>
    private static readonly object _gate = new();
    /// <summary>
    /// Keys compare case-insensitively, so "Build" and "build" count as the same job and one
    /// removal clears both spellings.
    /// </summary>
    private static readonly HashSet<string> _auto = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> _manual = new(StringComparer.OrdinalIgnoreCase);

    public static event Action? Changed;

    public static bool AutoRunning
    {
        get { lock (_gate) { return _auto.Count > 0; } }
    }

    public static bool ManualRunning
    {
        get { lock (_gate) { return _manual.Count > 0; } }
    }

    /// <summary>
    /// Lists running job names joined by ", ", or an empty string when none run; HashSet order is
    /// not guaranteed, so the text may list them in any order.
    /// </summary>
    public static string AutoReason
    {
        get { lock (_gate) { return string.Join(", ", _auto); } }
    }

    public static string ManualReason
    {
        get { lock (_gate) { return string.Join(", ", _manual); } }
    }

    public static void SetAuto(string key, bool running) => Set(_auto, key, running);

    public static void SetManual(string key, bool running) => Set(_manual, key, running);

    private static void Set(HashSet<string> set, string key, bool running)
    {
        // Blank keys are ignored outright.
        if (string.IsNullOrWhiteSpace(key)) return;

        bool changed;
        lock (_gate)
        {
            // Add and Remove report whether the set really changed, so a repeated start or a stop
            // of a job that is not running raises no event.
            changed = running ? set.Add(key) : set.Remove(key);
        }
        // The event is raised outside the lock, so a handler that reads AutoRunning or the reasons
        // cannot deadlock on the gate.
        if (changed) Changed?.Invoke();
    }

    /// <summary>Marks a manual job as running until the returned scope is disposed.</summary>
    public static IDisposable Manual(string key) => new Scope(_manual, key);

    /// <summary>Marks an automatic job as running until the returned scope is disposed.</summary>
    public static IDisposable Auto(string key) => new Scope(_auto, key);

    public static void ResetAll()
    {
        bool changed;
        lock (_gate)
        {
            // Changed is only raised when something was actually running, so a reset on an idle
            // tracker stays silent.
            changed = _auto.Count > 0 || _manual.Count > 0;
            _auto.Clear();
            _manual.Clear();
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>
    /// Two scopes with the same key share one set entry: disposing either one clears the key while
    /// the other is still alive.
    /// </summary>
    private sealed class Scope : IDisposable
    {
        private readonly HashSet<string> _set;
        private readonly string _key;
        private bool _done;

        public Scope(HashSet<string> set, string key)
        {
            _set = set;
            _key = key;
            Set(set, key, true);
        }

        public void Dispose()
        {
            // Repeated Dispose calls are no-ops, so a using block plus an explicit Dispose removes
            // the key only once.
            if (_done) return;
            _done = true;
            Set(_set, _key, false);
        }
    }
}
