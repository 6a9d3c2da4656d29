/*
 * Keeps one process-wide record of an automation run: a state per named step, the set of steps
 * planned for the run, the package name, a completed flag and a running flag that raises an event
 * when it changes. A run normally goes Begin, then Set, MarkOk or MarkFailed per step, then
 * Finish, which marks it completed and clears FlowRunning. SaveResultFor copies the current step
 * states and planned steps into a per-app store, so an app keeps its last result after the next
 * Begin or Reset clears the shared state. Every dictionary and set is read or written under the
 * single _lock, and readers get copies or single values.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    public static class AutoFlowStatus
    {
        /// <summary>
        /// Step keys for Set, Get and SetWanted. Those methods take any string, so a key outside
        /// this list is stored just the same.
        /// </summary>
        public const string InstallSource      = "InstallSource";
        public const string UninstallSource    = "UninstallSource";
        public const string CreatePackage      = "CreatePackage";
        public const string InstallPackage     = "InstallPackage";
        public const string UninstallPackage   = "UninstallPackage";
        public const string CreateIntunewin    = "CreateIntunewin";
        public const string PublishSettings    = "PublishSettings";
        public const string PublishToIntune    = "PublishToIntune";
        public const string SendMail           = "SendMail";
        public const string AddSupersedence    = "AddSupersedence";

        /// <summary>
        /// None is what Get returns for a step that has not been set since the last Begin or Reset.
        /// </summary>
        public enum State { None, Ok, Failed }

        public static string PackageName { get; private set; } = "";

        // Lock-protected static state.
        private static readonly object _lock = new object();
        /// <summary>
        /// Latest state per step; calling Set again for the same step overwrites the earlier value.
        /// </summary>
        private static readonly Dictionary<string, State> _status = new Dictionary<string, State>();
        // Track which steps are planned for the run.
        private static readonly HashSet<string> _wanted = new HashSet<string>();

        // Fires whenever FlowRunning flips.
        public static event Action FlowRunningChanged;

        /// <summary>
        /// True while an orchestrated flow is running; Finish() sets it back to false.
        /// Defaults to false.
        /// </summary>
        private static bool _flowRunning;
        public static bool FlowRunning
        {
            get { return _flowRunning; }
            set
            {
                // The early return raises the event only on a real change, so setting true twice
                // raises it once.
                if (_flowRunning == value) return;
                _flowRunning = value;
                // A handler's exception is swallowed here, and any handlers after it in the
                // invocation list do not run.
                try { FlowRunningChanged?.Invoke(); } catch { /* don't let a subscriber kill the caller */ }
            }
        }

        /// <summary>
        /// Replaces the set of planned steps so IsWanted answers for the current run.
        /// </summary>
        public static void SetWanted(IEnumerable<string> actions)
        {
            lock (_lock)
            {
                // Cleared before the null check, so a null argument leaves nothing planned and
                // IsWanted returns false for every step.
                _wanted.Clear();
                if (actions == null) return;
                foreach (var a in actions) _wanted.Add(a);
            }
        }
        public static bool IsWanted(string action)
        {
            lock (_lock) return _wanted.Contains(action);
        }
        // Per-app result snapshot so an app's last-known result survives a later run
        // resetting the global status.
        public class AppResult
        {
            /// <summary>
            /// These fields are public and mutable. GetResultFor returns the stored instance
            /// itself, so a caller's edits change the saved result.
            /// </summary>
            public Dictionary<string, State> Status = new Dictionary<string, State>();
            public HashSet<string> Wanted = new HashSet<string>();
            public bool AnyFailed;
        }
        private static readonly Dictionary<string, AppResult> _appResults = new Dictionary<string, AppResult>();

        public static void SaveResultFor(string appKey)
        {
            // A null or blank key is ignored, and GetResultFor returns null for such a key.
            if (string.IsNullOrWhiteSpace(appKey)) return;
            lock (_lock)
            {
                bool failed = false;
                // Only a Failed state counts. Steps that are Ok, or that were never set, leave
                // AnyFailed false.
                foreach (var kv in _status) if (kv.Value == State.Failed) { failed = true; break; }
                // Fresh copies detach the snapshot from the live collections, so a later Begin or
                // Set cannot change it. Saving again for the same key replaces the previous
                // snapshot.
                _appResults[appKey] = new AppResult
                {
                    Status = new Dictionary<string, State>(_status),
                    Wanted = new HashSet<string>(_wanted),
                    AnyFailed = failed,
                };
            }
        }
        public static AppResult GetResultFor(string appKey)
        {
            if (string.IsNullOrWhiteSpace(appKey)) return null;
            lock (_lock) return _appResults.TryGetValue(appKey, out var v) ? v : null;
        }
        public static void ClearResultFor(string appKey)
        {
            if (string.IsNullOrWhiteSpace(appKey)) return;
            lock (_lock) _appResults.Remove(appKey);
        }
        /// <summary>
        /// `true` once Finish() has been called; Begin() and Reset() set it back to false.
        /// </summary>
        public static bool Completed { get; private set; }

        public static void SetPackageName(string packageName)
        {
            lock (_lock) PackageName = packageName ?? "";
        }

        public static void Begin(string packageName)
        {
            lock (_lock)
            {
                // Only step states, the name and Completed are reset here. The planned-step set,
                // saved app results and FlowRunning keep their values.
                _status.Clear();
                PackageName = packageName ?? "";
                Completed = false;
            }
        }

        public static void Set(string action, State state)
        {
            lock (_lock) _status[action] = state;
        }

        public static void MarkOk(string action) { Set(action, State.Ok); }

        public static void MarkFailed(string action) { Set(action, State.Failed); }

        /// <summary>
        /// Completed is set under the lock, but FlowRunning is assigned after the lock is released,
        /// so its event handlers run without holding _lock.
        /// </summary>
        public static void Finish()
        {
            lock (_lock) Completed = true;
            // Orchestrator-level run has ended.
            FlowRunning = false;
        }

        public static State Get(string action)
        {
            lock (_lock) return _status.TryGetValue(action, out var s) ? s : State.None;
        }
        public static Dictionary<string, State> Snapshot()
        {
            // Callers get a copy they can iterate while other threads keep updating step states.
            lock (_lock) return new Dictionary<string, State>(_status);
        }
        public static void Reset()
        {
            // Resets the same state as Begin, and also blanks the package name. The planned steps
            // are left unchanged.
            lock (_lock) { _status.Clear(); PackageName = ""; Completed = false; }
        }
    }
}
