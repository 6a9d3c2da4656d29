/*
 * Models captured items of several kinds (registry values, services, environment variables, files,
 * folders, shortcuts, certificates, firewall entries, drivers) as SnapItem rows whose display
 * strings all branch on Category, plus a checkbox tree of RegTreeNode objects over them. For
 * file-like rows, EnrichFromDisk reads the live filesystem and calls shell32 SHGetFileInfo to fill
 * date, size, type text and a small icon. In the tree, toggling one node pushes the new state down
 * to every descendant, can switch ancestors on, and then reports the toggled node to its Owner
 * page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace SwiftPack.Views
{
    /// <summary>
    /// Most properties are plain values; IsIncluded is the only one that raises PropertyChanged, so
    /// the date, size, type and icon written by EnrichFromDisk are not announced to bindings.
    /// </summary>
    public class SnapItem : INotifyPropertyChanged
    {
        
        /// <summary>
        /// New items start included.
        /// </summary>
        private bool _isIncluded = true;
        private ImageSource? _shellIcon;

        // ── Shell icon via SHGetFileInfo ───────────────────────────────────
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct SHFILEINFO
        {
            /// <summary>
            /// Field order and the fixed 260 and 80 character buffers must match the native
            /// structure, since Marshal.SizeOf of this struct is passed as cbSizeFileInfo.
            /// </summary>
            public IntPtr hIcon; public int iIcon; public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]  public string szTypeName;
        }
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// TYPENAME requests the type description, ICON with SMALLICON returns a small icon handle
        /// the caller must release, and USEFILEATTRIBUTES makes the shell work from the attributes
        /// passed in rather than reading the file.
        /// </summary>
        private const uint SHGFI_TYPENAME = 0x400, SHGFI_USEFILEATTRIBUTES = 0x10,
                           SHGFI_ICON = 0x100, SHGFI_SMALLICON = 0x1;

        public bool  IsIncluded
        {
            get => _isIncluded;
            set { _isIncluded = value; OnPropertyChanged(nameof(IsIncluded)); }
        }

        public bool   IsManual     { get; set; }

        public string Category     { get; set; } = "";
        public string DisplayPath  { get; set; } = "";
        public string SourceOnDisk { get; set; } = "";
        public string DriverFolder { get; set; } = "";
        private string _value = "";
        public string Value
        {
            // A Registry row with an empty value name reads back as "(Default)", while the setter
            // keeps the empty string; other categories return exactly what was stored.
            get => Category == "Registry" && string.IsNullOrEmpty(_value) ? "(Default)" : _value;
            set => _value = value;
        }
        public string Data         { get; set; } = "";
        public string DataType     { get; set; } = "";
        public string ServiceStatus{ get; set; } = "";
        public string CommandLine  { get; set; } = "";

        /// <summary>
        /// One column shared by several categories: Registry shows Data, Service shows
        /// ServiceStatus, EnvVar shows EnvScope, and anything else shows nothing.
        /// </summary>
        public string RegistryData =>
            Category == "Registry" ? Data : Category == "Service" ? ServiceStatus :
            Category == "EnvVar" ? EnvScope : "";
        /// <summary>
        /// For EnvVar rows, "Machine" in any letter case becomes "System" and any other non-empty
        /// Data such as "User" passes through unchanged.
        /// </summary>
        public string EnvScope => Category != "EnvVar" ? "" :
            Data.Equals("Machine", StringComparison.OrdinalIgnoreCase) ? "System" :
            !string.IsNullOrEmpty(Data) ? Data : "";

        // ── Open-in-app ───────────────────────────────────────────────────
        public string OpenPath  => Category == "Registry"    ? "reg://" + DisplayPath :
                                   Category == "EnvVar"      ? "envvar://" :
                                   Category == "Service"     ? "service://" :
                                   Category == "Certificate" ? "cert://" :
                                   Category == "Firewall"    ? "firewall://" :
                                   DisplayPath;
        /// <summary>
        /// Environment and Service rows share one glyph; file-like categories get an empty string
        /// here and use ShellIcon instead.
        /// </summary>
        public string OpenIcon  => Category == "Registry"    ? "🗝" :
                                   Category == "EnvVar"      ? "⚙" :
                                   Category == "Service"     ? "⚙" :
                                   Category == "Certificate" ? "🔒" :
                                   Category == "Firewall"    ? "🛡" : "";
        public ImageSource? ShellIcon => _shellIcon;

        /// <summary>
        /// Folder rows open the folder itself, and every category not listed falls through to
        /// opening its path in Explorer.
        /// </summary>
        public string OpenTooltip => Category == "Registry"    ? "Open in Registry Editor: " + DisplayPath :
                                     Category == "EnvVar"      ? "Open Environment Variables" :
                                     Category == "Service"     ? "Open Services (services.msc)" :
                                     Category == "Certificate" ? "Open Certificate Manager (certmgr.msc)" :
                                     Category == "Firewall"    ? "Open Windows Firewall (wf.msc)" :
                                     Category == "Folder"      ? "Open folder: " + DisplayPath :
                                     "Open in Explorer: " + DisplayPath;

        /// <summary>
        /// The type column reuses fields by category: Service rows keep their type in Data, and
        /// file-like rows show the shell type text, falling back to the category name until
        /// EnrichFromDisk has filled it.
        /// </summary>
        public string RegType =>
            Category == "Registry" ? DataType :
            Category == "Service"  ? Data :
            Category is "File" or "Shortcut" or "Folder"
                ? (!string.IsNullOrEmpty(_fileType) ? _fileType : Category) :
            Category switch { "Certificate" => "Certificate", "Firewall" => "Firewall",
                              "EnvVar" => "Environment", "Driver" => "Driver", _ => Category };

        /// <summary>
        /// These stay empty until EnrichFromDisk succeeds for a file-like row.
        /// </summary>
        private string _fileType = "";
        public  string FileDate => _fileDate;
        public  string FileSize => _fileSize;
        private string _fileDate = "";
        private string _fileSize = "";

        // ── Disk-only: populate Date/Type from live filesystem ──────────
        public void EnrichFromDisk()
        {
            // Other categories never touch the disk.
            if (Category != "File" && Category != "Folder" && Category != "Shortcut") return;
            try
            {
                // A Folder row whose directory no longer exists falls through to the File.Exists
                // branch below.
                if (Category == "Folder" && Directory.Exists(DisplayPath))
                {
                    var di = new DirectoryInfo(DisplayPath);
                    // Local last-write time, formatted day first.
                    _fileDate = di.LastWriteTime.ToString("dd/MM/yyyy HH:mm");
                    _fileType = "File folder";
                    try
                    {
                        // Recursive sum over all files beneath the folder; a file whose length
                        // can't be read counts as 0, and if enumeration itself throws, the size is
                        // left blank.
                        long total = di.EnumerateFiles("*", SearchOption.AllDirectories)
                            .Sum(f => { try { return f.Length; } catch { return 0L; } });
                        // An empty folder shows a blank size rather than "0 B".
                        _fileSize = total == 0 ? "" : FormatFileSize(total);
                    }
                    catch { _fileSize = ""; }
                    // SHGetFileInfo for folder icon
                    _shellIcon = ExtractShellIcon(DisplayPath, true);
                }
                else if (File.Exists(DisplayPath))
                {
                    var fi = new FileInfo(DisplayPath);
                    _fileDate = fi.LastWriteTime.ToString("dd/MM/yyyy HH:mm");
                    // Unlike folders, a zero-byte file shows "0 B".
                    _fileSize = FormatFileSize(fi.Length);
                    _fileType = GetShellFileType(DisplayPath);
                    // SHGetFileInfo for file icon
                    _shellIcon = ExtractShellIcon(DisplayPath, false);
                }
            }
            catch { }
        }

        private static ImageSource? ExtractShellIcon(string path, bool isFolder)
        {
            try
            {
                var shfi = new SHFILEINFO();
                uint flags = SHGFI_ICON | SHGFI_SMALLICON | SHGFI_USEFILEATTRIBUTES;
                // Standard directory and normal-file attribute values; with USEFILEATTRIBUTES the
                // icon follows these and the extension, so it is the generic icon for the type.
                uint attr  = isFolder ? (uint)0x10 : (uint)0x80;
                var hr = SHGetFileInfo(path, attr, ref shfi, (uint)Marshal.SizeOf(shfi), flags);
                // A failed call or a missing handle yields no icon, and the row falls back to
                // OpenIcon.
                if (hr == IntPtr.Zero || shfi.hIcon == IntPtr.Zero) return null;
                var bmp = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    shfi.hIcon, System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                // The handle returned under SHGFI_ICON belongs to the caller, so it is released
                // once the bitmap has been created from it.
                DestroyIcon(shfi.hIcon);
                // Freezing makes the bitmap read-only so it can be used from threads other than
                // the one that created it.
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        // Format byte count as explorer-style string
        private static string FormatFileSize(long bytes)
        {
            // KB and MB round up, so 1025 bytes gives (1025+1023)/1024 = 2 KB and 1048575 bytes
            // gives 1,024 KB; GB keeps one decimal, so 1610612736 bytes gives 1.5 GB.
            if (bytes == 0) return "0 B";
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1048576) return ((bytes + 1023) / 1024).ToString("N0") + " KB";
            if (bytes < 1073741824) return ((bytes + 1048576 - 1) / 1048576).ToString("N0") + " MB";
            return (bytes / 1073741824.0).ToString("N1") + " GB";
        }

        private static string GetShellFileType(string path)
        {
            try
            {
                // Lower-cased so the fallback table matches ".EXE" and ".exe" alike.
                var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
                var shfi = new SHFILEINFO();
                uint flags = SHGFI_TYPENAME | SHGFI_USEFILEATTRIBUTES;
                // The return value is ignored; if the shell provides no type name, szTypeName
                // stays empty and the table below is used.
                SHGetFileInfo(path, 0x80, ref shfi, (uint)Marshal.SizeOf(shfi), flags);
                var t = shfi.szTypeName?.Trim() ?? "";
                if (!string.IsNullOrEmpty(t)) return t;
                // Unknown extensions become upper-case labels, so ".abc" gives "ABC File", and a
                // path without an extension gives "File".
                return ext switch
                {
                    ".exe" => "Application",                  ".msi" => "Windows Installer Package",
                    ".dll" => "Application Extension",         ".lnk" => "Shortcut",
                    ".url" => "Internet Shortcut",             ".txt" => "Text Document",
                    ".pdf" => "PDF Document",                  ".zip" => "Compressed (zipped) Folder",
                    ".ini" => "Configuration Settings",        ".xml" => "XML Document",
                    ".json"=> "JSON File",                     ".log" => "Text Document",
                    ".bat" => "Windows Batch File",            ".ps1" => "Windows PowerShell Script",
                    ".reg" => "Registration Entries",          ".dat" => "DAT File",
                    _      => string.IsNullOrEmpty(ext) ? "File" : ext.TrimStart('.').ToUpperInvariant() + " File",
                };
            }
            catch { return ""; }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    // ── RegTreeNode — CheckBox treeview node ─────────────────────────────
    public class RegTreeNode : INotifyPropertyChanged
    {
        public string Name { get; set; } = "";
        public string Icon { get; set; } = "🗝";
        public string FullPath { get; set; } = "";
        public string OriginalPath { get; set; } = "";
        public bool   IsLeaf { get; set; }
        /// <summary>
        /// Notifies only on an actual change.
        /// </summary>
        public bool   IsExpanded { get => _isExpanded; set { if (_isExpanded != value) { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); } } }
        public RegTreeNode? Parent { get; set; }
        public ObservableCollection<RegTreeNode> Children { get; } = new();
        /// <summary>
        /// The SnapItems represented by this node, kept for leaves.
        /// </summary>
        public List<SnapItem> Items { get; } = new(); // leaf source items

        /// <summary>
        /// Nodes start checked, matching SnapItem.IsIncluded defaulting to true.
        /// </summary>
        private bool _isChecked = true;
        private bool _isExpanded;
        /// <summary>
        /// Per-node flag that blocks re-entry into the cascade while this node is already
        /// propagating a change.
        /// </summary>
        private bool _suppress; // suppress cascade during recalc
        /// <summary>
        /// Receives only the node the user toggled; descendants and ancestors changed as a side
        /// effect are not reported separately, so the owner must handle the whole subtree itself.
        /// </summary>
        public ValidateSourcePage? Owner { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
                if (_suppress) return;
                _suppress = true;
                try
                {
                    // Order matters: descendants are updated first, then ancestors, then the
                    // owner, so the owner sees the final state of the tree.
                    foreach (var c in Children) c.SetCheckedCascade(value);
                    Parent?.RecalcFromChildren();
                    Owner?.ApplyRegNodeCheck(this, value);
                }
                finally { _suppress = false; }
            }
        }

        public void SetCheckedCascade(bool value)
        {
            // Writes the field directly instead of using IsChecked, so descendants neither
            // recalculate their parents nor call Owner; this also holds for each deeper level of
            // the recursion.
            if (_isChecked != value) { _isChecked = value; OnPropertyChanged(nameof(IsChecked)); }
            foreach (var c in Children) c.SetCheckedCascade(value);
        }

        public void RecalcFromChildren()
        {
            // Leaves have nothing to aggregate, so the climb ends at a childless node.
            if (Children.Count == 0) return;
            // Parent turns ON if at least one child is checked
            bool anyOn = false; foreach (var c in Children) if (c.IsChecked) { anyOn = true; break; }
            // Parent only goes ON, never forcibly OFF — user controls OFF explicitly
            if (anyOn && !_isChecked) { _isChecked = true; OnPropertyChanged(nameof(IsChecked)); }
            // Keeps climbing to the root even when this node was unchanged, so every ancestor with
            // a checked child ends up checked.
            Parent?.RecalcFromChildren();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
