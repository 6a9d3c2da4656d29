/*
 * Defines the nested data types of the MSI editor page and the static helpers that read and write
 * DataRow cells, build the INI and ODBC display trees, search the directory tree and show or
 * collapse WPF controls. TableState pairs a table's live DataTable with its key columns and
 * per-column metadata. The INI and ODBC builders walk that DataTable, skip rows in the Deleted
 * state, and attach each remaining row to a tree item so later edits can reach it. The SetOrClear
 * variants and PromptColumn share one rule for writing cells: blank text becomes DBNull unless the
 * column is required, and a missing column is left alone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views;

public partial class EditMSIPage : Page
{
    /// <summary>
    /// State for one table being edited: Data holds the rows, and the dictionaries and sets hold
    /// per-column facts keyed case-insensitively. MarkedDelete holds DataRow references, so an
    /// entry counts only while that same row object is still in use.
    /// </summary>
    private sealed class TableState
    {
        public DataTable Data = new DataTable();          // the live, editable rows
        public List<string> KeyCols = new();              // primary key column(s)
        /// <summary>
        /// Keys compare case-insensitively, so a lookup for "file" finds an entry stored as "File".
        /// The char values are kept as given.
        /// </summary>
        public Dictionary<string, char> ColKind = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> NullableCols = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> ColType = new(StringComparer.OrdinalIgnoreCase);
        public int RowCount;
        public string CreateSql = "";
        public HashSet<DataRow> MarkedDelete = new();
    }

    public class PropChange { public string Name { get; set; } = ""; public string Value { get; set; } = ""; public string Action { get; set; } = ""; }

    public sealed class ValidationIssue
    {
        public string Severity { get; set; } = "";
        public string Code { get; set; } = "";
        public string Table { get; set; } = "";
        public string RowKey { get; set; } = "";
        public string Column { get; set; } = "";
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Stores each row as a string array in the same order as Columns, so a cell is read as
    /// Rows[i][ColIndex(name)].
    /// </summary>
    private sealed class TableSnapshot
    {
        public List<string> Columns = new();
        public Dictionary<string, char> ColKind = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> ColMaxLen = new(StringComparer.OrdinalIgnoreCase);
        public List<string> KeyCols = new();
        public List<string[]> Rows = new();
        public bool Capped;
        public bool HasColumn(string name) => ColIndex(name) >= 0;
        /// <summary>
        /// Does a linear, case-insensitive search and returns the first match, or -1 if there is
        /// none. For example, with Columns ["File", "Component_"], looking up "component_" returns
        /// 1.
        /// </summary>
        public int ColIndex(string name)
        {
            for (int i = 0; i < Columns.Count; i++)
                if (string.Equals(Columns[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }
    }

    /// <summary>
    /// Every field is a string that starts out empty, so an unset value reads as "" and never as
    /// null.
    /// </summary>
    private sealed class ColConstraint
    {
        public string Table = "", Column = "", Nullable = "", MinValue = "", MaxValue = "";
        public string KeyTable = "", KeyColumn = "", Category = "", Set = "";
    }

    public sealed class TransformChange
    {
        public string Action { get; set; } = "";
        public string Table { get; set; } = "";
        public string RowKey { get; set; } = "";
        public string Column { get; set; } = "";
        public string Change { get; set; } = "";
    }

    private sealed class EnvData
    {
        public bool System;
        public string Key = "", Name = "", Value = "", Component = "";
        public string Action = "=", Part = "all", Separator = ";";
        public bool RemoveOnUninstall = true;
    }

    private sealed class SvcData
    {
        public bool Interactive, Vital;
        public string Key = "", Name = "", DisplayName = "", Description = "", Component = "";
        public string Arguments = "", StartName = "", Password = "", LoadOrderGroup = "", Dependencies = "";
        public bool OwnProcess = true;
        public int StartType = 3, ErrorControl = 1;
    }

    private sealed class SvcCtlData
    {
        public bool StartInstall, StopInstall, DeleteInstall, StartUninstall, StopUninstall, DeleteUninstall;
        public string Key = "", Name = "", Component = "", Arguments = "";
        public bool Wait = true;
    }

    private sealed class IniData
    {
        public int Action;
        public string Key = "", FileName = "", DirProperty = "", Section = "", Name = "", Value = "", Component = "";
    }

    private sealed class SearchData
    {
        public string Kind = "reg";
        public string Signature = "", Property = "";
        public int RegRoot = 2, RegType = 1; public string RegKey = "", RegName = ""; public bool Reg64;
        public string IniFile = "", IniSection = "", IniKey = "", IniField = ""; public int IniType = 1;
        public string CompId = ""; public int CompType = 1;
        public string DrParent = "", DrPath = "", DrDepth = "";
        public string FileName = ""; public string MinVersion = "", MaxVersion = "", MinSize = "", MaxSize = "", Languages = "";
        public bool HasSignature, Ccp;
    }

    private sealed class TaskData
    {
        public string Key = "", TaskName = "", Program = "", Arguments = "";
        public string Schedule = "DAILY", Interval = "1", StartTime = "09:00", StartDate = "", RunAs = "SYSTEM";
        public string Password = "";
        public bool Highest = true;
    }

    private sealed class CertData { public string Key = "", File = "", Store = "Root", RemoveBy = ""; public bool MachineStore = true; }

    private sealed class DrvData { public string Key = "", Inf = ""; public bool Subdirs, RemoveOnUninstall; }

    private sealed class FwData
    {
        public string Key = "", Name = "", Program = "", Ports = "", RemoteIp = "any", Description = "";
        public string Direction = "in", Action = "allow", Protocol = "any";
        public bool Domain = true, Private = true, Public = true, Enabled = true;
    }

    /// <summary>
    /// Row is set to null! here, so it must be assigned before it is read.
    /// </summary>
    private sealed class PermEntry { public int Permission; public string Domain = "", User = ""; public DataRow Row = null!; public bool UseUser; }

    private sealed class ShortcutData
    {
        public string Name = "", Target = "", Arguments = "", Description = "", WorkingDir = "", Icon = "", IconIndex = "";
        public string ShowCmd = "1", Directory = "", Component = "";
    }

    private sealed class FeatureData { public string Title = "", Description = "", Level = "1", Display = "Expanded", Directory = "", Install = "Local"; }

    private sealed class ComponentData
    {
        public bool RegKeyPath, SharedDll, Permanent, Odbc, Transitive, NeverOverwrite, Bit64, DisableReflection, UninstallOnSupersede, Shared;
        public string Directory = "", ComponentId = "", KeyPath = "", Condition = "", Location = "Local";
    }

    private sealed class CustomActionData
    {
        public string Action = "", Source = "", Target = "";
        public int BaseType = 18;
        public bool Continue, Async, NoImpersonate, TSAware, Bit64, HideTarget, PatchUninstall;
        public string Execution = "Immediate", Scheduling = "Always";
    }

    private sealed class UpgradeData
    {
        public string UpgradeCode = "", VersionMin = "", VersionMax = "", Language = "", ActionProperty = "";
        public bool MigrateFeatures, OnlyDetect, IgnoreRemoveFailure, MinInclusive, MaxInclusive, LanguagesExclusive;
        public string Remove = "";
    }

    /// <summary>
    /// Pos starts at -1, one before the first index of Go.
    /// </summary>
    private sealed class FindNav { public List<Action> Go = new(); public int Pos = -1; }

    /// <summary>
    /// FileRows and Children are readonly, so the list references never change but their contents
    /// can.
    /// </summary>
    private sealed class InstallDirNode
    {
        public string Key = "", Name = "", Display = "", Bracketed = "";
        public int Files;
        public readonly List<DataRow> FileRows = new();
        public readonly List<InstallDirNode> Children = new();
    }

    /// <summary>
    /// Rows uses an ordinal, case-sensitive comparer, unlike the case-insensitive dictionaries
    /// above.
    /// </summary>
    private sealed class TableSnap { public Dictionary<string, string> Rows = new(StringComparer.Ordinal); public List<string> Cols = new(), KeyCols = new(); }

    #region Methods
    /// <summary>
    /// Appends each non-empty value of col once, in row order. The caller owns seen, so calls on
    /// several tables can share it and merge their values without duplicates. Whether values that
    /// differ only in case count as one depends on seen's comparer. A null source or a missing
    /// column leaves list unchanged.
    /// </summary>
    private static void CollectDistinct(TableState? source, string col, HashSet<string> seen, List<string> list)
    {
        if (source == null || !source.Data.Columns.Contains(col)) return;
        foreach (DataRow r in source.Data.Rows)
        {
            // Reading a cell of a Deleted row throws, so these rows must be skipped.
            if (r.RowState == DataRowState.Deleted) continue;
            string v = Cv(r[col]);
            if (v.Length > 0 && seen.Add(v)) { list.Add(v); }
        }
    }

    /// <summary>
    /// Returns the node's string value. A non-string node, such as the number 5 or true, makes
    /// GetValue throw, so the fallback returns its JSON text with quotes trimmed: "5" or "true". A
    /// null node, or a failure in both tries, gives "".
    /// </summary>
    internal static string JsonText(JsonNode? n) {
        if (n == null) return "";
        try { return n.GetValue<string>(); } catch { }
        try { return n.ToJsonString().Trim('"'); } catch { }
        return "";
    }

    /// <summary>
    /// Collapsed, not Hidden, so the item takes no space in the menu. A null item is ignored.
    /// </summary>
    internal static void SetMenuItemVisible(MenuItem m, bool show) { if (m != null) m.Visibility = show ? Visibility.Visible : Visibility.Collapsed; }

    internal static void SetMenuItemEnabled(MenuItem m, bool on) { if (m != null) m.IsEnabled = on; }

    /// <summary>
    /// Does nothing if the table has no such column. Otherwise blank text stores DBNull unless
    /// required is set, in which case "" is stored. For example, v "" with required false gives
    /// DBNull, and v "" with required true gives "".
    /// </summary>
    private static void SetOrClear(DataRow r, string c, string v, bool required = false) { if (!r.Table.Columns.Contains(c)) return; r[c] =  (v.Length > 0 || required) ? (object)v : DBNull.Value; }

    private static void SetOrClear2(DataRow r, string c, string v, bool required = false) { if (!r.Table.Columns.Contains(c)) return; r[c] =  (v.Length > 0 || required) ? (object)v : DBNull.Value; }

    internal static void SetMenuItemVisible2(MenuItem m, bool show) { if (m != null) m.Visibility = show ? Visibility.Visible : Visibility.Collapsed; }

    // Blank → DBNull; required → string.
    private static void SetOrClear3(DataRow r, string c, string v, bool required = false) { if (!r.Table.Columns.Contains(c)) return; r[c] =  (v.Length > 0 || required) ? (object)v : DBNull.Value; }

    /// <summary>
    /// Places one IniFile or RemoveIniFile row in a tree of file, then section, then entry. Rows
    /// with both FileName and Name empty are dropped and not counted in total. files finds existing
    /// file nodes by the key FileName|DirProperty, and order keeps the file nodes in first-seen
    /// order for display.
    /// </summary>
    private static void AddIniEntry(DataRow r, bool remove, ref int total, Dictionary<string, IniItem> files, List<IniItem> order)
    {
        IniData d = ReadIniRow(r, remove);
        if (d.FileName.Length == 0 && d.Name.Length == 0) return;
        total++;
        string fk = d.FileName + "|" + d.DirProperty;
        if (!files.TryGetValue(fk, out IniItem? fn))
        {
            string name = d.FileName.Length > 0 ? d.FileName : "(unnamed)";
            // An empty DirProperty is labelled as the Windows folder. The tree node keeps the raw
            // FileName, so "(unnamed)" is used only for display.
            fn = new IniItem(IniLevel.File, name, d.DirProperty.Length > 0 ? $"in [{d.DirProperty}]" : "in the Windows folder")
            { FileName = d.FileName, DirProperty = d.DirProperty, IsExpanded = true };
            files[fk] = fn; order.Add(fn);
        }
        // Finds the section by a case-insensitive match within this file only. An empty section is
        // displayed as "[?]".
        IniItem? sec = fn.Children.FirstOrDefault(x => string.Equals(x.Section, d.Section, StringComparison.OrdinalIgnoreCase));
        if (sec == null)
        {
            sec = new IniItem(IniLevel.Section, "[" + (d.Section.Length > 0 ? d.Section : "?") + "]", "")
            { FileName = d.FileName, DirProperty = d.DirProperty, Section = d.Section, IsExpanded = true };
            fn.Children.Add(sec);
        }
        // The detail text is the action text, followed by "  ·  value" only when a value is
        // present.
        IniItem entry = new(IniLevel.Entry, d.Name.Length > 0 ? d.Name : "(no key)", IniActionText(d.Action) + (d.Value.Length > 0 ? "  ·  " + d.Value : ""))
        { Row = r, InRemoveTable = remove, FileName = d.FileName, DirProperty = d.DirProperty, Section = d.Section };
        sec.Children.Add(entry);
    }

    internal static void SetElementVisible(UIElement m, bool show) { if (m != null) m.Visibility = show ? Visibility.Visible : Visibility.Collapsed; }

    /// <summary>
    /// Gathers the live rows behind a file or section node by comparing FileName and DirProperty
    /// case-insensitively. The Section test runs only for section-level nodes, so a file node
    /// collects the rows of all its sections.
    /// </summary>
    private static void CollectIniRows(TableState? st, bool remove, IniItem it, List<DataRow> outp)
    {
        if (st == null) return;
        foreach (DataRow r in st.Data.Rows)
        {
            if (r.RowState == DataRowState.Deleted) continue;
            IniData d = ReadIniRow(r, remove);
            if (!string.Equals(d.FileName, it.FileName, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(d.DirProperty, it.DirProperty, StringComparison.OrdinalIgnoreCase)) continue;
            if (it.Level == IniLevel.Section && !string.Equals(d.Section, it.Section, StringComparison.OrdinalIgnoreCase)) continue;
            outp.Add(r);
        }
    }

    internal static void SetMenuItemVisible3(MenuItem m, bool show) { if (m != null) m.Visibility = show ? Visibility.Visible : Visibility.Collapsed; }

    private static void SetOrClear4(DataRow srow, string c, string v, bool required = false) { if (!srow.Table.Columns.Contains(c)) return; srow[c] =  (v.Length > 0 || required) ? (object)v : DBNull.Value; }

    /// <summary>
    /// Adds the non-deleted rows in case-insensitive Description order. Each label is the
    /// Description, or the keyCol value when the Description is empty.
    /// </summary>
    private static void AddOdbcItems(TableState? st, string keyCol, OdbcItem into, OdbcKind kind)
    {
        if (st == null) return;
        foreach (DataRow r in st.Data.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).OrderBy(r => Col(r, "Description"), StringComparer.OrdinalIgnoreCase))
        {
            // For data sources, the detail shows the driver and "per user" when Registration is
            // exactly "1", otherwise "per machine". Other kinds show File_ instead, with "not set"
            // shown when it is empty.
            string nm = Col(r, "Description"), det = kind == OdbcKind.DataSource
                ? $"driver: {(Col(r, "DriverDescription").Length > 0 ? Col(r, "DriverDescription") : "not set")}" + (Col(r, "Registration") == "1" ? "  ·  per user" : "  ·  per machine")
                : $"file: {(Col(r, "File_").Length > 0 ? Col(r, "File_") : "not set")}";
            into.Children.Add(new OdbcItem(kind, nm.Length > 0 ? nm : Col(r, keyCol), det) { Row = r });
        }
    }

    internal static void SetMenuItemVisible4(MenuItem m, bool show) { if (m != null) m.Visibility = show ? Visibility.Visible : Visibility.Collapsed; }

    internal static void SetMenuItemVisible5(MenuItem m, bool show) { if (m != null) m.Visibility = show ? Visibility.Visible : Visibility.Collapsed; }

    internal static void SetMenuItemVisible6(MenuItem m, bool show) { if (m != null) m.Visibility = show ? Visibility.Visible : Visibility.Collapsed; }

    internal static void SetMenuItemVisible7(MenuItem m, bool show) { if (m != null) m.Visibility = show ? Visibility.Visible : Visibility.Collapsed; }

    internal static void SetMenuItemVisible8(MenuItem m, bool show) { if (m != null) m.Visibility = show ? Visibility.Visible : Visibility.Collapsed; }

    internal static void SetMenuItemVisible9(MenuItem m, bool show) { if (m != null) m.Visibility = show ? Visibility.Visible : Visibility.Collapsed; }

    internal static void SetElementVisible2(UIElement el, bool on) { if (el != null) el.Visibility = on ? Visibility.Visible : Visibility.Collapsed; }

    /// <summary>
    /// A resource reference, unlike a direct brush, updates when the TextSecondaryBrush resource is
    /// replaced.
    /// </summary>
    internal static void ApplySecondaryForeground(TextBlock t) { t.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush"); }

    // First shortcut anywhere in the tree.
    internal static DirNode? FindFirstShortcut(IEnumerable<DirNode> nodes)
    {
        // Searches depth-first and checks each node before its children. A shortcut node with a
        // null ScRow is not returned, but its children are still searched.
        foreach (DirNode n in nodes)
        {
            if (n.IsShortcut && n.ScRow != null) return n;
            DirNode? d = FindFirstShortcut(n.Children); if (d != null) return d;
        }
        return null;
    }

    /// <summary>
    /// Searches depth-first in pre-order and returns the first node whose key matches dirKey
    /// case-insensitively, or null. Shortcut nodes never match, but their children are still
    /// searched.
    /// </summary>
    private static DirNode? FindDirNode(IEnumerable<DirNode> nodes, string dirKey)
    {
        foreach (DirNode n in nodes)
        {
            if (!n.IsShortcut && string.Equals(n.Key, dirKey, StringComparison.OrdinalIgnoreCase))
                return n;
            DirNode? d = FindDirNode(n.Children, dirKey); if (d != null) return d;
        }
        return null;
    }

    internal static void SetElementVisible3(UIElement el, bool on) { if (el != null) el.Visibility = on ? Visibility.Visible : Visibility.Collapsed; }

    internal static void SetMenuItemVisible10(MenuItem m, bool show) { if (m != null) m.Visibility = show ? Visibility.Visible : Visibility.Collapsed; }

    internal static void SetMenuItemVisible11(MenuItem m, bool show) { if (m != null) m.Visibility = show ? Visibility.Visible : Visibility.Collapsed; }

    internal static void SetSeparatorVisible(Separator s, bool show) { if (s != null) s.Visibility = show ? Visibility.Visible : Visibility.Collapsed; }

    /// <summary>
    /// CommitIfEditing runs on every text change, which includes each keystroke.
    /// </summary>
    private void HookTextCommit(TextBox? t) { if (t != null) t.TextChanged += (_, _) => CommitIfEditing(); }

    /// <summary>
    /// Hooking both Checked and Unchecked makes a toggle in either direction commit.
    /// </summary>
    private void HookToggleCommit(System.Windows.Controls.Primitives.ToggleButton? c) { if (c != null) { c.Checked += (_, _) => CommitIfEditing(); c.Unchecked += (_, _) => CommitIfEditing(); } }

    /// <summary>
    /// No prompt appears if the column is missing. A null result from PromptText is taken as cancel
    /// and leaves the cell unchanged. Otherwise the SetOrClear rule applies: blank stores DBNull
    /// unless required is set.
    /// </summary>
    private void PromptColumn(DataRow cr, string prop, string col, bool required)
    {
        if (!cr.Table.Columns.Contains(col)) return;
        string? v = PromptText("Edit " + prop, prop, Cv(cr[col]));
        if (v == null) return;
        cr[col] = (v.Length > 0 || required) ? (object)v : DBNull.Value;
    }

    /// <summary>
    /// XOR-style flip of one bit. For example, attr 5 with bit 4 gives 1, and with bit 2 gives 7.
    /// The ref value changes even when the table has no Attributes column, and the cell stores the
    /// number as a string.
    /// </summary>
    private void ToggleAttributeBit(DataRow cr, ref int attr, int bit)
    {
        attr = ((attr & bit) != 0) ? (attr & ~bit) : (attr | bit);
        if (cr.Table.Columns.Contains("Attributes")) cr["Attributes"] = attr.ToString();
    }

    /// <summary>
    /// Compares by reference only.
    /// </summary>
    private static bool IsSender(object? ctl, object? sender) { return sender == ctl; }

    /// <summary>
    /// Passes a new RoutedEventArgs to h instead of e, then marks the original e handled so it
    /// stops routing.
    /// </summary>
    private static void InvokeHandler(Action<object, RoutedEventArgs> h, object sender, RoutedEventArgs e) { h(sender, new RoutedEventArgs()); e.Handled = true; }

    // Wires the editing events of a custom property row
    private void AttachPropertyRowHandlers(Button deleteButton, TextBox nameBox, TextBox valueBox)
    {
        // The handlers are added with +=, so each call adds another set. Calling this twice on the
        // same controls makes every event run twice.
        deleteButton.Click += PropDelete_Click;
        nameBox.LostFocus += PropName_Lost;
        nameBox.KeyDown += PropName_KeyDown;
        valueBox.LostFocus += PropValue_Lost;
    }
    #endregion
}
