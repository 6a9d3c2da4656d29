/*
 * Holds the view-model classes that the editor's WPF trees and lists bind to. Each class wraps one
 * or more System.Data rows from the package's tables. Most node types implement
 * INotifyPropertyChanged and raise PropertyChanged only when a setter receives a different value,
 * so after a row is edited the caller runs Update to refresh the bound text. Nodes keep references
 * to their source DataRow objects, so an editor can find the row behind a selected node, and their
 * ObservableCollection children let the tree show nodes as they are added or removed. MsiIcons
 * supplies frozen shapes and brushes, which FeatureNode and IniItem pick by their kind or level.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Media;

namespace SwiftPack.Views
{
    // One Shortcut table row.
    public sealed class ShortcutRow
    {
        /// <summary>
        /// Only the row reference is stored. Every property reads the row again on each access, so
        /// edits made to the DataRow show up the next time a property is read, without building a
        /// new wrapper.
        /// </summary>
        private readonly DataRow _row;
        public ShortcutRow(DataRow row) { _row = row; }
        public DataRow Row { get { return _row; } }
        /// <summary>
        /// Turns any unreadable cell into an empty string, so no property here ever returns null.
        /// Deleted rows are checked first because reading the current value of a deleted DataRow
        /// throws. Detached rows are treated the same way.
        /// </summary>
        private string Get(string c)
        {
            if (_row.RowState == DataRowState.Detached || _row.RowState == DataRowState.Deleted)
                return "";
            // Contains is checked before the indexer because indexing a DataRow by a column name
            // that does not exist throws. A DBNull cell also comes back as "".
            if (!_row.Table.Columns.Contains(c) || _row[c] == DBNull.Value) return "";
            return _row[c].ToString() ?? "";
        }
        public string Key { get { return Get("Shortcut"); } }
        /// <summary>
        /// Returns only the text after the first '|' in the Name column. For example,
        /// "ABCDEF~1|Long Name" gives "Long Name", "a|b|c" gives "b|c", and "Plain" (no bar) is
        /// returned unchanged.
        /// </summary>
        public string Name
        {
            get
            {
                var v = Get("Name");
                int i = v.IndexOf('|');
                return i < 0 ? v : v.Substring(i + 1);
            }
        }
        public string Target { get { return Get("Target"); } }
        public string Arguments { get { return Get("Arguments"); } }
        public string Description { get { return Get("Description"); } }
        /// <summary>
        /// Reads the column literally named "Component_", with the trailing underscore, so renaming
        /// the column in the table would make this property return "".
        /// </summary>
        public string Component { get { return Get("Component_"); } }
    }

    /// <summary>
    /// Node in the feature tree. Kind selects the icon, while Parent and Children link the
    /// hierarchy in both directions, and the code that builds the tree must keep the two links
    /// consistent.
    /// </summary>
    public sealed class FeatureNode : INotifyPropertyChanged
    {
        /// <summary>
        /// These members are public fields, not properties. WPF data binding only reads properties,
        /// so these fields are for code use only, and assigning to them raises no change
        /// notification.
        /// </summary>
        public DataRow FeatRow;
        public string Key = "";
        public string ParentKey = "";
        public string ComponentKey = "";
        public FeatureNode Parent;
        public ObservableCollection<FeatureNode> Children { get; } = new ObservableCollection<FeatureNode>();
        /// <summary>
        /// Kind is a plain field that the icon getters read when a binding evaluates. Changing Kind
        /// after the node is shown raises nothing, so the icon does not change on screen until the
        /// binding is evaluated again.
        /// </summary>
        public FeatNodeKind Kind;

        public Geometry IconGeometry
        {
            get
            {
                // Only the four listed kinds get their own icon. Every other value, including a
                // feature, falls through to the Feature shape.
                switch (Kind)
                {
                    case FeatNodeKind.Component: return MsiIcons.Component;
                    case FeatNodeKind.FilesCat: return MsiIcons.Files;
                    case FeatNodeKind.RegistryCat: return MsiIcons.Registry;
                    case FeatNodeKind.ShortcutsCat: return MsiIcons.Shortcut;
                    default: return MsiIcons.Feature;
                }
            }
        }

        public Brush IconBrush
        {
            get
            {
                // Mirrors the IconGeometry switch case for case, so the shape and colour for a
                // kind stay paired. Any new kind added to one switch needs the same case in the
                // other.
                switch (Kind)
                {
                    case FeatNodeKind.Component: return MsiIcons.ComponentBrush;
                    case FeatNodeKind.FilesCat: return MsiIcons.FilesBrush;
                    case FeatNodeKind.RegistryCat: return MsiIcons.RegistryBrush;
                    case FeatNodeKind.ShortcutsCat: return MsiIcons.ShortcutBrush;
                    default: return MsiIcons.FeatureBrush;
                }
            }
        }

        private string _display = "";
        /// <summary>
        /// The setter compares the old and new value before raising, so assigning the same text
        /// again fires no PropertyChanged event.
        /// </summary>
        public string Display { get { return _display; } set { if (_display != value) { _display = value; OnChanged("Display"); } } }
        private string _subtitle = "";
        public string Subtitle { get { return _subtitle; } set { if (_subtitle != value) { _subtitle = value; OnChanged("Subtitle"); } } }
        private bool _isExpanded;
        /// <summary>
        /// Setting this from code expands or collapses the node in any tree item whose binding
        /// listens for the "IsExpanded" notification.
        /// </summary>
        public bool IsExpanded { get { return _isExpanded; } set { if (_isExpanded != value) { _isExpanded = value; OnChanged("IsExpanded"); } } }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The string passed in must match the property name exactly, or bound views will ignore
        /// the notification.
        /// </summary>
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }

    // Feature component with its directory and key path.
    public sealed class FeatureComponentRow
    {
        private readonly DataRow _fc;
        /// <summary>
        /// The component, directory and key path are passed in once and never read back from the
        /// row, so later edits to the DataRow do not reach these three values.
        /// </summary>
        public FeatureComponentRow(DataRow fc, string component, string directory, string keyPath)
        {
            _fc = fc; Component = component; Directory = directory; KeyPath = keyPath;
        }
        /// <summary>
        /// Exposes the wrapped row so callers can edit or delete the source record behind a
        /// displayed entry.
        /// </summary>
        public DataRow Row { get { return _fc; } }
        public string Component { get; private set; }
        public string Directory { get; private set; }
        public string KeyPath { get; private set; }
    }

    /// <summary>
    /// Generic row of up to four display columns. The values are fixed at construction and, with no
    /// notification, a change means building a new SetupRow.
    /// </summary>
    public sealed class SetupRow
    {
        /// <summary>
        /// Row has a public setter and is separate from the column texts, so it can be attached or
        /// replaced after construction without changing C0 to C3.
        /// </summary>
        public DataRow Row { get; set; }
        public string C0 { get; private set; }
        public string C1 { get; private set; }
        public string C2 { get; private set; }
        public string C3 { get; private set; }
        /// <summary>
        /// Only the first column is required. Omitted columns default to "" rather than null, so
        /// cells bound to them show empty text.
        /// </summary>
        public SetupRow(string c0, string c1 = "", string c2 = "", string c3 = "") { C0 = c0; C1 = c1; C2 = c2; C3 = c3; }
    }

    // Custom Actions tree node.
    public sealed class CaItem : INotifyPropertyChanged
    {
        private bool _isExpanded;
        private bool _isSelected;
        /// <summary>
        /// Action and Kind have private setters, so outside code changes them only through Update.
        /// Each one raises its own notification, and only when its value actually changes.
        /// </summary>
        private string _action; public string Action { get { return _action; } private set { if (_action != value) { _action = value; OnChanged("Action"); } } }
        private string _kind; public string Kind { get { return _kind; } private set { if (_kind != value) { _kind = value; OnChanged("Kind"); } } }
        public DataRow Row { get; private set; }
        /// <summary>
        /// Marks the grouping node that sits above the action rows. It is a plain property, so
        /// flipping it later raises no notification.
        /// </summary>
        public bool IsRoot { get; set; }
        public ObservableCollection<CaItem> Children { get; } = new ObservableCollection<CaItem>();
        /// <summary>
        /// The constructor writes the backing fields directly, so building an item raises no events
        /// even if a handler were attached.
        /// </summary>
        public CaItem(DataRow row, string action, string kind) { Row = row; _action = action; _kind = kind; }
        /// <summary>
        /// Updates both texts together. A field whose value is unchanged raises nothing, so
        /// updating only the kind fires one event.
        /// </summary>
        public void Update(string action, string kind) { Action = action; Kind = kind; }
        public bool IsExpanded { get { return _isExpanded; } set { if (_isExpanded != value) { _isExpanded = value; OnChanged("IsExpanded"); } } }
        public bool IsSelected { get { return _isSelected; } set { if (_isSelected != value) { _isSelected = value; OnChanged("IsSelected"); } } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }

    // Search tab tree node.
    public sealed class SearchItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Signature is fixed after construction, while Name starts as a copy of it and can diverge
        /// through Update. This keeps the original key available even after the displayed name is
        /// changed.
        /// </summary>
        public string Signature { get; private set; }
        private string _name; public string Name { get { return _name; } private set { if (_name != value) { _name = value; OnChanged("Name"); } } }
        private string _summary; public string Summary { get { return _summary; } private set { if (_summary != value) { _summary = value; OnChanged("Summary"); } } }
        private bool _isExpanded;
        private bool _isSelected;
        public System.Data.DataRow AppSearchRow { get; set; }
        /// <summary>
        /// Defaults to "reg" for a new item. It is a plain property with no notification, so
        /// changing it does not refresh bound text by itself.
        /// </summary>
        public string LocatorKind { get; set; } = "reg";
        /// <summary>
        /// Together, the row properties link one search entry to its rows in several tables. Each
        /// is null until the builder assigns it, so code using them must check for null.
        /// </summary>
        public System.Data.DataRow LocatorRow { get; set; }
        public System.Data.DataRow SignatureRow { get; set; }
        public System.Data.DataRow CcpRow { get; set; }
        public bool IsRoot { get; set; }
        public ObservableCollection<SearchItem> Children { get; } = new ObservableCollection<SearchItem>();
        public SearchItem(string signature, string summary) { Signature = signature; _name = signature; _summary = summary; }
        public void Update(string name, string summary) { Name = name; Summary = summary; }
        public bool IsExpanded { get { return _isExpanded; } set { if (_isExpanded != value) { _isExpanded = value; OnChanged("IsExpanded"); } } }
        public bool IsSelected { get { return _isSelected; } set { if (_isSelected != value) { _isSelected = value; OnChanged("IsSelected"); } } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }

    // Task tree node.
    public sealed class TaskItem : INotifyPropertyChanged
    {
        /// <summary>
        /// The key is settable and raises no notification, unlike Name, so it can be changed
        /// without affecting the displayed name.
        /// </summary>
        public string Key { get; set; } = "";
        private string _name; public string Name { get { return _name; } private set { if (_name != value) { _name = value; OnChanged("Name"); } } }
        private string _summary; public string Summary { get { return _summary; } private set { if (_summary != value) { _summary = value; OnChanged("Summary"); } } }
        private bool _isExpanded;
        private bool _isSelected;
        /// <summary>
        /// One task can hold both a creating row and a removing row. Either one may be null when
        /// only one side exists.
        /// </summary>
        public System.Data.DataRow CreateRow { get; set; }
        public System.Data.DataRow RemoveRow { get; set; }
        /// <summary>
        /// Managed and IsRoot are plain flags that raise no notification.
        /// </summary>
        public bool Managed { get; set; }
        public bool IsRoot { get; set; }
        public ObservableCollection<TaskItem> Children { get; } = new ObservableCollection<TaskItem>();
        /// <summary>
        /// Unlike SearchItem, no separate key is taken here. Key stays "" until it is set.
        /// </summary>
        public TaskItem(string name, string summary) { _name = name; _summary = summary; }
        public void Update(string name, string summary) { Name = name; Summary = summary; }
        public bool IsExpanded { get { return _isExpanded; } set { if (_isExpanded != value) { _isExpanded = value; OnChanged("IsExpanded"); } } }
        public bool IsSelected { get { return _isSelected; } set { if (_isSelected != value) { _isSelected = value; OnChanged("IsSelected"); } } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }

    // Firewall tree leaf.
    public sealed class FwItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Kind is set only by the constructor and cannot change, so a leaf never moves between
        /// groups. The rows behind it, AddRow and DelRow, are publicly settable and may be null.
        /// </summary>
        public FwKind Kind { get; private set; }
        public string Key { get; set; } = "";
        public System.Data.DataRow AddRow { get; set; }
        public System.Data.DataRow DelRow { get; set; }
        private string _name; public string Name { get { return _name; } private set { if (_name != value) { _name = value; OnChanged("Name"); } } }
        private string _summary; public string Summary { get { return _summary; } private set { if (_summary != value) { _summary = value; OnChanged("Summary"); } } }
        private bool _isExpanded;
        private bool _isSelected;
        public ObservableCollection<FwItem> Children { get; } = new ObservableCollection<FwItem>();
        /// <summary>
        /// Builds a leaf with its kind fixed. Name and Summary then change only through Update,
        /// which raises a notification for each changed value.
        /// </summary>
        public FwItem(FwKind kind, string name, string summary) { Kind = kind; _name = name; _summary = summary; }
        public void Update(string name, string summary) { Name = name; Summary = summary; }
        public bool IsExpanded { get { return _isExpanded; } set { if (_isExpanded != value) { _isExpanded = value; OnChanged("IsExpanded"); } } }
        public bool IsSelected { get { return _isSelected; } set { if (_isSelected != value) { _isSelected = value; OnChanged("IsSelected"); } } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }

    // Driver Packages tree leaf.
    public sealed class DrvItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Same pattern as FwItem: a fixed kind, a settable key, and an optional add row and delete
        /// row.
        /// </summary>
        public DrvKind Kind { get; private set; }
        public string Key { get; set; } = "";
        public System.Data.DataRow AddRow { get; set; }
        public System.Data.DataRow DelRow { get; set; }
        private string _name; public string Name { get { return _name; } private set { if (_name != value) { _name = value; OnChanged("Name"); } } }
        private string _summary; public string Summary { get { return _summary; } private set { if (_summary != value) { _summary = value; OnChanged("Summary"); } } }
        private bool _isExpanded;
        private bool _isSelected;
        public ObservableCollection<DrvItem> Children { get; } = new ObservableCollection<DrvItem>();
        /// <summary>
        /// Sets the starting texts without raising events. Later changes go through Update.
        /// </summary>
        public DrvItem(DrvKind kind, string name, string summary) { Kind = kind; _name = name; _summary = summary; }
        public void Update(string name, string summary) { Name = name; Summary = summary; }
        public bool IsExpanded { get { return _isExpanded; } set { if (_isExpanded != value) { _isExpanded = value; OnChanged("IsExpanded"); } } }
        public bool IsSelected { get { return _isSelected; } set { if (_isSelected != value) { _isSelected = value; OnChanged("IsSelected"); } } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }

    // Certificates tree leaf.
    public sealed class CertItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Same pattern as FwItem and DrvItem: a fixed kind, with optional add and delete rows that
        /// may each be null.
        /// </summary>
        public CertKind Kind { get; private set; }
        public string Key { get; set; } = "";
        public System.Data.DataRow AddRow { get; set; }
        public System.Data.DataRow DelRow { get; set; }
        private string _name; public string Name { get { return _name; } private set { if (_name != value) { _name = value; OnChanged("Name"); } } }
        private string _summary; public string Summary { get { return _summary; } private set { if (_summary != value) { _summary = value; OnChanged("Summary"); } } }
        private bool _isExpanded;
        private bool _isSelected;
        public ObservableCollection<CertItem> Children { get; } = new ObservableCollection<CertItem>();
        /// <summary>
        /// The starting texts are stored directly. Update is the only path that raises Name or
        /// Summary notifications.
        /// </summary>
        public CertItem(CertKind kind, string name, string summary) { Kind = kind; _name = name; _summary = summary; }
        public void Update(string name, string summary) { Name = name; Summary = summary; }
        public bool IsExpanded { get { return _isExpanded; } set { if (_isExpanded != value) { _isExpanded = value; OnChanged("IsExpanded"); } } }
        public bool IsSelected { get { return _isSelected; } set { if (_isSelected != value) { _isSelected = value; OnChanged("IsSelected"); } } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }

    // Dialogs tree node.
    public sealed class DlgItem : INotifyPropertyChanged
    {
        public DlgKind Kind { get; private set; }
        /// <summary>
        /// Row and DialogName are settable and raise no notification. Nodes below a dialog can use
        /// DialogName to record which dialog they belong to, even when Row is null.
        /// </summary>
        public DataRow Row { get; set; }
        public string DialogName { get; set; } = "";
        private string _name; public string Name { get { return _name; } private set { if (_name != value) { _name = value; OnChanged("Name"); } } }
        private string _summary; public string Summary { get { return _summary; } private set { if (_summary != value) { _summary = value; OnChanged("Summary"); } } }
        private bool _isExpanded;
        private bool _isSelected;
        public ObservableCollection<DlgItem> Children { get; } = new ObservableCollection<DlgItem>();
        /// <summary>
        /// Kind is fixed here, so a node's role in the dialog tree cannot change after
        /// construction.
        /// </summary>
        public DlgItem(DlgKind kind, string name, string summary) { Kind = kind; _name = name; _summary = summary; }
        public void Update(string name, string summary) { Name = name; Summary = summary; }
        public bool IsExpanded { get { return _isExpanded; } set { if (_isExpanded != value) { _isExpanded = value; OnChanged("IsExpanded"); } } }
        public bool IsSelected { get { return _isSelected; } set { if (_isSelected != value) { _isSelected = value; OnChanged("IsSelected"); } } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }

    // ODBC tree node.
    public sealed class OdbcItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Kind is fixed at construction, while Row can be reassigned freely and may be null for
        /// grouping nodes.
        /// </summary>
        public OdbcKind Kind { get; private set; }
        public DataRow Row { get; set; }
        private string _name; public string Name { get { return _name; } private set { if (_name != value) { _name = value; OnChanged("Name"); } } }
        private string _summary; public string Summary { get { return _summary; } private set { if (_summary != value) { _summary = value; OnChanged("Summary"); } } }
        private bool _isExpanded;
        private bool _isSelected;
        public ObservableCollection<OdbcItem> Children { get; } = new ObservableCollection<OdbcItem>();
        public OdbcItem(OdbcKind kind, string name, string summary) { Kind = kind; _name = name; _summary = summary; }
        public void Update(string name, string summary) { Name = name; Summary = summary; }
        public bool IsExpanded { get { return _isExpanded; } set { if (_isExpanded != value) { _isExpanded = value; OnChanged("IsExpanded"); } } }
        public bool IsSelected { get { return _isSelected; } set { if (_isSelected != value) { _isSelected = value; OnChanged("IsSelected"); } } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }

    // INI Files tree node.
    public sealed class IniItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Level is fixed at construction, and IconGeometry and IconBrush both depend only on it,
        /// so a node's icon never changes after it is built.
        /// </summary>
        public IniLevel Level { get; private set; }
        public DataRow Row { get; set; }
        /// <summary>
        /// Public fields hold the file, directory property and section a node sits under, so code
        /// can find matching rows without walking up the tree. They do not notify and cannot be
        /// bound.
        /// </summary>
        public string FileName = "", DirProperty = "", Section = "";
        /// <summary>
        /// A plain flag, with no notification, recording which of two tables the node's row belongs
        /// to.
        /// </summary>
        public bool InRemoveTable { get; set; }
        private string _name; public string Name { get { return _name; } private set { if (_name != value) { _name = value; OnChanged("Name"); } } }
        private string _summary; public string Summary { get { return _summary; } private set { if (_summary != value) { _summary = value; OnChanged("Summary"); } } }
        private bool _isExpanded;
        private bool _isSelected;
        public ObservableCollection<IniItem> Children { get; } = new ObservableCollection<IniItem>();
        public IniItem(IniLevel level, string name, string summary) { Level = level; _name = name; _summary = summary; }
        public Geometry IconGeometry
        {
            get
            {
                // Root, File and Section get their own shapes. Any other level falls through to
                // the entry shape.
                switch (Level)
                {
                    case IniLevel.Root: return MsiIcons.IniFiles;
                    case IniLevel.File: return MsiIcons.IniFile;
                    case IniLevel.Section: return MsiIcons.IniSection;
                    default: return MsiIcons.IniEntry;
                }
            }
        }
        public Brush IconBrush
        {
            get
            {
                // Follows the same cases as IconGeometry, so each level's shape and colour stay
                // paired.
                switch (Level)
                {
                    case IniLevel.Root: return MsiIcons.IniFilesBrush;
                    case IniLevel.File: return MsiIcons.IniFileBrush;
                    case IniLevel.Section: return MsiIcons.IniSectionBrush;
                    default: return MsiIcons.IniEntryBrush;
                }
            }
        }
        public void Update(string name, string summary) { Name = name; Summary = summary; }
        public bool IsExpanded { get { return _isExpanded; } set { if (_isExpanded != value) { _isExpanded = value; OnChanged("IsExpanded"); } } }
        public bool IsSelected { get { return _isSelected; } set { if (_isSelected != value) { _isSelected = value; OnChanged("IsSelected"); } } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }

    // Services tree node: ServiceInstall + ServiceControl of one service.
    public sealed class SvcItem : INotifyPropertyChanged
    {
        /// <summary>
        /// When InstallRow is null, deleted, or has no "ServiceInstall" column, ServiceInstallKey
        /// falls back to Name. Convert.ToString turns a DBNull cell into "", not null, so an empty
        /// key cell yields "" rather than Name.
        /// </summary>
        public DataRow InstallRow { get; set; }
        public DataRow ControlRow { get; set; }
        /// <summary>
        /// A plain count, kept alongside ControlRow and raising no notification.
        /// </summary>
        public int ExtraControlRows { get; set; }
        /// <summary>The ServiceInstall key of the item, or its name when the package does not install it.</summary>
        public string ServiceInstallKey => InstallRow != null && InstallRow.RowState != DataRowState.Deleted && InstallRow.Table.Columns.Contains("ServiceInstall")
            ? Convert.ToString(InstallRow["ServiceInstall"]) ?? Name : Name;
        private string _name; public string Name { get { return _name; } private set { if (_name != value) { _name = value; OnChanged("Name"); } } }
        private string _summary; public string Summary { get { return _summary; } private set { if (_summary != value) { _summary = value; OnChanged("Summary"); } } }
        private bool _isExpanded;
        private bool _isSelected;
        public bool IsRoot { get; set; }
        public ObservableCollection<SvcItem> Children { get; } = new ObservableCollection<SvcItem>();
        /// <summary>
        /// Starts with only texts. InstallRow and ControlRow are attached afterwards and stay null
        /// until set.
        /// </summary>
        public SvcItem(string name, string summary) { _name = name; _summary = summary; }
        public void Update(string name, string summary) { Name = name; Summary = summary; }
        public bool IsExpanded { get { return _isExpanded; } set { if (_isExpanded != value) { _isExpanded = value; OnChanged("IsExpanded"); } } }
        public bool IsSelected { get { return _isSelected; } set { if (_isSelected != value) { _isSelected = value; OnChanged("IsSelected"); } } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }

    // Environment tree leaf; Row is the Environment row.
    public sealed class EnvItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Row is fixed by the constructor, so an item keeps pointing at the same Environment row
        /// even after its texts are updated.
        /// </summary>
        public DataRow Row { get; private set; }
        /// <summary>
        /// Marks the grouping node. It raises no notification.
        /// </summary>
        public bool IsRoot { get; set; }
        private string _name; public string Name { get { return _name; } private set { if (_name != value) { _name = value; OnChanged("Name"); } } }
        private string _summary; public string Summary { get { return _summary; } private set { if (_summary != value) { _summary = value; OnChanged("Summary"); } } }
        private bool _isExpanded;
        private bool _isSelected;
        public ObservableCollection<EnvItem> Children { get; } = new ObservableCollection<EnvItem>();
        public EnvItem(DataRow row, string name, string summary) { Row = row; _name = name; _summary = summary; }
        public void Update(string name, string summary) { Name = name; Summary = summary; }
        public bool IsExpanded { get { return _isExpanded; } set { if (_isExpanded != value) { _isExpanded = value; OnChanged("IsExpanded"); } } }
        public bool IsSelected { get { return _isSelected; } set { if (_isSelected != value) { _isSelected = value; OnChanged("IsSelected"); } } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }

    // Sequence tab row.
    public sealed class SeqRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Row is set only by the constructor. The three display texts are stored as strings and
        /// are updated separately from the row, so they reflect an edit only after the matching
        /// Update method is called.
        /// </summary>
        public DataRow Row { get; private set; }
        private string _seq; public string Seq { get { return _seq; } private set { if (_seq != value) { _seq = value; OnChanged("Seq"); } } }
        private string _action; public string Action { get { return _action; } private set { if (_action != value) { _action = value; OnChanged("Action"); } } }
        private string _condition; public string Condition { get { return _condition; } private set { if (_condition != value) { _condition = value; OnChanged("Condition"); } } }
        public SeqRow(DataRow row, string seq, string action, string condition) { Row = row; _seq = seq; _action = action; _condition = condition; }
        /// <summary>
        /// Each column has its own update method and raises its own notification, so editing one
        /// cell refreshes only that cell's binding.
        /// </summary>
        public void UpdateSeq(string v) { Seq = v; }
        public void UpdateAction(string v) { Action = v; }
        public void UpdateCondition(string v) { Condition = v; }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }

    // Vector icon geometries and brushes for the tree templates.
    public static class MsiIcons
    {
        /// <summary>
        /// Parses the WPF path mini-language and freezes the result. A frozen Freezable is
        /// read-only, can be shared by every tree item and across threads, and skips change
        /// tracking. Each static field calls this once, when the class is first initialised.
        /// </summary>
        private static Geometry Geo(string data) { var g = Geometry.Parse(data); g.Freeze(); return g; }
        /// <summary>
        /// Turns a "#RRGGBB" string into a Color through ColorConverter, then freezes the brush for
        /// the same sharing reasons as Geo. A string it cannot parse would throw while the static
        /// fields are being initialised.
        /// </summary>
        private static Brush Br(string hex) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
        /// <summary>
        /// The static readonly fields are created in textual order the first time MsiIcons is used.
        /// They are shared instances, so no caller may change them, and as frozen objects they
        /// would throw if anyone tried.
        /// </summary>
        public static readonly Geometry Feature = Geo("M12,3 L21,7.5 L12,12 L3,7.5 Z M3,12 L12,16.5 L21,12 M3,16.5 L12,21 L21,16.5");
        public static readonly Geometry Component = Geo("M12,2.5 L21,7 L21,17 L12,21.5 L3,17 L3,7 Z M3,7 L12,11.5 L21,7 M12,11.5 L12,21.5");
        public static readonly Geometry Files = Geo("M6.5,2.5 H14 L18,6.5 V21.5 H6.5 Z M14,2.5 V6.5 H18 M9.5,11 H15 M9.5,14.5 H15 M9.5,18 H13");
        public static readonly Geometry Registry = Geo("M3,4.5 H21 V19.5 H3 Z M3,8.5 H21 M9.5,8.5 V19.5 M5.5,12 H7.5 M5.5,15.5 H7.5 M12.5,12 H18 M12.5,15.5 H18");
        public static readonly Geometry Shortcut = Geo("M13,4 H5 V19 H20 V11 M14,10 L20.5,3.5 M15.5,3.5 H20.5 V8.5");
        public static readonly Geometry Folder = Geo("M3,18.5 V5.5 H9.5 L11.5,8 H21 V18.5 Z");
        public static readonly Geometry IniFiles = Geo("M8,6 H20.5 V21.5 H8 Z M4.5,18 V2.5 H17 V6");
        public static readonly Geometry IniFile = Geo("M6.5,2.5 H17.5 V21.5 H6.5 Z M11,7.5 H9.5 V12 H11 M13,7.5 H14.5 V12 H13 M9.5,16.5 H14.5");
        public static readonly Geometry IniSection = Geo("M10,4 H6 V20 H10 M14,4 H18 V20 H14");
        public static readonly Geometry IniEntry = Geo("M4,7 H20 M4,13 H13 M4,19 H20");
        /// <summary>
        /// Each brush is its own frozen instance. Some INI brushes use the same colour values as
        /// feature-tree brushes, so the INI levels match the colours of the feature kinds.
        /// </summary>
        public static readonly Brush FeatureBrush = Br("#A78BFA");
        public static readonly Brush ComponentBrush = Br("#7C6CF0");
        public static readonly Brush FilesBrush = Br("#4C9AFF");
        public static readonly Brush RegistryBrush = Br("#2FB3A3");
        public static readonly Brush ShortcutBrush = Br("#E8912D");
        public static readonly Brush IniFilesBrush = Br("#7C6CF0");
        public static readonly Brush IniFileBrush = Br("#4C9AFF");
        public static readonly Brush IniSectionBrush = Br("#E8912D");
        public static readonly Brush IniEntryBrush = Br("#2FB3A3");
    }

    // Upgrade tree node.
    public sealed class UpgItem : INotifyPropertyChanged
    {
        /// <summary>
        /// The arrow defaults to "⬆" when not given. The constructor writes the backing fields
        /// directly, so building an item raises no events.
        /// </summary>
        public UpgItem(DataRow row, string title, string sub, string arrow = "⬆") { Row = row; _title = title; _sub = sub; _arrow = arrow; }
        public DataRow Row { get; private set; }
        private string _title; public string Title { get { return _title; } private set { if (_title != value) { _title = value; OnChanged("Title"); } } }
        private string _sub; public string Sub { get { return _sub; } private set { if (_sub != value) { _sub = value; OnChanged("Sub"); } } }
        private string _arrow; public string Arrow { get { return _arrow; } private set { if (_arrow != value) { _arrow = value; OnChanged("Arrow"); } } }
        /// <summary>
        /// This two-argument overload leaves the current arrow unchanged. The three-argument
        /// overload below also replaces the arrow, raising only for the values that differ.
        /// </summary>
        public void Update(string title, string sub) { Title = title; Sub = sub; }
        public void Update(string title, string sub, string arrow) { Title = title; Sub = sub; Arrow = arrow; }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }
}
