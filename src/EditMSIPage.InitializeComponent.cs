/*
 * Builds the whole WPF layout of the MSI editing page in code, with no XAML: every named control
 * is created, has its event handlers attached and is placed into a toolbar, a tables view, a form
 * view of per-category panels, a collapsible results panel and a status bar. The fields assigned
 * here are the shared state that the page's handlers read and write, so they stay null until
 * InitializeComponent has run. The Tag strings set here tell several handlers which category,
 * property, summary entry, dialog sub-table or zoom step a control stands for.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        internal Button BtnFormView;
        internal Button BtnTablesView;
        internal Button BtnSearchNext;
        /// <summary>
        /// Holds the search field, its match count and the clear button as one toolbar item.
        /// </summary>
        internal Border SearchBox;
        internal TextBlock TxtSearchPlaceholder;
        internal TextBox TxtSearch;
        internal TextBlock TxtSearchCount;
        internal Button BtnClearSearch;
        internal Button BtnSearchPrev;
        internal Button BtnSaveMsi;
        internal Button BtnViewMst;
        internal Button BtnCreateMst;
        internal Button BtnOpenMsi;
        internal TextBox TxtMsiPath;
        internal Button BtnRemoveDesktop;
        internal Button BtnApplyProps;
        internal Button BtnValidate;
        internal Button BtnViewChanges;
        internal Button BtnMsiSettings;
        internal Button BtnMsiNew;
        internal Button BtnAddRow;
        internal Button BtnDeleteRow;
        internal Button BtnCopyRow;
        internal Button BtnPasteRow;
        /// <summary>
        /// Starts collapsed. It sits right after Validate in the toolbar.
        /// </summary>
        internal Button BtnCancelValidate;
        /// <summary>
        /// PreviewKeyDown lets its handler see keys before the list or grid inside it. It holds a
        /// split between the table list, 240 wide, and GridRows.
        /// </summary>
        internal Grid TablesViewRoot;
        internal TextBlock TxtTablesHeader;
        internal ListBox LstTables;
        /// <summary>
        /// Its context menu reuses the toolbar's add, delete, copy and paste handlers, so both
        /// entry points run the same code.
        /// </summary>
        internal DataGrid GridRows;
        internal ContextMenu GridRowsContextMenu;
        internal MenuItem CtxSearch;
        internal MenuItem CtxSearchReplace;
        internal MenuItem CtxAddRow;
        internal MenuItem CtxDeleteRow;
        internal MenuItem CtxCopyRow;
        internal MenuItem CtxPasteRow;
        /// <summary>
        /// Placed with TablesViewRoot in a single Overlay that fills the rest of the page.
        /// </summary>
        internal Grid FormViewRoot;
        /// <summary>
        /// The Tags take four shapes: "product", "sequences", "group:mergemod", or "table:"
        /// followed by a table name.
        /// </summary>
        internal ListBox LstCategories;
        internal ScrollViewer FormProductScroll;
        internal TextBox FpProductName;
        internal TextBox FpProductVersion;
        internal TextBox FpManufacturer;
        internal Button BtnRegenProduct;
        internal TextBox FpProductCode;
        internal Button BtnRegenUpgrade;
        internal TextBox FpUpgradeCode;
        internal Button BtnBrowseInstallDir;
        /// <summary>
        /// Unlike its neighbours, its Tag is "installdir" rather than a "prop:" name.
        /// </summary>
        internal TextBox FpInstallDir;
        internal TextBlock FpInstallDirHint;
        internal Button BtnEditLaunchCond;
        /// <summary>
        /// A plain read-only TextBox rather than a CreateFormField box, so it has no commit on
        /// focus loss. It changes through BtnEditLaunchCond.
        /// </summary>
        internal TextBox FpLaunchCond;
        internal Button BtnBrowseArpIcon;
        internal TextBox FaProductIcon;
        internal TextBox FaContact;
        internal TextBox FaPhone;
        internal TextBox FaSupportUrl;
        internal TextBox FaUpdateUrl;
        internal TextBox FaHelpLink;
        /// <summary>
        /// All four ARP check boxes share ChkArp_Click and are told apart only by their "flag:"
        /// Tag.
        /// </summary>
        internal CheckBox ChkHideModify;
        internal CheckBox ChkHideRepair;
        internal CheckBox ChkHideRemove;
        internal CheckBox ChkSystemComponent;
        /// <summary>
        /// The summary fields are tagged "sum:" plus a summary information property number. For
        /// example, Title is 2 and Schema is 14.
        /// </summary>
        internal TextBox FsTitle;
        internal TextBox FsSubject;
        internal TextBox FsAuthor;
        internal TextBox FsKeywords;
        internal TextBox FsComments;
        /// <summary>
        /// The code page, UAC and platform combo boxes carry no Tag. Each one has its own
        /// SelectionChanged handler instead.
        /// </summary>
        internal ComboBox FsCodePage;
        internal Button BtnRegenPackageCode;
        internal TextBox FsPackageCode;
        internal ComboBox FsUac;
        internal TextBox FsLanguage;
        internal Button BtnPickLanguage;
        internal ComboBox FsPlatform;
        internal TextBox FsSchema;
        internal DockPanel FormGridPanel;
        internal Button FormDeleteRow;
        internal Button FormAddRow;
        internal TextBlock FormGridTitle;
        internal TextBox TxtGridFilter;
        /// <summary>
        /// Starts collapsed around FormGroupStrip.
        /// </summary>
        internal Border FormGroupStripHost;
        internal WrapPanel FormGroupStrip;
        internal DataGrid FormGrid;
        internal DockPanel FormPropsPanel;
        internal TextBlock PropCount;
        internal Button PropPrev;
        internal Button PropNext;
        internal TextBlock PropSearchCount;
        internal TextBox PropSearch;
        internal TextBlock PropSearchPh;
        internal Button BtnAddProp;
        internal TextBox TxtNewPropName;
        internal TextBox TxtNewPropValue;
        /// <summary>
        /// Rows come from PropertyRowTemplate. Stretching lets each row fill the list's width.
        /// </summary>
        internal ListBox PropList;
        internal DockPanel FormFilesPanel;
        internal TextBlock FileCount;
        internal Button FilePrev;
        internal Button FileNext;
        internal TextBlock FileSearchCount;
        internal TextBox FileSearch;
        internal TextBlock FileSearchPh;
        internal TreeView DirTree;
        /// <summary>
        /// Starts with one empty child so WPF treats it as a submenu and raises SubmenuOpened.
        /// </summary>
        internal MenuItem MiShowPredefined;
        internal MenuItem MiDirRename;
        internal MenuItem MiDirDelete;
        internal TextBlock DirFilesTitle;
        internal DataGrid DirFileList;
        internal DockPanel FormRegistryPanel;
        internal TextBlock RegCount;
        internal Button RegPrev;
        internal Button RegNext;
        internal TextBlock RegSearchCount;
        internal TextBox RegSearch;
        internal TextBlock RegSearchPh;
        internal TreeView RegTree;
        internal MenuItem MiRegRename;
        internal MenuItem MiRegDelete;
        internal MenuItem MiRegPermissions;
        internal TextBlock RegValuesTitle;
        internal DataGrid RegValueList;
        /// <summary>
        /// Fixed at 240 high and docked below RegValueList, so the value list takes the remaining
        /// height.
        /// </summary>
        internal ScrollViewer RegValueEditorHost;
        internal DockPanel FormShortcutsPanel;
        internal TextBlock ScCount;
        internal TreeView ScTree;
        internal MenuItem ScMenuNewFolder;
        internal MenuItem ScMenuNewShortcut;
        internal Separator ScMenuSep1;
        internal MenuItem ScMenuRename;
        internal MenuItem ScMenuDelete;
        internal MenuItem ScMenuCopy;
        internal MenuItem ScMenuPaste;
        internal Separator ScMenuSep2;
        internal MenuItem ScMenuExpand;
        internal MenuItem ScMenuCollapse;
        internal ScrollViewer ScEditorHost;
        internal DockPanel FormFeaturesPanel;
        internal TextBlock FeatCount;
        internal Button FeatPrev;
        internal Button FeatNext;
        internal TextBlock FeatSearchCount;
        internal TextBox FeatSearch;
        internal TextBlock FeatSearchPh;
        internal TreeView FeatTree;
        internal MenuItem MiNewFeature;
        internal MenuItem MiEditFeature;
        internal MenuItem MiDeleteFeature;
        internal MenuItem MiRenameFeature;
        internal Separator SepFeat;
        internal MenuItem MiNewComponent;
        internal MenuItem MiAddComponent;
        internal MenuItem MiEditComponent;
        internal MenuItem MiRemoveComponent;
        internal MenuItem MiRenameComponent;
        internal MenuItem MiAddFiles;
        internal Separator SepFeatView;
        internal MenuItem MiFeatExpand;
        internal MenuItem MiFeatCollapse;
        internal TextBlock FeatCompTitle;
        /// <summary>
        /// This column and the splitter column start at width 0, which hides the registry and
        /// shortcut side trees until they are opened.
        /// </summary>
        internal ColumnDefinition FeatSideCol;
        internal ColumnDefinition FeatSideSplitCol;
        /// <summary>
        /// Reuses RegTree_RightDown, and FeatScTree reuses ScTree_RightDown, so one handler serves
        /// each pair of trees.
        /// </summary>
        internal TreeView FeatRegTree;
        internal TreeView FeatScTree;
        internal GridSplitter FeatSideSplit;
        /// <summary>
        /// Shares a cell with FeatCompForm and FeatFeatureForm. Both forms start collapsed, so this
        /// list shows first.
        /// </summary>
        internal DataGrid FeatCompList;
        internal MenuItem MiCompSetKeyPath;
        internal MenuItem MiCompClearKeyPath;
        internal MenuItem MiCompDelete;
        internal ScrollViewer FeatCompForm;
        /// <summary>
        /// Editable, so a value can be typed as well as picked.
        /// </summary>
        internal ComboBox CompDest;
        internal TextBlock CompDestPath;
        internal TextBox CompGuid;
        internal TextBox CompKey;
        internal TextBox CompCond;
        internal RadioButton CompLocLocal;
        internal RadioButton CompLocSource;
        internal RadioButton CompLocOptional;
        internal CheckBox CompPerm;
        internal CheckBox CompNever;
        internal CheckBox Comp64;
        internal CheckBox CompUninst;
        internal CheckBox CompShared;
        internal ScrollViewer FeatFeatureForm;
        internal DockPanel FormCustomActionsPanel;
        internal TextBlock CaCount;
        internal Button CaPrev;
        internal Button CaNext;
        internal TextBlock CaSearchCount;
        internal TextBox CaSearch;
        internal TextBlock CaSearchPh;
        /// <summary>
        /// A TreeView despite its name. Like most category trees, it routes right-clicks to
        /// RegTree_RightDown.
        /// </summary>
        internal TreeView CaList;
        /// <summary>
        /// Gets four typed sub-items. DLL gets two, VBScript four, JScript four and Nested three.
        /// Set Property, Set Directory and Error get none and send their own Click to
        /// CaNewTyped_Click.
        /// </summary>
        internal MenuItem MiCaNewExe;
        internal MenuItem MiCaNewDll;
        internal MenuItem MiCaNewVbs;
        internal MenuItem MiCaNewJs;
        internal MenuItem MiCaNewSetProp;
        internal MenuItem MiCaNewSetDir;
        internal MenuItem MiCaNewNested;
        internal MenuItem MiCaNewError;
        internal Separator SepCaNew;
        /// <summary>
        /// Goes to CaNew_Click rather than the typed handler.
        /// </summary>
        internal MenuItem MiCaNewChoose;
        internal MenuItem MiCaRename;
        internal MenuItem MiCaDelete;
        internal ScrollViewer CaEditorHost;
        internal DockPanel FormEnvPanel;
        internal TextBlock EnvCount;
        internal TreeView EnvTree;
        internal MenuItem MiEnvNew;
        internal MenuItem MiEnvDelete;
        internal ScrollViewer EnvEditorHost;
        internal DockPanel FormServicesPanel;
        internal TextBlock SvcCount;
        internal TreeView SvcTree;
        internal MenuItem MiSvcNew;
        internal MenuItem MiSvcDelete;
        internal ScrollViewer SvcEditorHost;
        internal DockPanel FormIniPanel;
        internal TextBlock IniCount;
        internal TreeView IniTree;
        internal MenuItem MiIniNewFile;
        internal MenuItem MiIniImport;
        internal MenuItem MiIniNewSection;
        internal MenuItem MiIniNewEntry;
        internal Separator MiIniSep;
        internal MenuItem MiIniRename;
        internal MenuItem MiIniDelete;
        internal ScrollViewer IniEditorHost;
        internal DockPanel FormSearchPanel;
        internal TextBlock SrchCount;
        internal TreeView SrchTree;
        internal MenuItem MiSrchNew;
        internal MenuItem MiSrchDelete;
        internal ScrollViewer SrchEditorHost;
        internal DockPanel FormOdbcPanel;
        internal TextBlock OdbcCount;
        internal TreeView OdbcTree;
        internal MenuItem MiOdbcNew;
        internal MenuItem MiOdbcDelete;
        internal ScrollViewer OdbcEditorHost;
        internal Button OdbcAttrDel;
        internal Button OdbcAttrAdd;
        internal TextBlock OdbcAttrTitle;
        /// <summary>
        /// Lives in a 200-high panel docked under OdbcEditorHost with its add and remove buttons.
        /// </summary>
        internal DataGrid OdbcAttrGrid;
        internal DockPanel FormDialogsPanel;
        internal TextBlock DlgCount;
        internal TreeView DlgTree;
        internal MenuItem MiDlgNewDialog;
        internal MenuItem MiDlgNewControl;
        internal MenuItem MiDlgDelete;
        /// <summary>
        /// Row 0 holds DlgEditorHost and takes the spare height. Row 1 sizes to the 200-high
        /// sub-table panel.
        /// </summary>
        internal Grid DlgPropsArea;
        internal ScrollViewer DlgEditorHost;
        internal Button DlgSubDel;
        internal Button DlgSubAdd;
        internal TextBlock DlgSubTitle;
        internal DataGrid DlgSubGrid;
        /// <summary>
        /// Starts collapsed and shares an Overlay with DlgPropsArea, so the properties show first.
        /// </summary>
        internal DockPanel DlgCanvasArea;
        internal TextBlock DlgCanvasInfo;
        /// <summary>
        /// Focusable is set so the canvas can take keyboard focus and receive KeyDown.
        /// </summary>
        internal Canvas DlgCanvas;
        internal DockPanel FormTasksPanel;
        internal TextBlock TaskCount;
        internal TreeView TaskTree;
        internal MenuItem MiTaskNew;
        internal MenuItem MiTaskDelete;
        internal ScrollViewer TaskEditorHost;
        internal DockPanel FormCertsPanel;
        internal TextBlock CertCount;
        internal TreeView CertTree;
        internal MenuItem MiCertNew;
        internal MenuItem MiCertDelete;
        internal ScrollViewer CertEditorHost;
        internal DockPanel FormDriversPanel;
        internal TextBlock DrvCount;
        internal TreeView DrvTree;
        internal MenuItem MiDrvNew;
        internal MenuItem MiDrvDelete;
        internal ScrollViewer DrvEditorHost;
        internal DockPanel FormFirewallPanel;
        internal TextBlock FwCount;
        internal TreeView FwTree;
        internal MenuItem MiFwNew;
        internal MenuItem MiFwDelete;
        internal ScrollViewer FwEditorHost;
        internal DockPanel FormMergeModPanel;
        internal TextBlock MmCount;
        internal Button MmBrowse;
        internal TextBox MmPath;
        internal ComboBox MmDirectory;
        internal ComboBox MmFeature;
        internal ComboBox MmMedia;
        internal TextBox MmLanguage;
        internal Button MmMerge;
        /// <summary>
        /// Columns bind to the C0, C1 and C2 properties of its items.
        /// </summary>
        internal ListView MmList;
        internal DockPanel FormSequencesPanel;
        internal TextBlock SeqCount;
        internal Button SeqPrev;
        internal Button SeqNext;
        internal TextBlock SeqSearchCount;
        internal TextBox SeqSearch;
        internal TextBlock SeqSearchPh;
        /// <summary>
        /// Inserted as the second child of the sequences search bar.
        /// </summary>
        internal ComboBox SeqTableBox;
        internal DataGrid SeqList;
        internal ScrollViewer SeqEditorHost;
        internal DockPanel FormUpgradePanel;
        internal TextBlock UpgCount;
        internal ListBox UpgList;
        internal ScrollViewer UpgEditorHost;
        /// <summary>
        /// The last of the 22 form panels. All of them start collapsed.
        /// </summary>
        internal Border FormPlaceholder;
        internal TextBlock FormPlaceholderText;
        internal Button BtnGoTables;
        /// <summary>
        /// Docked above the status bar. It starts collapsed.
        /// </summary>
        internal Border BottomPanel;
        internal Button BtnPanelToggle;
        internal Button BtnExportPanel;
        internal Button BtnPanelClose;
        internal TextBlock TxtPanelSummary;
        /// <summary>
        /// Starts checked while ViewTransform starts collapsed, so the validation list shows first.
        /// Both tabs share BottomView_Changed.
        /// </summary>
        internal RadioButton TabValidation;
        internal RadioButton TabTransform;
        internal Grid PanelBody;
        internal Border ViewValidation;
        internal ListView LstValidation;
        internal Border ViewTransform;
        internal ListView LstTransform;
        internal TextBlock TxtEditCount;
        internal TextBlock TxtStatus;

        /// <summary>
        /// Handlers are attached as each control is created, then the controls are styled and
        /// nested. The DockPanel order puts the toolbar at the top and then the status bar at the
        /// very bottom. It puts the results panel above the status bar because it is docked after
        /// it. The tables and form overlay is the last child, so it fills what is left. Assigning
        /// Content at the end replaces whatever the page held before.
        /// </summary>
        public void InitializeComponent()
        {
            BtnFormView = new Button();
            BtnFormView.Click += BtnFormView_Click;
            BtnTablesView = new Button();
            BtnTablesView.Click += BtnTablesView_Click;
            BtnSearchNext = new Button();
            BtnSearchNext.Click += BtnSearchNext_Click;
            SearchBox = new Border();
            TxtSearchPlaceholder = new TextBlock();
            TxtSearch = new TextBox();
            TxtSearch.TextChanged += TxtSearch_TextChanged;
            TxtSearch.KeyDown += TxtSearch_KeyDown;
            TxtSearchCount = new TextBlock();
            BtnClearSearch = new Button();
            BtnClearSearch.Click += BtnClearSearch_Click;
            BtnSearchPrev = new Button();
            BtnSearchPrev.Click += BtnSearchPrev_Click;
            BtnSaveMsi = new Button();
            BtnSaveMsi.Click += BtnSaveMsi_Click;
            BtnViewMst = new Button();
            BtnViewMst.Click += BtnViewMst_Click;
            BtnCreateMst = new Button();
            BtnCreateMst.Click += BtnCreateMst_Click;
            BtnOpenMsi = new Button();
            BtnOpenMsi.Click += BtnOpenMsi_Click;
            TxtMsiPath = new TextBox();
            BtnRemoveDesktop = new Button();
            BtnRemoveDesktop.Click += BtnRemoveDesktop_Click;
            BtnApplyProps = new Button();
            BtnApplyProps.Click += BtnApplyProps_Click;
            BtnValidate = new Button();
            BtnValidate.Click += BtnValidate_Click;
            BtnViewChanges = new Button();
            BtnViewChanges.Click += BtnViewChanges_Click;
            BtnMsiSettings = new Button();
            BtnMsiSettings.Click += BtnMsiSettings_Click;
            BtnMsiNew = new Button();
            BtnMsiNew.Click += BtnMsiNew_Click;
            BtnAddRow = new Button();
            BtnAddRow.Click += BtnAddRow_Click;
            BtnDeleteRow = new Button();
            BtnDeleteRow.Click += BtnDeleteRow_Click;
            BtnCopyRow = new Button();
            BtnCopyRow.Click += BtnCopyRow_Click;
            BtnPasteRow = new Button();
            BtnPasteRow.Click += BtnPasteRow_Click;
            BtnCancelValidate = new Button();
            BtnCancelValidate.Click += BtnCancelValidate_Click;
            BtnCancelValidate.Visibility = Visibility.Collapsed;
            TxtMsiPath.IsReadOnly = true;
            TxtMsiPath.Width = 320;
            TxtMsiPath.Margin = new Thickness(2);
            TxtSearchCount.VerticalAlignment = VerticalAlignment.Center;
            SearchBox.Child = Bar(SearchField(TxtSearch, TxtSearchPlaceholder, "Search all tables"), TxtSearchCount, Btn(BtnClearSearch, "✕"));
            var toolbar = new WrapPanel { Margin = new Thickness(4) };
            foreach (UIElement tool in new UIElement[]
            {
                Btn(BtnOpenMsi, "Open MSI"), TxtMsiPath, Btn(BtnMsiNew, "New MSI"), Btn(BtnSaveMsi, "Save MSI"),
                Btn(BtnCreateMst, "Create MST"), Btn(BtnViewMst, "View MST"), Btn(BtnValidate, "Validate"),
                Btn(BtnCancelValidate, "Cancel"), Btn(BtnViewChanges, "View Changes"), Btn(BtnApplyProps, "Apply Properties"),
                Btn(BtnRemoveDesktop, "Remove Desktop Shortcuts"), Btn(BtnMsiSettings, "Settings"),
                Btn(BtnFormView, "Form View"), Btn(BtnTablesView, "Tables View"), SearchBox,
                Btn(BtnSearchPrev, "▲"), Btn(BtnSearchNext, "▼"), Btn(BtnAddRow, "Add Row"),
                Btn(BtnDeleteRow, "Delete Row"), Btn(BtnCopyRow, "Copy Row"), Btn(BtnPasteRow, "Paste Row")
            })
                toolbar.Children.Add(tool);

            TablesViewRoot = new Grid();
            TablesViewRoot.PreviewKeyDown += TablesViewRoot_PreviewKeyDown;
            TxtTablesHeader = new TextBlock();
            LstTables = new ListBox();
            LstTables.SelectionChanged += LstTables_SelectionChanged;
            GridRows = new DataGrid();
            GridRows.AutoGeneratingColumn += GridRows_AutoGeneratingColumn;
            GridRows.CellEditEnding += GridRows_CellEditEnding;
            GridRowsContextMenu = new ContextMenu();
            GridRowsContextMenu.Opened += GridRowsContextMenu_Opened;
            CtxSearch = new MenuItem();
            CtxSearch.Click += CtxSearch_Click;
            CtxSearchReplace = new MenuItem();
            CtxSearchReplace.Click += CtxSearchReplace_Click;
            CtxAddRow = new MenuItem();
            CtxAddRow.Click += BtnAddRow_Click;
            CtxDeleteRow = new MenuItem();
            CtxDeleteRow.Click += BtnDeleteRow_Click;
            CtxCopyRow = new MenuItem();
            CtxCopyRow.Click += BtnCopyRow_Click;
            CtxPasteRow = new MenuItem();
            CtxPasteRow.Click += BtnPasteRow_Click;
            GridRows.ContextMenu = Menu(GridRowsContextMenu, (CtxSearch, "Find..."), (CtxSearchReplace, "Find and Replace..."),
                (new Separator(), null), (CtxAddRow, "Add Row"), (CtxDeleteRow, "Delete Row"), (CtxCopyRow, "Copy Row"),
                (CtxPasteRow, "Paste Row"));
            TableGrid(GridRows);
            TxtTablesHeader.Margin = new Thickness(6, 4, 6, 4);
            var tablesList = new DockPanel();
            tablesList.Children.Add(Docked(TxtTablesHeader, Dock.Top));
            tablesList.Children.Add(LstTables);
            TablesViewRoot.Children.Add(Split(tablesList, GridRows, 240));

            FormViewRoot = new Grid();
            LstCategories = new ListBox();
            LstCategories.SelectionChanged += LstCategories_SelectionChanged;
            FormProductScroll = new ScrollViewer();
            FpProductName = CreateFormField();
            FpProductVersion = CreateFormField();
            FpManufacturer = CreateFormField();
            BtnRegenProduct = new Button();
            BtnRegenProduct.Click += BtnRegenProduct_Click;
            FpProductCode = CreateFormField();
            BtnRegenUpgrade = new Button();
            BtnRegenUpgrade.Click += BtnRegenUpgrade_Click;
            FpUpgradeCode = CreateFormField();
            BtnBrowseInstallDir = new Button();
            BtnBrowseInstallDir.Click += BtnBrowseInstallDir_Click;
            FpInstallDir = CreateFormField();
            FpInstallDirHint = new TextBlock();
            BtnEditLaunchCond = new Button();
            BtnEditLaunchCond.Click += BtnEditLaunchCond_Click;
            FpLaunchCond = new TextBox();
            BtnBrowseArpIcon = new Button();
            BtnBrowseArpIcon.Click += BtnBrowseArpIcon_Click;
            FaProductIcon = CreateFormField();
            FaContact = CreateFormField();
            FaPhone = CreateFormField();
            FaSupportUrl = CreateFormField();
            FaUpdateUrl = CreateFormField();
            FaHelpLink = CreateFormField();
            ChkHideModify = new CheckBox();
            ChkHideModify.Click += ChkArp_Click;
            ChkHideRepair = new CheckBox();
            ChkHideRepair.Click += ChkArp_Click;
            ChkHideRemove = new CheckBox();
            ChkHideRemove.Click += ChkArp_Click;
            ChkSystemComponent = new CheckBox();
            ChkSystemComponent.Click += ChkArp_Click;
            FsTitle = CreateFormField();
            FsSubject = CreateFormField();
            FsAuthor = CreateFormField();
            FsKeywords = CreateFormField();
            FsComments = CreateFormField();
            FsCodePage = new ComboBox();
            FsCodePage.SelectionChanged += FsCodePage_SelectionChanged;
            BtnRegenPackageCode = new Button();
            BtnRegenPackageCode.Click += BtnRegenPackageCode_Click;
            FsPackageCode = CreateFormField();
            FsUac = new ComboBox();
            FsUac.SelectionChanged += FsUac_SelectionChanged;
            FsLanguage = CreateFormField();
            BtnPickLanguage = new Button();
            BtnPickLanguage.Click += BtnPickLanguage_Click;
            FsPlatform = new ComboBox();
            FsPlatform.SelectionChanged += FsPlatform_SelectionChanged;
            FsSchema = CreateFormField();
            // One entry per category that ShowCategory knows, by its Tag.
            foreach (var (label, tag) in new[]
            {
                ("Product", "product"), ("Properties", "table:Property"), ("Files", "table:File"),
                ("Registry", "table:Registry"), ("Shortcuts", "table:Shortcut"), ("Features", "table:Feature"),
                ("Custom Actions", "table:CustomAction"), ("Sequences", "sequences"), ("Upgrades", "table:Upgrade"),
                ("Environment", "table:Environment"), ("Services", "table:ServiceInstall"), ("INI Files", "table:IniFile"),
                ("System Search", "table:AppSearch"), ("ODBC", "table:ODBCDriver"), ("Dialogs", "table:Dialog"),
                ("Scheduled Tasks", "table:ScheduledTasks"), ("Certificates", "table:Certificates"),
                ("Drivers", "table:Drivers"), ("Firewall", "table:Firewall"), ("Merge Modules", "group:mergemod")
            })
                LstCategories.Items.Add(new ListBoxItem { Content = label, Tag = tag });
            // FormField_Commit and ChkArp_Click write the property or summary entry their Tag names.
            foreach (var (field, tag) in new (FrameworkElement, string)[]
            {
                (FpProductName, "prop:ProductName"), (FpProductVersion, "prop:ProductVersion"),
                (FpManufacturer, "prop:Manufacturer"), (FpProductCode, "prop:ProductCode"),
                (FpUpgradeCode, "prop:UpgradeCode"), (FpInstallDir, "installdir"),
                (FaProductIcon, "prop:ARPPRODUCTICON"), (FaContact, "prop:ARPCONTACT"), (FaPhone, "prop:ARPTELEPHONE"),
                (FaSupportUrl, "prop:ARPURLINFOABOUT"), (FaUpdateUrl, "prop:ARPURLUPDATEINFO"),
                (FaHelpLink, "prop:ARPHELPLINK"), (ChkHideModify, "flag:ARPNOMODIFY"),
                (ChkHideRepair, "flag:ARPNOREPAIR"), (ChkHideRemove, "flag:ARPNOREMOVE"),
                (ChkSystemComponent, "flag:ARPSYSTEMCOMPONENT"), (FsTitle, "sum:2"), (FsSubject, "sum:3"),
                (FsAuthor, "sum:4"), (FsKeywords, "sum:5"), (FsComments, "sum:6"), (FsLanguage, "sum:7"),
                (FsPackageCode, "sum:9"), (FsSchema, "sum:14")
            })
                field.Tag = tag;
            ChkHideModify.Content = "Hide the Modify button";
            ChkHideRepair.Content = "Hide the Repair button";
            ChkHideRemove.Content = "Hide the Remove button";
            ChkSystemComponent.Content = "Do not list in Add/Remove Programs";
            FpLaunchCond.IsReadOnly = true;
            FpInstallDirHint.Margin = new Thickness(178, 0, 4, 4);
            var product = new StackPanel { Margin = new Thickness(8) };
            foreach (UIElement row in new UIElement[]
            {
                Heading("Product"), Field("Product name", FpProductName), Field("Version", FpProductVersion),
                Field("Manufacturer", FpManufacturer), Field("Product code", FpProductCode, BtnRegenProduct, "New GUID"),
                Field("Upgrade code", FpUpgradeCode, BtnRegenUpgrade, "New GUID"),
                Field("Install folder", FpInstallDir, BtnBrowseInstallDir, "Browse..."), FpInstallDirHint,
                Field("Launch conditions", FpLaunchCond, BtnEditLaunchCond, "Edit..."),
                Heading("Add/Remove Programs"), Field("Icon", FaProductIcon, BtnBrowseArpIcon, "Browse..."),
                Field("Contact", FaContact), Field("Telephone", FaPhone), Field("Support URL", FaSupportUrl),
                Field("Update URL", FaUpdateUrl), Field("Help link", FaHelpLink),
                ChkHideModify, ChkHideRepair, ChkHideRemove, ChkSystemComponent,
                Heading("Summary information"), Field("Title", FsTitle), Field("Subject", FsSubject),
                Field("Author", FsAuthor), Field("Keywords", FsKeywords), Field("Comments", FsComments),
                Field("Code page", FsCodePage), Field("Package code", FsPackageCode, BtnRegenPackageCode, "New GUID"),
                Field("Elevation (UAC)", FsUac), Field("Languages", FsLanguage, BtnPickLanguage, "Pick..."),
                Field("Platform", FsPlatform), Field("Schema", FsSchema)
            })
                product.Children.Add(row);
            FormProductScroll.Content = product;

            FormGridPanel = new DockPanel();
            FormDeleteRow = new Button();
            FormDeleteRow.Click += FormDeleteRow_Click;
            FormAddRow = new Button();
            FormAddRow.Click += FormAddRow_Click;
            FormGridTitle = new TextBlock();
            TxtGridFilter = new TextBox();
            TxtGridFilter.TextChanged += TxtGridFilter_TextChanged;
            FormGroupStripHost = new Border();
            FormGroupStrip = new WrapPanel();
            FormGrid = new DataGrid();
            FormGrid.AutoGeneratingColumn += FormGrid_AutoGeneratingColumn;
            TxtGridFilter.Width = 200;
            FormGroupStripHost.Child = FormGroupStrip;
            FormGroupStripHost.Visibility = Visibility.Collapsed;
            FormGridPanel.Children.Add(Docked(Bar(FormGridTitle, Caption("Filter"), TxtGridFilter,
                Btn(FormAddRow, "Add Row"), Btn(FormDeleteRow, "Delete Row")), Dock.Top));
            FormGridPanel.Children.Add(Docked(FormGroupStripHost, Dock.Top));
            FormGridPanel.Children.Add(TableGrid(FormGrid));

            FormPropsPanel = new DockPanel();
            PropCount = new TextBlock();
            PropPrev = new Button();
            PropPrev.Click += PropPrev_Click;
            PropNext = new Button();
            PropNext.Click += PropNext_Click;
            PropSearchCount = new TextBlock();
            PropSearch = new TextBox();
            PropSearch.TextChanged += PropSearch_Changed;
            PropSearch.KeyDown += PropSearch_Key;
            PropSearchPh = new TextBlock();
            BtnAddProp = new Button();
            BtnAddProp.Click += BtnAddProp_Click;
            TxtNewPropName = new TextBox();
            TxtNewPropValue = new TextBox();
            PropList = new ListBox();
            PropList.ItemTemplate = PropertyRowTemplate();
            PropList.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            TxtNewPropName.Width = 260;
            TxtNewPropValue.Width = 260;
            FormPropsPanel.Children.Add(Docked(SearchBar(PropCount, PropSearch, PropSearchPh, PropSearchCount, PropPrev, PropNext,
                "Search properties"), Dock.Top));
            FormPropsPanel.Children.Add(Docked(Bar(Caption("New property"), TxtNewPropName, TxtNewPropValue,
                Btn(BtnAddProp, "Add")), Dock.Top));
            FormPropsPanel.Children.Add(PropList);

            FormFilesPanel = new DockPanel();
            FileCount = new TextBlock();
            FilePrev = new Button();
            FilePrev.Click += FilePrev_Click;
            FileNext = new Button();
            FileNext.Click += FileNext_Click;
            FileSearchCount = new TextBlock();
            FileSearch = new TextBox();
            FileSearch.TextChanged += FileSearch_Changed;
            FileSearch.KeyDown += FileSearch_Key;
            FileSearchPh = new TextBlock();
            DirTree = new TreeView();
            DirTree.PreviewMouseRightButtonDown += DirTree_RightDown;
            DirTree.ContextMenuOpening += DirTree_ContextMenuOpening;
            DirTree.SelectedItemChanged += DirTree_SelectedItemChanged;
            var dirAddFilesItem = new MenuItem();
            dirAddFilesItem.Click += DirAddFiles_Click;
            var dirCreateFolderItem = new MenuItem();
            dirCreateFolderItem.Click += DirCreateFolder_Click;
            MiShowPredefined = new MenuItem();
            MiShowPredefined.SubmenuOpened += MiShowPredefined_Opened;
            MiDirRename = new MenuItem();
            MiDirRename.Click += DirRenameFolder_Click;
            MiDirDelete = new MenuItem();
            MiDirDelete.Click += DirDeleteFolder_Click;
            var dirPermissionsItem = new MenuItem();
            dirPermissionsItem.Click += DirFolderPermissions_Click;
            var dirExpandItem = new MenuItem();
            dirExpandItem.Click += DirExpand_Click;
            var dirCollapseItem = new MenuItem();
            dirCollapseItem.Click += DirCollapse_Click;
            DirFilesTitle = new TextBlock();
            DirFileList = new DataGrid();
            DirFileList.PreviewMouseRightButtonDown += DirFileList_RightDown;
            var fileAddFilesItem = new MenuItem();
            fileAddFilesItem.Click += DirAddFiles_Click;
            var fileSetKeyPathItem = new MenuItem();
            fileSetKeyPathItem.Click += FileSetKeyPath_Click;
            var fileClearKeyPathItem = new MenuItem();
            fileClearKeyPathItem.Click += FileClearKeyPath_Click;
            var fileDeleteItem = new MenuItem();
            fileDeleteItem.Click += DirFileDelete_Click;
            var filePermissionsItem = new MenuItem();
            filePermissionsItem.Click += FilePermissions_Click;
            DirTree.ContextMenu = Menu(new ContextMenu(), (dirAddFilesItem, "Add Files..."), (dirCreateFolderItem, "New Folder..."),
                (MiShowPredefined, "Add Predefined Folder"), (new Separator(), null), (MiDirRename, "Rename"),
                (MiDirDelete, "Delete"), (dirPermissionsItem, "Permissions..."), (new Separator(), null),
                (dirExpandItem, "Expand All"), (dirCollapseItem, "Collapse All"));
            // A placeholder so the item opens as a submenu; MiShowPredefined_Opened refills it.
            MiShowPredefined.Items.Add(new MenuItem());
            TreeTemplate(DirTree, "Display", null, false, true);
            DirFileList.ContextMenu = Menu(new ContextMenu(), (fileAddFilesItem, "Add Files..."),
                (fileSetKeyPathItem, "Set as Key Path"), (fileClearKeyPathItem, "Clear Key Path"), (fileDeleteItem, "Delete"),
                (filePermissionsItem, "Permissions..."));
            TextColumns(DirFileList, "Version", ("Key", "KeyPathGlyph"), ("Name", "LongName"), ("Version", "Version"),
                ("Size", "SizeText"), ("Component", "Component"));
            var dirFiles = new DockPanel();
            dirFiles.Children.Add(Docked(DirFilesTitle, Dock.Top));
            dirFiles.Children.Add(DirFileList);
            CategoryPanel(FormFilesPanel, SearchBar(FileCount, FileSearch, FileSearchPh, FileSearchCount, FilePrev, FileNext,
                "Search files"), DirTree, dirFiles);

            FormRegistryPanel = new DockPanel();
            RegCount = new TextBlock();
            RegPrev = new Button();
            RegPrev.Click += RegPrev_Click;
            RegNext = new Button();
            RegNext.Click += RegNext_Click;
            RegSearchCount = new TextBlock();
            RegSearch = new TextBox();
            RegSearch.TextChanged += RegSearch_Changed;
            RegSearch.KeyDown += RegSearch_Key;
            RegSearchPh = new TextBlock();
            RegTree = new TreeView();
            RegTree.PreviewMouseRightButtonDown += RegTree_RightDown;
            RegTree.SelectedItemChanged += RegTree_SelectedItemChanged;
            var regMenu = new ContextMenu();
            regMenu.Opened += RegMenu_Opened;
            var regAddValueItem = new MenuItem();
            regAddValueItem.Click += RegAddValue_Click;
            var regAddKeyItem = new MenuItem();
            regAddKeyItem.Click += RegAddKey_Click;
            MiRegRename = new MenuItem();
            MiRegRename.Click += RegRenameKey_Click;
            MiRegDelete = new MenuItem();
            MiRegDelete.Click += RegDeleteKey_Click;
            MiRegPermissions = new MenuItem();
            MiRegPermissions.Click += RegKeyPermissions_Click;
            var regImportItem = new MenuItem();
            regImportItem.Click += RegImport_Click;
            var regExportItem = new MenuItem();
            regExportItem.Click += RegExport_Click;
            var regExportAllItem = new MenuItem();
            regExportAllItem.Click += RegExportAll_Click;
            var regExpandItem = new MenuItem();
            regExpandItem.Click += RegExpand_Click;
            var regCollapseItem = new MenuItem();
            regCollapseItem.Click += RegCollapse_Click;
            RegValuesTitle = new TextBlock();
            RegValueList = new DataGrid();
            RegValueList.PreviewMouseRightButtonDown += RegValueList_RightDown;
            RegValueList.SelectionChanged += RegValueList_SelectionChanged;
            var regSetKeyPathItem = new MenuItem();
            regSetKeyPathItem.Click += RegSetKeyPath_Click;
            var regClearKeyPathItem = new MenuItem();
            regClearKeyPathItem.Click += RegClearKeyPath_Click;
            var regDeleteValueItem = new MenuItem();
            regDeleteValueItem.Click += RegDeleteValue_Click;
            RegValueEditorHost = new ScrollViewer();
            RegTree.ContextMenu = Menu(regMenu, (regAddValueItem, "New Value..."), (regAddKeyItem, "New Key..."),
                (MiRegRename, "Rename"), (MiRegDelete, "Delete"), (MiRegPermissions, "Permissions..."),
                (new Separator(), null), (regImportItem, "Import .reg..."), (regExportItem, "Export Key..."),
                (regExportAllItem, "Export All..."), (new Separator(), null), (regExpandItem, "Expand All"),
                (regCollapseItem, "Collapse All"));
            TreeTemplate(RegTree, "Display", null, false, true);
            RegValueList.ContextMenu = Menu(new ContextMenu(), (regSetKeyPathItem, "Set as Key Path"),
                (regClearKeyPathItem, "Clear Key Path"), (regDeleteValueItem, "Delete Value"));
            TextColumns(RegValueList, null, ("Key", "KeyPathGlyph"), ("Name", "NameDisplay"), ("Type", "TypeText"),
                ("Data", "DataText"), ("Component", "Component"));
            RegValueEditorHost.Height = 240;
            var regValues = new DockPanel();
            regValues.Children.Add(Docked(RegValuesTitle, Dock.Top));
            regValues.Children.Add(Docked(RegValueEditorHost, Dock.Bottom));
            regValues.Children.Add(RegValueList);
            CategoryPanel(FormRegistryPanel, SearchBar(RegCount, RegSearch, RegSearchPh, RegSearchCount, RegPrev, RegNext,
                "Search registry"), RegTree, regValues);

            FormShortcutsPanel = new DockPanel();
            ScCount = new TextBlock();
            ScTree = new TreeView();
            ScTree.PreviewMouseRightButtonDown += ScTree_RightDown;
            ScTree.ContextMenuOpening += ScTree_ContextMenuOpening;
            ScTree.SelectedItemChanged += ScTree_SelectedItemChanged;
            ScMenuNewFolder = new MenuItem();
            ScMenuNewFolder.Click += ScNewFolder_Click;
            ScMenuNewShortcut = new MenuItem();
            ScMenuNewShortcut.Click += ScNewShortcut_Click;
            ScMenuSep1 = new Separator();
            ScMenuRename = new MenuItem();
            ScMenuRename.Click += ScRename_Click;
            ScMenuDelete = new MenuItem();
            ScMenuDelete.Click += ScDelete_Click;
            ScMenuCopy = new MenuItem();
            ScMenuCopy.Click += ScCopy_Click;
            ScMenuPaste = new MenuItem();
            ScMenuPaste.Click += ScPaste_Click;
            ScMenuSep2 = new Separator();
            ScMenuExpand = new MenuItem();
            ScMenuExpand.Click += ScExpand_Click;
            ScMenuCollapse = new MenuItem();
            ScMenuCollapse.Click += ScCollapse_Click;
            ScEditorHost = new ScrollViewer();
            ScTree.ContextMenu = Menu(new ContextMenu(), (ScMenuNewFolder, "New Folder..."), (ScMenuNewShortcut, "New Shortcut..."),
                (ScMenuSep1, null), (ScMenuRename, "Rename"), (ScMenuDelete, "Delete"), (ScMenuCopy, "Copy"),
                (ScMenuPaste, "Paste"), (ScMenuSep2, null), (ScMenuExpand, "Expand All"), (ScMenuCollapse, "Collapse All"));
            TreeTemplate(ScTree, "Display", null, false, true);
            CategoryPanel(FormShortcutsPanel, Bar(ScCount), ScTree, ScEditorHost);

            FormFeaturesPanel = new DockPanel();
            FeatCount = new TextBlock();
            FeatPrev = new Button();
            FeatPrev.Click += FeatPrev_Click;
            FeatNext = new Button();
            FeatNext.Click += FeatNext_Click;
            FeatSearchCount = new TextBlock();
            FeatSearch = new TextBox();
            FeatSearch.TextChanged += FeatSearch_Changed;
            FeatSearch.KeyDown += FeatSearch_Key;
            FeatSearchPh = new TextBlock();
            FeatTree = new TreeView();
            FeatTree.PreviewMouseRightButtonDown += FeatTree_RightDown;
            FeatTree.ContextMenuOpening += FeatTree_MenuOpening;
            FeatTree.TextInput += FeatTree_TextInput;
            FeatTree.SelectedItemChanged += FeatTree_SelectedItemChanged;
            var featMenu = new ContextMenu();
            featMenu.Opened += FeatMenu_Opened;
            MiNewFeature = new MenuItem();
            MiNewFeature.Click += FeatNew_Click;
            MiEditFeature = new MenuItem();
            MiEditFeature.Click += FeatEdit_Click;
            MiDeleteFeature = new MenuItem();
            MiDeleteFeature.Click += FeatDelete_Click;
            MiRenameFeature = new MenuItem();
            MiRenameFeature.Click += FeatRenameFeature_Click;
            SepFeat = new Separator();
            MiNewComponent = new MenuItem();
            MiNewComponent.Click += FeatNewComponent_Click;
            MiAddComponent = new MenuItem();
            MiAddComponent.Click += FeatAddComponent_Click;
            MiEditComponent = new MenuItem();
            MiEditComponent.Click += FeatEditComponent_Click;
            MiRemoveComponent = new MenuItem();
            MiRemoveComponent.Click += FeatRemoveComponent_Click;
            MiRenameComponent = new MenuItem();
            MiRenameComponent.Click += FeatRenameComponent_Click;
            MiAddFiles = new MenuItem();
            MiAddFiles.Click += FeatAddFiles_Click;
            SepFeatView = new Separator();
            MiFeatExpand = new MenuItem();
            MiFeatExpand.Click += FeatExpand_Click;
            MiFeatCollapse = new MenuItem();
            MiFeatCollapse.Click += FeatCollapse_Click;
            FeatCompTitle = new TextBlock();
            FeatSideCol = new ColumnDefinition();
            FeatSideSplitCol = new ColumnDefinition();
            FeatRegTree = new TreeView();
            FeatRegTree.SelectedItemChanged += FeatRegTree_SelectionChanged;
            FeatRegTree.PreviewMouseRightButtonDown += RegTree_RightDown;
            FeatScTree = new TreeView();
            FeatScTree.SelectedItemChanged += FeatScTree_SelectionChanged;
            FeatScTree.PreviewMouseRightButtonDown += ScTree_RightDown;
            FeatSideSplit = new GridSplitter();
            FeatCompList = new DataGrid();
            FeatCompList.MouseDoubleClick += FeatProps_DoubleClick;
            FeatCompList.PreviewMouseRightButtonDown += FeatCompList_RightDown;
            FeatCompList.ContextMenuOpening += FeatCompList_MenuOpening;
            MiCompSetKeyPath = new MenuItem();
            MiCompSetKeyPath.Click += CompSetKeyPath_Click;
            MiCompClearKeyPath = new MenuItem();
            MiCompClearKeyPath.Click += CompClearKeyPath_Click;
            MiCompDelete = new MenuItem();
            MiCompDelete.Click += CompDelete_Click;
            FeatCompForm = new ScrollViewer();
            CompDest = new ComboBox();
            CompDestPath = new TextBlock();
            CompGuid = new TextBox();
            CompKey = new TextBox();
            CompCond = new TextBox();
            CompLocLocal = new RadioButton();
            CompLocSource = new RadioButton();
            CompLocOptional = new RadioButton();
            CompPerm = new CheckBox();
            CompNever = new CheckBox();
            Comp64 = new CheckBox();
            CompUninst = new CheckBox();
            CompShared = new CheckBox();
            FeatFeatureForm = new ScrollViewer();
            FeatTree.ContextMenu = Menu(featMenu, (MiNewFeature, "New Feature..."), (MiEditFeature, "Edit Feature"),
                (MiDeleteFeature, "Delete Feature"), (MiRenameFeature, "Rename Feature"), (SepFeat, null),
                (MiNewComponent, "New Component..."), (MiAddComponent, "Add Existing Component..."),
                (MiEditComponent, "Edit Component"), (MiRemoveComponent, "Remove Component"),
                (MiRenameComponent, "Rename Component"), (MiAddFiles, "Add Files..."), (SepFeatView, null),
                (MiFeatExpand, "Expand All"), (MiFeatCollapse, "Collapse All"));
            TreeTemplate(FeatTree, "Display", "Subtitle", false, true);
            TreeTemplate(FeatRegTree, "Display", null, false, true);
            TreeTemplate(FeatScTree, "Display", null, false, true);
            FeatCompList.ContextMenu = Menu(new ContextMenu(), (MiCompSetKeyPath, "Set as Key Path"),
                (MiCompClearKeyPath, "Clear Key Path"), (MiCompDelete, "Delete"));
            // SetDetailColumns builds the columns for each kind of node.
            TextColumns(FeatCompList, null);
            CompDest.IsEditable = true;
            CompDestPath.Margin = new Thickness(178, 0, 4, 4);
            foreach (var (toggle, text) in new (ContentControl, string)[]
            {
                (CompLocLocal, "Local"), (CompLocSource, "Source"), (CompLocOptional, "Optional"),
                (CompPerm, "Permanent"), (CompNever, "Never overwrite"), (Comp64, "64-bit"),
                (CompUninst, "Uninstall when superseded"), (CompShared, "Shared")
            })
            {
                toggle.Content = text;
                toggle.Margin = new Thickness(4);
            }
            var compForm = new StackPanel { Margin = new Thickness(8) };
            foreach (UIElement row in new UIElement[]
            {
                Field("Destination", CompDest), CompDestPath, Field("Component ID", CompGuid), Field("Key path", CompKey),
                Field("Condition", CompCond), Field("Run from", Bar(CompLocLocal, CompLocSource, CompLocOptional)),
                CompPerm, CompNever, Comp64, CompUninst, CompShared
            })
                compForm.Children.Add(row);
            FeatCompForm.Content = compForm;
            FeatCompForm.Visibility = Visibility.Collapsed;
            FeatFeatureForm.Visibility = Visibility.Collapsed;
            // The side column holds the registry or shortcut tree; SetFeatSideTree opens and closes it.
            FeatSideCol.Width = new GridLength(0);
            FeatSideSplitCol.Width = new GridLength(0);
            FeatSideSplit.HorizontalAlignment = HorizontalAlignment.Stretch;
            FeatSideSplit.Visibility = Visibility.Collapsed;
            FeatRegTree.Visibility = Visibility.Collapsed;
            FeatScTree.Visibility = Visibility.Collapsed;
            var featDetail = new Grid();
            featDetail.ColumnDefinitions.Add(FeatSideCol);
            featDetail.ColumnDefinitions.Add(FeatSideSplitCol);
            featDetail.ColumnDefinitions.Add(new ColumnDefinition());
            var featMain = Overlay(FeatCompList, FeatCompForm, FeatFeatureForm);
            Grid.SetColumn(FeatSideSplit, 1);
            Grid.SetColumn(featMain, 2);
            featDetail.Children.Add(Overlay(FeatRegTree, FeatScTree));
            featDetail.Children.Add(FeatSideSplit);
            featDetail.Children.Add(featMain);
            var featRight = new DockPanel();
            featRight.Children.Add(Docked(FeatCompTitle, Dock.Top));
            featRight.Children.Add(featDetail);
            CategoryPanel(FormFeaturesPanel, SearchBar(FeatCount, FeatSearch, FeatSearchPh, FeatSearchCount, FeatPrev, FeatNext,
                "Search features"), FeatTree, featRight);

            FormCustomActionsPanel = new DockPanel();
            CaCount = new TextBlock();
            CaPrev = new Button();
            CaPrev.Click += CaPrev_Click;
            CaNext = new Button();
            CaNext.Click += CaNext_Click;
            CaSearchCount = new TextBlock();
            CaSearch = new TextBox();
            CaSearch.TextChanged += CaSearch_Changed;
            CaSearch.KeyDown += CaSearch_Key;
            CaSearchPh = new TextBlock();
            CaList = new TreeView();
            CaList.SelectedItemChanged += CaTree_SelectedItemChanged;
            CaList.PreviewMouseRightButtonDown += RegTree_RightDown;
            var caMenu = new ContextMenu();
            caMenu.Opened += CaMenu_Opened;
            MiCaNewExe = new MenuItem();
            for (int i = 0; i < 4; i++)
                MiCaNewExe.Items.Add(CreateTypedActionItem());
            MiCaNewDll = new MenuItem();
            for (int i = 0; i < 2; i++)
                MiCaNewDll.Items.Add(CreateTypedActionItem());
            MiCaNewVbs = new MenuItem();
            for (int i = 0; i < 4; i++)
                MiCaNewVbs.Items.Add(CreateTypedActionItem());
            MiCaNewJs = new MenuItem();
            for (int i = 0; i < 4; i++)
                MiCaNewJs.Items.Add(CreateTypedActionItem());
            MiCaNewSetProp = new MenuItem();
            MiCaNewSetProp.Click += CaNewTyped_Click;
            MiCaNewSetDir = new MenuItem();
            MiCaNewSetDir.Click += CaNewTyped_Click;
            MiCaNewNested = new MenuItem();
            for (int i = 0; i < 3; i++)
                MiCaNewNested.Items.Add(CreateTypedActionItem());
            MiCaNewError = new MenuItem();
            MiCaNewError.Click += CaNewTyped_Click;
            SepCaNew = new Separator();
            MiCaNewChoose = new MenuItem();
            MiCaNewChoose.Click += CaNew_Click;
            MiCaRename = new MenuItem();
            MiCaRename.Click += CaRename_Click;
            MiCaDelete = new MenuItem();
            MiCaDelete.Click += CaDelete_Click;
            CaEditorHost = new ScrollViewer();
            TypedActionItems(MiCaNewExe, "New EXE", "EXE");
            TypedActionItems(MiCaNewDll, "New DLL", "DLL");
            TypedActionItems(MiCaNewVbs, "New VBScript", "VBScript");
            TypedActionItems(MiCaNewJs, "New JScript", "JScript");
            TypedActionItems(MiCaNewSetProp, "New Set Property", "Set property");
            TypedActionItems(MiCaNewSetDir, "New Set Directory", "Set directory");
            TypedActionItems(MiCaNewNested, "New Nested Install", "Nested");
            TypedActionItems(MiCaNewError, "New Error", "Display error");
            CaList.ContextMenu = Menu(caMenu, (MiCaNewExe, null), (MiCaNewDll, null), (MiCaNewVbs, null), (MiCaNewJs, null),
                (MiCaNewSetProp, null), (MiCaNewSetDir, null), (MiCaNewNested, null), (MiCaNewError, null), (SepCaNew, null),
                (MiCaNewChoose, "New..."), (MiCaRename, "Rename"), (MiCaDelete, "Delete"));
            TreeTemplate(CaList, "Action", "Kind", true);
            CategoryPanel(FormCustomActionsPanel, SearchBar(CaCount, CaSearch, CaSearchPh, CaSearchCount, CaPrev, CaNext,
                "Search custom actions"), CaList, CaEditorHost);

            FormEnvPanel = new DockPanel();
            EnvCount = new TextBlock();
            EnvTree = new TreeView();
            EnvTree.SelectedItemChanged += EnvTree_SelectedItemChanged;
            EnvTree.PreviewMouseRightButtonDown += RegTree_RightDown;
            var envMenu = new ContextMenu();
            envMenu.Opened += EnvMenu_Opened;
            MiEnvNew = new MenuItem();
            MiEnvNew.Click += EnvNew_Click;
            MiEnvDelete = new MenuItem();
            MiEnvDelete.Click += EnvDelete_Click;
            EnvEditorHost = new ScrollViewer();
            EnvTree.ContextMenu = Menu(envMenu, (MiEnvNew, "New Variable..."), (MiEnvDelete, "Delete"));
            TreeTemplate(EnvTree, "Name", "Summary", true);
            CategoryPanel(FormEnvPanel, Bar(EnvCount), EnvTree, EnvEditorHost);

            FormServicesPanel = new DockPanel();
            SvcCount = new TextBlock();
            SvcTree = new TreeView();
            SvcTree.SelectedItemChanged += SvcTree_SelectedItemChanged;
            SvcTree.PreviewMouseRightButtonDown += RegTree_RightDown;
            var svcMenu = new ContextMenu();
            svcMenu.Opened += SvcMenu_Opened;
            MiSvcNew = new MenuItem();
            MiSvcNew.Click += SvcNew_Click;
            MiSvcDelete = new MenuItem();
            MiSvcDelete.Click += SvcDelete_Click;
            SvcEditorHost = new ScrollViewer();
            SvcTree.ContextMenu = Menu(svcMenu, (MiSvcNew, "New Service..."), (MiSvcDelete, "Delete"));
            TreeTemplate(SvcTree, "Name", "Summary", true);
            CategoryPanel(FormServicesPanel, Bar(SvcCount), SvcTree, SvcEditorHost);

            FormIniPanel = new DockPanel();
            IniCount = new TextBlock();
            IniTree = new TreeView();
            IniTree.SelectedItemChanged += IniTree_SelectedItemChanged;
            IniTree.PreviewMouseRightButtonDown += RegTree_RightDown;
            var iniMenu = new ContextMenu();
            iniMenu.Opened += IniMenu_Opened;
            MiIniNewFile = new MenuItem();
            MiIniNewFile.Click += IniNewFile_Click;
            MiIniImport = new MenuItem();
            MiIniImport.Click += IniImport_Click;
            MiIniNewSection = new MenuItem();
            MiIniNewSection.Click += IniNewSection_Click;
            MiIniNewEntry = new MenuItem();
            MiIniNewEntry.Click += IniNewEntry_Click;
            MiIniSep = new Separator();
            MiIniRename = new MenuItem();
            MiIniRename.Click += IniRename_Click;
            MiIniDelete = new MenuItem();
            MiIniDelete.Click += IniDelete_Click;
            IniEditorHost = new ScrollViewer();
            IniTree.ContextMenu = Menu(iniMenu, (MiIniNewFile, "New INI File..."), (MiIniImport, "Import .ini..."),
                (MiIniNewSection, "New Section..."), (MiIniNewEntry, "New Entry..."), (MiIniSep, null),
                (MiIniRename, "Rename"), (MiIniDelete, "Delete"));
            TreeTemplate(IniTree, "Name", "Summary", true, true);
            CategoryPanel(FormIniPanel, Bar(IniCount), IniTree, IniEditorHost);

            FormSearchPanel = new DockPanel();
            SrchCount = new TextBlock();
            SrchTree = new TreeView();
            SrchTree.SelectedItemChanged += SrchTree_SelectedItemChanged;
            SrchTree.PreviewMouseRightButtonDown += RegTree_RightDown;
            var srchMenu = new ContextMenu();
            srchMenu.Opened += SrchMenu_Opened;
            MiSrchNew = new MenuItem();
            MiSrchNew.Click += SrchNew_Click;
            MiSrchDelete = new MenuItem();
            MiSrchDelete.Click += SrchDelete_Click;
            SrchEditorHost = new ScrollViewer();
            SrchTree.ContextMenu = Menu(srchMenu, (MiSrchNew, "New Search..."), (MiSrchDelete, "Delete"));
            TreeTemplate(SrchTree, "Name", "Summary", true);
            CategoryPanel(FormSearchPanel, Bar(SrchCount), SrchTree, SrchEditorHost);

            FormOdbcPanel = new DockPanel();
            OdbcCount = new TextBlock();
            OdbcTree = new TreeView();
            OdbcTree.SelectedItemChanged += OdbcTree_SelectedItemChanged;
            OdbcTree.PreviewMouseRightButtonDown += RegTree_RightDown;
            var odbcMenu = new ContextMenu();
            odbcMenu.Opened += OdbcMenu_Opened;
            MiOdbcNew = new MenuItem();
            MiOdbcNew.Click += OdbcNew_Click;
            MiOdbcDelete = new MenuItem();
            MiOdbcDelete.Click += OdbcDelete_Click;
            OdbcEditorHost = new ScrollViewer();
            OdbcAttrDel = new Button();
            OdbcAttrDel.Click += OdbcAttrDel_Click;
            OdbcAttrAdd = new Button();
            OdbcAttrAdd.Click += OdbcAttrAdd_Click;
            OdbcAttrTitle = new TextBlock();
            OdbcAttrGrid = new DataGrid();
            OdbcTree.ContextMenu = Menu(odbcMenu, (MiOdbcNew, "New..."), (MiOdbcDelete, "Delete"));
            TreeTemplate(OdbcTree, "Name", "Summary", true);
            var odbcAttrs = new DockPanel { Height = 200 };
            odbcAttrs.Children.Add(Docked(Bar(OdbcAttrTitle, Btn(OdbcAttrAdd, "+"), Btn(OdbcAttrDel, "−")), Dock.Top));
            odbcAttrs.Children.Add(TableGrid(OdbcAttrGrid));
            var odbcDetail = new DockPanel();
            odbcDetail.Children.Add(Docked(odbcAttrs, Dock.Bottom));
            odbcDetail.Children.Add(OdbcEditorHost);
            CategoryPanel(FormOdbcPanel, Bar(OdbcCount), OdbcTree, odbcDetail);

            FormDialogsPanel = new DockPanel();
            DlgCount = new TextBlock();
            var dlgBar = Bar(DlgCount);
            for (int i = 0; i < 2; i++)
            {
                var viewToggle = new Button();
                viewToggle.Click += DlgViewToggle_Click;
                // DlgViewToggle_Click shows the canvas for the "layout" Tag, the properties otherwise.
                dlgBar.Children.Add(i == 0 ? Btn(viewToggle, "Properties", "properties") : Btn(viewToggle, "Layout", "layout"));
            }
            DlgTree = new TreeView();
            DlgTree.SelectedItemChanged += DlgTree_SelectedItemChanged;
            DlgTree.PreviewMouseRightButtonDown += RegTree_RightDown;
            var dlgMenu = new ContextMenu();
            dlgMenu.Opened += DlgMenu_Opened;
            MiDlgNewDialog = new MenuItem();
            MiDlgNewDialog.Click += DlgNewDialog_Click;
            MiDlgNewControl = new MenuItem();
            MiDlgNewControl.Click += DlgNewControl_Click;
            MiDlgDelete = new MenuItem();
            MiDlgDelete.Click += DlgDelete_Click;
            DlgPropsArea = new Grid();
            DlgEditorHost = new ScrollViewer();
            DlgSubDel = new Button();
            DlgSubDel.Click += DlgSubDel_Click;
            DlgSubAdd = new Button();
            DlgSubAdd.Click += DlgSubAdd_Click;
            // DlgSubTab_Click picks the sub-table by the Tag: events, conditions or mapping.
            var subTabs = new[] { ("events", "Events"), ("conditions", "Conditions"), ("mapping", "Mappings") };
            var dlgSubBar = Bar();
            for (int i = 0; i < 3; i++)
            {
                var subTab = new Button();
                subTab.Click += DlgSubTab_Click;
                dlgSubBar.Children.Add(Btn(subTab, subTabs[i].Item2, subTabs[i].Item1));
            }
            DlgSubTitle = new TextBlock();
            DlgSubGrid = new DataGrid();
            DlgCanvasArea = new DockPanel();
            // DlgZoom_Click reads "in" and "out" from the Tag; any other Tag resets the scale.
            var zooms = new[] { ("out", "−"), ("in", "+"), ("reset", "100%") };
            var dlgZoomBar = Bar();
            for (int i = 0; i < 3; i++)
            {
                var zoomButton = new Button();
                zoomButton.Click += DlgZoom_Click;
                dlgZoomBar.Children.Add(Btn(zoomButton, zooms[i].Item2, zooms[i].Item1));
            }
            DlgCanvasInfo = new TextBlock();
            DlgCanvas = new Canvas();
            DlgCanvas.MouseMove += DlgCanvas_MouseMove;
            DlgCanvas.MouseLeftButtonUp += DlgCanvas_MouseUp;
            DlgCanvas.KeyDown += DlgCanvas_KeyDown;
            DlgCanvas.Focusable = true;
            DlgTree.ContextMenu = Menu(dlgMenu, (MiDlgNewDialog, "New Dialog..."), (MiDlgNewControl, "New Control..."),
                (MiDlgDelete, "Delete"));
            TreeTemplate(DlgTree, "Name", "Summary", true);
            DlgSubTitle.VerticalAlignment = VerticalAlignment.Center;
            dlgSubBar.Children.Insert(0, DlgSubTitle);
            dlgSubBar.Children.Add(Btn(DlgSubAdd, "+"));
            dlgSubBar.Children.Add(Btn(DlgSubDel, "−"));
            // BindDlgSubTable builds the columns for each sub-table.
            TableGrid(DlgSubGrid).AutoGenerateColumns = false;
            var dlgSub = new DockPanel { Height = 200 };
            dlgSub.Children.Add(Docked(dlgSubBar, Dock.Top));
            dlgSub.Children.Add(DlgSubGrid);
            DlgPropsArea.RowDefinitions.Add(new RowDefinition());
            DlgPropsArea.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(dlgSub, 1);
            DlgPropsArea.Children.Add(DlgEditorHost);
            DlgPropsArea.Children.Add(dlgSub);
            DlgCanvasInfo.VerticalAlignment = VerticalAlignment.Center;
            dlgZoomBar.Children.Add(DlgCanvasInfo);
            DlgCanvasArea.Children.Add(Docked(dlgZoomBar, Dock.Top));
            DlgCanvasArea.Children.Add(new ScrollViewer { Content = DlgCanvas, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });
            DlgCanvasArea.Visibility = Visibility.Collapsed;
            CategoryPanel(FormDialogsPanel, dlgBar, DlgTree, Overlay(DlgPropsArea, DlgCanvasArea));

            FormTasksPanel = new DockPanel();
            TaskCount = new TextBlock();
            TaskTree = new TreeView();
            TaskTree.SelectedItemChanged += TaskTree_SelectedItemChanged;
            TaskTree.PreviewMouseRightButtonDown += RegTree_RightDown;
            var taskMenu = new ContextMenu();
            taskMenu.Opened += TaskMenu_Opened;
            MiTaskNew = new MenuItem();
            MiTaskNew.Click += TaskNew_Click;
            MiTaskDelete = new MenuItem();
            MiTaskDelete.Click += TaskDelete_Click;
            TaskEditorHost = new ScrollViewer();
            TaskTree.ContextMenu = Menu(taskMenu, (MiTaskNew, "New Task..."), (MiTaskDelete, "Delete"));
            TreeTemplate(TaskTree, "Name", "Summary", true);
            CategoryPanel(FormTasksPanel, Bar(TaskCount), TaskTree, TaskEditorHost);

            FormCertsPanel = new DockPanel();
            CertCount = new TextBlock();
            CertTree = new TreeView();
            CertTree.SelectedItemChanged += CertTree_SelectedItemChanged;
            CertTree.PreviewMouseRightButtonDown += RegTree_RightDown;
            var certMenu = new ContextMenu();
            certMenu.Opened += CertMenu_Opened;
            MiCertNew = new MenuItem();
            MiCertNew.Click += CertNew_Click;
            MiCertDelete = new MenuItem();
            MiCertDelete.Click += CertDelete_Click;
            CertEditorHost = new ScrollViewer();
            CertTree.ContextMenu = Menu(certMenu, (MiCertNew, "New Certificate..."), (MiCertDelete, "Delete"));
            TreeTemplate(CertTree, "Name", "Summary", true);
            CategoryPanel(FormCertsPanel, Bar(CertCount), CertTree, CertEditorHost);

            FormDriversPanel = new DockPanel();
            DrvCount = new TextBlock();
            DrvTree = new TreeView();
            DrvTree.SelectedItemChanged += DrvTree_SelectedItemChanged;
            DrvTree.PreviewMouseRightButtonDown += RegTree_RightDown;
            var drvMenu = new ContextMenu();
            drvMenu.Opened += DrvMenu_Opened;
            MiDrvNew = new MenuItem();
            MiDrvNew.Click += DrvNew_Click;
            MiDrvDelete = new MenuItem();
            MiDrvDelete.Click += DrvDelete_Click;
            DrvEditorHost = new ScrollViewer();
            DrvTree.ContextMenu = Menu(drvMenu, (MiDrvNew, "New Driver..."), (MiDrvDelete, "Delete"));
            TreeTemplate(DrvTree, "Name", "Summary", true);
            CategoryPanel(FormDriversPanel, Bar(DrvCount), DrvTree, DrvEditorHost);

            FormFirewallPanel = new DockPanel();
            FwCount = new TextBlock();
            FwTree = new TreeView();
            FwTree.SelectedItemChanged += FwTree_SelectedItemChanged;
            FwTree.PreviewMouseRightButtonDown += RegTree_RightDown;
            var fwMenu = new ContextMenu();
            fwMenu.Opened += FwMenu_Opened;
            MiFwNew = new MenuItem();
            MiFwNew.Click += FwNew_Click;
            MiFwDelete = new MenuItem();
            MiFwDelete.Click += FwDelete_Click;
            FwEditorHost = new ScrollViewer();
            FwTree.ContextMenu = Menu(fwMenu, (MiFwNew, "New Rule..."), (MiFwDelete, "Delete"));
            TreeTemplate(FwTree, "Name", "Summary", true);
            CategoryPanel(FormFirewallPanel, Bar(FwCount), FwTree, FwEditorHost);

            FormMergeModPanel = new DockPanel();
            MmCount = new TextBlock();
            MmBrowse = new Button();
            MmBrowse.Click += MmBrowse_Click;
            MmPath = new TextBox();
            MmDirectory = new ComboBox();
            MmFeature = new ComboBox();
            MmMedia = new ComboBox();
            MmLanguage = new TextBox();
            MmMerge = new Button();
            MmMerge.Click += MmMerge_Click;
            MmList = new ListView();
            var mmForm = new StackPanel { Margin = new Thickness(8) };
            foreach (UIElement row in new UIElement[]
            {
                Field("Merge module", MmPath, MmBrowse, "Browse..."), Field("Target directory", MmDirectory),
                Field("Feature", MmFeature), Field("Media", MmMedia), Field("Language", MmLanguage), Bar(Btn(MmMerge, "Merge"))
            })
                mmForm.Children.Add(row);
            FormMergeModPanel.Children.Add(Docked(Bar(MmCount), Dock.Top));
            FormMergeModPanel.Children.Add(Docked(mmForm, Dock.Top));
            FormMergeModPanel.Children.Add(ListColumns(MmList, ("Module", "C0"), ("Language", "C1"), ("Version", "C2")));

            FormSequencesPanel = new DockPanel();
            SeqCount = new TextBlock();
            SeqPrev = new Button();
            SeqPrev.Click += SeqPrev_Click;
            SeqNext = new Button();
            SeqNext.Click += SeqNext_Click;
            SeqSearchCount = new TextBlock();
            SeqSearch = new TextBox();
            SeqSearch.TextChanged += SeqSearch_Changed;
            SeqSearch.KeyDown += SeqSearch_Key;
            SeqSearchPh = new TextBlock();
            SeqTableBox = new ComboBox();
            SeqTableBox.SelectionChanged += SeqTableBox_SelectionChanged;
            SeqList = new DataGrid();
            SeqList.PreviewMouseRightButtonDown += SeqList_RightDown;
            SeqList.SelectionChanged += SeqList_SelectionChanged;
            var seqNewItem = new MenuItem();
            seqNewItem.Click += SeqNew_Click;
            var seqDeleteItem = new MenuItem();
            seqDeleteItem.Click += SeqDelete_Click;
            var seqMoveUpItem = new MenuItem();
            seqMoveUpItem.Click += SeqMoveUp_Click;
            var seqMoveDownItem = new MenuItem();
            seqMoveDownItem.Click += SeqMoveDown_Click;
            SeqEditorHost = new ScrollViewer();
            SeqList.ContextMenu = Menu(new ContextMenu(), (seqNewItem, "New Action..."), (seqDeleteItem, "Delete"),
                (seqMoveUpItem, "Move Up"), (seqMoveDownItem, "Move Down"));
            TextColumns(SeqList, null, ("Sequence", "Seq"), ("Action", "Action"), ("Condition", "Condition"));
            SeqTableBox.Width = 220;
            var seqBar = SearchBar(SeqCount, SeqSearch, SeqSearchPh, SeqSearchCount, SeqPrev, SeqNext, "Search actions");
            seqBar.Children.Insert(1, SeqTableBox);
            CategoryPanel(FormSequencesPanel, seqBar, SeqList, SeqEditorHost);

            FormUpgradePanel = new DockPanel();
            UpgCount = new TextBlock();
            UpgList = new ListBox();
            UpgList.SelectionChanged += UpgList_SelectionChanged;
            UpgList.PreviewMouseRightButtonDown += UpgList_RightDown;
            var upgNewItem = new MenuItem();
            upgNewItem.Click += UpgNew_Click;
            var upgDeleteItem = new MenuItem();
            upgDeleteItem.Click += UpgDelete_Click;
            UpgEditorHost = new ScrollViewer();
            UpgList.ContextMenu = Menu(new ContextMenu(), (upgNewItem, "New Upgrade Entry..."), (upgDeleteItem, "Delete"));
            UpgList.ItemTemplate = UpgradeItemTemplate();
            CategoryPanel(FormUpgradePanel, Bar(UpgCount), UpgList, UpgEditorHost);

            FormPlaceholder = new Border();
            FormPlaceholderText = new TextBlock();
            BtnGoTables = new Button();
            BtnGoTables.Click += BtnGoTables_Click;
            FormPlaceholderText.TextWrapping = TextWrapping.Wrap;
            FormPlaceholder.Child = new StackPanel
            {
                Margin = new Thickness(24),
                Children = { FormPlaceholderText, Btn(BtnGoTables, "Open the Tables View") }
            };
            // ShowCategory shows one of these at a time.
            var formArea = Overlay(FormProductScroll, FormGridPanel, FormPropsPanel, FormFilesPanel, FormRegistryPanel,
                FormShortcutsPanel, FormFeaturesPanel, FormCustomActionsPanel, FormEnvPanel, FormServicesPanel, FormIniPanel,
                FormSearchPanel, FormOdbcPanel, FormDialogsPanel, FormTasksPanel, FormCertsPanel, FormDriversPanel,
                FormFirewallPanel, FormMergeModPanel, FormSequencesPanel, FormUpgradePanel, FormPlaceholder);
            foreach (UIElement area in formArea.Children)
                area.Visibility = Visibility.Collapsed;
            FormViewRoot.Children.Add(Split(LstCategories, formArea, 180));

            BottomPanel = new Border();
            BtnPanelToggle = new Button();
            BtnPanelToggle.Click += BtnPanelToggle_Click;
            BtnExportPanel = new Button();
            BtnExportPanel.Click += BtnExportPanel_Click;
            BtnPanelClose = new Button();
            BtnPanelClose.Click += BtnPanelClose_Click;
            TxtPanelSummary = new TextBlock();
            TabValidation = new RadioButton();
            TabValidation.IsChecked = true;
            TabValidation.Checked += BottomView_Changed;
            TabTransform = new RadioButton();
            TabTransform.Checked += BottomView_Changed;
            PanelBody = new Grid();
            ViewValidation = new Border();
            LstValidation = new ListView();
            LstValidation.MouseDoubleClick += LstValidation_DoubleClick;
            ViewTransform = new Border();
            LstTransform = new ListView();
            LstTransform.MouseDoubleClick += LstTransform_DoubleClick;
            TxtEditCount = new TextBlock();
            TxtStatus = new TextBlock();

            TabValidation.Content = "Validation";
            TabTransform.Content = "Changes";
            TabValidation.Margin = TabTransform.Margin = new Thickness(6, 0, 6, 0);
            TxtPanelSummary.VerticalAlignment = VerticalAlignment.Center;
            var panelBar = new DockPanel();
            panelBar.Children.Add(Docked(Btn(BtnPanelClose, "✕"), Dock.Right));
            panelBar.Children.Add(Docked(Btn(BtnExportPanel, "Export..."), Dock.Right));
            panelBar.Children.Add(Bar(Btn(BtnPanelToggle, "▾"), TabValidation, TabTransform, TxtPanelSummary));
            ViewValidation.Child = ListColumns(LstValidation, ("Severity", "Severity"), ("Code", "Code"), ("Table", "Table"),
                ("Row", "RowKey"), ("Column", "Column"), ("Message", "Message"));
            ViewTransform.Child = ListColumns(LstTransform, ("Action", "Action"), ("Table", "Table"), ("Row", "RowKey"),
                ("Column", "Column"), ("Change", "Change"));
            ViewTransform.Visibility = Visibility.Collapsed;
            PanelBody.Height = 200;
            PanelBody.Children.Add(ViewValidation);
            PanelBody.Children.Add(ViewTransform);
            var bottom = new DockPanel();
            bottom.Children.Add(Docked(panelBar, Dock.Top));
            bottom.Children.Add(PanelBody);
            BottomPanel.Child = bottom;
            // ShowBottomPanel opens it for validation and transform results.
            BottomPanel.Visibility = Visibility.Collapsed;

            var status = new DockPanel { Margin = new Thickness(6, 2, 6, 2) };
            status.Children.Add(Docked(TxtEditCount, Dock.Right));
            status.Children.Add(TxtStatus);
            var root = new DockPanel();
            root.Children.Add(Docked(toolbar, Dock.Top));
            root.Children.Add(Docked(status, Dock.Bottom));
            root.Children.Add(Docked(BottomPanel, Dock.Bottom));
            root.Children.Add(Overlay(TablesViewRoot, FormViewRoot));
            Content = root;
        }

        /// <summary>
        /// Used for each tagged text field on the product form. FpLaunchCond is not built this way.
        /// </summary>
        private TextBox CreateFormField()
        {
            var field = new TextBox();
            // Losing focus runs FormField_Commit, which writes the property or summary entry that
            // the box's Tag names.
            field.LostFocus += FormField_Commit;
            field.KeyDown += FormField_KeyDown;
            return field;
        }

        /// <summary>
        /// Builds the entries of the custom-action submenus. The three childless menu items attach
        /// CaNewTyped_Click themselves.
        /// </summary>
        private MenuItem CreateTypedActionItem()
        {
            var item = new MenuItem();
            item.Click += CaNewTyped_Click;
            return item;
        }
    }
}
