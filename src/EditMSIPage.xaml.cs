/*
 * Holds the state of the MSI editing page, grouped by editor area: environment, services, INI
 * files, searches, ODBC, dialogs, scheduled tasks, certificates, drivers, firewall, files,
 * registry, shortcuts, features, custom actions, upgrade, transforms, find/replace and panning. It
 * also holds named numeric codes from the Windows Installer tables and Windows APIs those areas
 * deal with. LoadPropertyConfig reads an optional JSON file whose "Properties" block replaces the
 * contents of the shared _propOptions dictionary, which maps a property name to its allowed values
 * and default. The dictionary changes only when a file is found and contains that block, so the
 * existing entries otherwise stay in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace SwiftPack.Views
{
    // Product-table properties with closed value sets. Key = Property.Property;
    // Options == null means the Value is free text. A "Properties" block in EditMSI.json
    // replaces these definitions (see LoadPropertyConfig).
    public partial class EditMSIPage : Page
    {
        private Dictionary<string, string> _copiedRowValues;
        private int _preloadGeneration;
        private DispatcherTimer _preloadTimer;
        private bool _preloadComplete;
        private DataRow _watchedAddedRow;
        private bool _promptingIncomplete;
        private bool _saveSucceeded;
        private bool _suppressTableValidation;
        private bool _fitScheduled;
        private bool _transformAutoShown;
        private CancellationTokenSource _validateCts;
        private const int ValidationRowCap = 50000;
        private bool _panelCollapsed;
        private TextBlock _lastHitText;
        private BindingBase _lastHitBinding;
        private bool _formMode;
        private bool _editingUnlocked;
        private bool _loadingForm;
        private DataView _gridView;
        private DataView _propsView;

        // ---- environment ----
        private TableState _envSt;
        private DataRow _envEditRow;
        private bool _envEditorLoading;
        /// <summary>
        /// These are the sequence numbers of the standard RemoveEnvironmentStrings and
        /// WriteEnvironmentStrings actions; the lower number orders removal ahead of writing.
        /// </summary>
        private const int SeqRemoveEnvironmentStrings = 3300;
        private const int SeqWriteEnvironmentStrings = 5200;

        // ---- services ----
        private const int SvcOwnProcess = 16;
        /// <summary>
        /// These are ServiceInstall values. Service types are 16 or 32, and 256 is a flag added to
        /// either. Start types are 2 to 4, and error control is 0, 1 or 3. 32768 is a bit added to
        /// an error-control value, so normal and vital together is 1 + 32768 = 32769.
        /// </summary>
        private const int SvcShareProcess = 32;
        private const int SvcInteractive = 256;
        private const int SvcAutoStart = 2;
        private const int SvcDemandStart = 3;
        private const int SvcDisabled = 4;
        private const int SvcErrorIgnore = 0;
        private const int SvcErrorNormal = 1;
        private const int SvcErrorCritical = 3;
        private const int SvcErrorVital = 32768;
        /// <summary>
        /// These are ServiceControl Event bits. Install-time start, stop and delete are 1, 2 and 8,
        /// and the uninstall-time ones are 16, 32 and 128. Stop on install plus delete on uninstall
        /// is 2 + 128 = 130.
        /// </summary>
        private const int SvcEvtStart = 1;
        private const int SvcEvtStop = 2;
        private const int SvcEvtDelete = 8;
        private const int SvcEvtUninstallStart = 16;
        private const int SvcEvtUninstallStop = 32;
        private const int SvcEvtUninstallDelete = 128;
        private TableState _svcSt;
        private TableState _svcCtlSt;
        private SvcItem _svcSel;
        private bool _svcEditorLoading;

        // ---- INI files ----
        private const int IniAddLine = 0;
        /// <summary>
        /// These are IniFile Action codes. 0 writes or overwrites a key line, 1 writes it only if
        /// absent and 2 deletes it. 3 and 4 add or remove one entry in the key's comma-separated
        /// value.
        /// </summary>
        private const int IniCreateLine = 1;
        private const int IniRemoveLine = 2;
        private const int IniAddTag = 3;
        private const int IniRemoveTag = 4;
        private TableState _iniSt;
        private TableState _iniRemoveSt;
        private bool _iniEditorLoading;

        // ---- searches ----
        private const int LocTypeDirectory = 0;
        /// <summary>
        /// These are locator Type values. 0, 1 and 2 select a directory, file or raw registry value
        /// search. 16 is a flag added to one of them to use the 64-bit view, so a 64-bit file
        /// search is 1 + 16 = 17.
        /// </summary>
        private const int LocTypeFileName = 1;
        private const int LocTypeRawValue = 2;
        private const int LocType64bit = 16;
        private TableState _srchAppSt;
        private bool _srchEditorLoading;

        // ---- ODBC ----
        private const int OdbcPerMachine = 0;
        /// <summary>
        /// These are ODBC data source Registration values: 0 registers per machine and 1 per user.
        /// </summary>
        private const int OdbcPerUser = 1;
        private TableState _odbcDrvSt;
        private bool _odbcEditorLoading;
        private DataView _odbcAttrView;

        // ---- dialogs ----
        private TableState _dlgSt;
        private bool _dlgEditorLoading;

        // ---- scheduled tasks ----
        private const int TaskCaType = 3106;
        /// <summary>
        /// 3106 is custom action type 34, an executable run from a directory, plus 1024 for
        /// deferred execution and 2048 for no impersonation.
        /// </summary>
        private const string TaskCreatePrefix = "SwpTaskCreate_";
        private const string TaskRemovePrefix = "SwpTaskRemove_";
        private TableState _taskCaSt;
        private bool _taskEditorLoading;

        // ---- dialog canvas ----
        private const double DlgUnitScaleDefault = 1.5;
        private DlgItem _dlgCanvasDialog;
        private DlgItem _dlgDragItem;
        private Point _dlgDragStart;
        private int _dlgDragX;
        private int _dlgDragY;
        private int _dlgDragW;
        private int _dlgDragH;
        private bool _dlgResizing;

        // ---- certificates ----
        private const int CertCaSystem = 3106;
        /// <summary>
        /// This uses the same composition as 3106 without the 2048 bit, so 1058 = 34 + 1024 runs
        /// deferred under the installing user's identity.
        /// </summary>
        private const int CertCaUser = 1058;
        private const string CertAddPrefix = "SwpCertAdd_";
        private const string CertDelPrefix = "SwpCertDel_";
        private TableState _certCaSt;
        private bool _certEditorLoading;

        // ---- drivers ----
        private const int DrvCaType = 3106;
        private const string DrvAddPrefix = "SwpDrvAdd_";
        private const string DrvDelPrefix = "SwpDrvDel_";
        private TableState _drvCaSt;
        private bool _drvEditorLoading;

        // ---- firewall ----
        private const int FwCaType = 3106;
        private const string FwAddPrefix = "SwpFwAdd_";
        private const string FwDelPrefix = "SwpFwDel_";
        /// <summary>
        /// These are the IP protocol numbers for TCP and UDP.
        /// </summary>
        private const int FwProtoTcp = 6;
        private const int FwProtoUdp = 17;
        /// <summary>
        /// Profile bits combine, so domain plus private is 1 | 2 = 3. FwProfileAll sets every bit
        /// below the sign bit, not just these three.
        /// </summary>
        private const int FwProfileDomain = 1;
        private const int FwProfilePrivate = 2;
        private const int FwProfilePublic = 4;
        private const int FwProfileAll = 0x7FFFFFFF;
        private TableState _fwCaSt;
        private bool _fwEditorLoading;

        // ---- files ----
        private ObservableCollection<FileRow> _dirFileRows;
        private ObservableCollection<DirNode> _dirRoots;

        // ---- registry ----
        private const int PermFull        = 0x1F01FF;
        /// <summary>
        /// The Perm* values are file access masks ranging from full control down to write. The
        /// PermKey* values are the registry key masks for all access, read and write.
        /// </summary>
        private const int PermModify      = 0x1301BF;
        private const int PermReadExecute = 0x1200A9;
        private const int PermRead        = 0x120089;
        private const int PermWrite       = 0x100116;
        private const int PermKeyAll      = 0x0F003F;
        private const int PermKeyRead     = 0x020019;
        private const int PermKeyWrite    = 0x020006;
        private ObservableCollection<RegNode> _regRoots;
        private ObservableCollection<RegValueRow> _regValueRows;
        private RegValueRow _regEditRow;
        private bool _regEditorLoading;

        // ---- shortcuts ----
        private ObservableCollection<DirNode> _scRoots;
        private DirNode _scEditNode;
        private bool _scEditorLoading;
        private DataRow _scClipShortcut;
        private DataRow _scClipFolder;

        // ---- features ----
        private ObservableCollection<FeatureNode> _featRoots;
        private string _propsComp; // Component whose properties the props card edits
        private DataRow _featEditRow;
        private FeatureNode _featEditNode;
        private bool _featEditorLoading;
        private ObservableCollection<RegNode> _featRegRoots;
        private ObservableCollection<DirNode> _featScRoots;

        // ---- custom actions / sequences ----
        private TableState _caSt;
        private DataRow _caEditRow;
        private bool _caEditorLoading;
        private bool _seqPopulating;
        private ObservableCollection<CaItem> _caAll;
        private ObservableCollection<SeqRow> _seqAll;
        private SeqRow _seqEditItem;
        private bool _seqEditorLoading;

        // ---- upgrade ----
        private TableState _upgSt;
        private DataRow _upgEditRow;
        private bool _upgEditorLoading;

        // ---- component form ----
        private string _formComp;
        private bool _compFormLoading;
        private bool _compHooked;
        /// <summary>
        /// It is static, so every instance of the page shares one list.
        /// </summary>
        private static List<KeyValuePair<string, string>> _msiFolderRoots;

        // ---- transform ----
        private bool _viewingTransform;

        // ---- find / replace ----
        private Window _replaceWin;
        private TextBox _frFind;
        private TextBox _frReplace;
        private CheckBox _frWhole;
        private CheckBox _frCase;
        private CheckBox _frCurrentOnly;
        private Button _frNext;
        private Button _frRep;
        private Button _frRepAll;

        // ---- panning / keys ----
        private bool _panWired;
        private ScrollViewer _panSv;
        private bool _panActive;
        private Point _panStart;
        private Point _panLast;
        private double _panAccumY;
        private bool _keysWired;

        /// <summary>
        /// Loads property options from EditMSI.json (the installed Templates folder first, then
        /// the Resources folder). A "Properties" block replaces the built-in definitions.
        /// </summary>
        private void LoadPropertyConfig()
        {
            try
            {
                // The installed Templates copy wins. The Resources copy beside the executable is
                // used only when that one is absent. With neither, the method returns before
                // touching _propOptions.
                var stdPath = @"C:\Program Files\Solvelix\SwiftPack Studio\Templates\EditMSI.json";
                var loc = Path.Combine(AppContext.BaseDirectory, "Resources", "EditMSI.json");
                var path = File.Exists(stdPath) ? stdPath : File.Exists(loc) ? loc : "";
                if (path.Length == 0) return;

                // Trailing commas are accepted. A parse failure reaches the catch before anything
                // is cleared, so the current entries survive. The document is disposed when the
                // method exits.
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path),
                    new System.Text.Json.JsonDocumentOptions { AllowTrailingCommas = true });
                // A file with no top-level Properties member also leaves the current entries
                // untouched.
                if (!doc.RootElement.TryGetProperty("Properties", out var pr)) return;
                // The dictionary is cleared only at this point, so a found block replaces earlier
                // entries instead of merging with them. If a later step throws, the catch leaves
                // only the entries added before the failure.
                _propOptions.Clear();
                // Each member name becomes the dictionary key. The dictionary compares names
                // ignoring case, so "ALLUSERS" and "allusers" are one entry. If a name repeats in the object, the indexer assignment lets the later
                // entry win.
                foreach (var p in pr.EnumerateObject())
                {
                    // Example: {"ALLUSERS":{"Options":["1","2"],"Default":"1"}} yields (["1","2"],
                    // "1"). A member with neither key gets an empty list and an empty default,
                    // never null.
                    var opts = new List<string>();
                    var def = "";
                    // Options must be an array of strings. Any other JSON kind makes
                    // EnumerateArray or GetString throw, which ends the load through the catch. A
                    // JSON null element becomes "".
                    if (p.Value.TryGetProperty("Options", out var o))
                        foreach (var x in o.EnumerateArray()) opts.Add(x.GetString() ?? "");
                    // A non-string Default throws the same way. A null Default is stored as "".
                    if (p.Value.TryGetProperty("Default", out var d)) def = d.GetString() ?? "";
                    _propOptions[p.Name] = (opts, def);
                }
            }
            catch { /* configuration file is optional */ }
        }
    }
}
