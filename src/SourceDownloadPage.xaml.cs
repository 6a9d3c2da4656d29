using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    /// <summary>
    /// Source Download: the download sources configured in Templates\SourceDownload.json (the
    /// SourceDownloadConfig folders plus an "Applications" list of DownloadSourceEntry), their last
    /// check, the version found and the status. A source is fetched when its schedule is due
    /// (MainWindow's timer) or on "Download now", saved as
    /// &lt;SourceDownloadPath&gt;\&lt;Vendor&gt;\&lt;AppName Version&gt;\&lt;file&gt;, and handed on to
    /// the Auto Package chain through the host.
    /// </summary>
    public partial class SourceDownloadPage : Page
    {
        // Shared by every instance: the host's own page (which the schedule timer drives) and the
        // one the Auto Package page shows in its Download tab.
        private static IAutoPackageHost? _host;
        private static SourceDownloadConfig _config = new();
        private static List<DownloadSourceEntry> _entries = new();
        private static Dictionary<string, SourceState> _states = new();
        private static DateTime? _configStamp;
        private static bool _loaded, _running;
        private static string _phase = "", _lastError = "";
        private static DownloadSourceEntry? _current;
        private static event Action? Changed;

        private static readonly HttpClient Http = CreateHttp();

        private static readonly JsonSerializerOptions ReadOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
        };

        private static readonly Regex InstallerHref = new(
            @"href\s*=\s*[""']([^""'#]+?\.(?:exe|msi)(?:\?[^""']*)?)[""']", RegexOptions.IgnoreCase);

        private static readonly Regex VersionText = new(@"\d+(?:\.\d+){1,3}");

        /// <summary>The configuration file: the installed Templates folder, else the one beside the program.</summary>
        internal static string ConfigPath
        {
            get
            {
                string installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "Solvelix", "SwiftPack Studio", "Templates", "SourceDownload.json");
                return File.Exists(installed) ? installed : Path.Combine(AppContext.BaseDirectory, "Templates", "SourceDownload.json");
            }
        }

        private static string StatePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "SwiftPack Studio", "SourceDownloadState.json");

        /// <summary>The global Show MessageBox setting; a source's ShowMessageBox sets it when its chain starts.</summary>
        public static bool GlobalShowMessageBox => AutoShowMessageBox.Value;

        public SourceDownloadPage()
        {
            InitializeComponent();
            Loaded += (_, _) => { Changed += OnChanged; if (!_loaded) LoadConfig(); Refresh(); };
            Unloaded += (_, _) => Changed -= OnChanged;
        }

        public void SetMainWindow(IAutoPackageHost host) => _host = host;

        public void RefreshAfterThemeChange() => Refresh();

        public void BeginSilentPhase(string phase)
        {
            _phase = phase == "install" ? "Installing the source silently..."
                   : phase == "uninstall" ? "Uninstalling the source silently..." : phase;
            Changed?.Invoke();
        }

        public void EndSilentPhase()
        {
            _phase = "";
            Changed?.Invoke();
        }

        /// <summary>Shows a packaging failure of the source being handed on, on the Download tab.</summary>
        public static void ReportPackageError(string title, string message, string hint)
        {
            _lastError = $"{title}: {message}" + (string.IsNullOrWhiteSpace(hint) ? "" : $" ({hint})");
            if (_current != null) SetStatus(_current, "Failed - " + _lastError);
            SaveState();
            Changed?.Invoke();
        }

        /// <summary>
        /// Runs one source whose schedule is due; the others wait for a later tick, as does
        /// everything while a download or an automatic run is going on.
        /// </summary>
        public async Task RunScheduledDownloadsAsync()
        {
            if (_running) return;
            if (!_loaded || StampOf(ConfigPath) != _configStamp) LoadConfig();
            if (AppBusy.AutoRunning || _phase.Length > 0) return;
            var now = DateTime.Now;
            var due = _entries.FirstOrDefault(e => DownloadSchedule.IsDue(e, now, State(e).LastRun));
            if (due == null) return;
            State(due).LastRun = now;
            await FetchAndHandOnAsync(due, scheduled: true);
        }

        // ---------------- View ----------------

        public sealed record SourceRow(DownloadSourceEntry Entry, string Vendor, string Name, string Source,
            string Schedule, string LastCheck, string Version, string Status);

        private void OnChanged() => Dispatcher.BeginInvoke(new Action(Refresh));

        private void Refresh()
        {
            var selected = (LstSources.SelectedItem as SourceRow)?.Entry;
            LstSources.ItemsSource = _entries.Select(e =>
            {
                var st = State(e);
                string schedule = DownloadSchedule.Is(e.AutoDownloadSource, "Yes")
                    ? string.Join(" ", new[] { e.DownloadFrequency, e.DownloadOccurrence, e.DownloadScheduleDays,
                          e.DownloadScheduleMonth, e.DownloadScheduleDate, e.DownloadScheduleTime,
                          DownloadSchedule.Is(e.DownloadFrequency, "Hours") ? e.DownloadScheduleHour : "" }
                          .Where(s => !string.IsNullOrWhiteSpace(s)))
                    : "Off";
                return new SourceRow(e, e.SourceAppVendor, e.SourceAppName, e.ApiType, schedule,
                    st.LastCheck?.ToString("yyyy-MM-dd HH:mm") ?? "", st.Version, st.Status);
            }).ToList();
            LstSources.SelectedItem = LstSources.Items.Cast<SourceRow>().FirstOrDefault(r => r.Entry == selected);
            TxtConfigPath.Text = _entries.Count == 0
                ? "No download sources are configured in " + ConfigPath
                : "Download sources from " + ConfigPath;
            TxtStatus.Text = FirstNonBlank(_phase, _lastError);
        }

        private async void BtnDownloadNow_Click(object sender, RoutedEventArgs e)
        {
            if (LstSources.SelectedItem is not SourceRow row) { TxtStatus.Text = "Select a source first."; return; }
            if (_running) { TxtStatus.Text = "A download is already running."; return; }
            if (AppBusy.AutoRunning) { TxtStatus.Text = "An automatic run is in progress: " + AppBusy.AutoReason; return; }
            await FetchAndHandOnAsync(row.Entry, scheduled: false);
        }

        private void BtnReload_Click(object sender, RoutedEventArgs e)
        {
            if (_running) { TxtStatus.Text = "A download is already running."; return; }
            LoadConfig();
        }

        // ---------------- Configuration and state ----------------

        private sealed class SourceDownloadFile : SourceDownloadConfig
        {
            public List<DownloadSourceEntry> Applications { get; set; } = new();
        }

        // The same list as plain keys, for the entry options that are not serialised ([JsonIgnore]).
        private sealed class RawSourceDownloadFile
        {
            public List<Dictionary<string, JsonElement>> Applications { get; set; } = new();
        }

        private sealed class SourceState
        {
            public DateTime? LastCheck { get; set; }
            public DateTime? LastRun { get; set; }
            public string Version { get; set; } = "";
            public string Status { get; set; } = "";
        }

        private static DateTime? StampOf(string path) => File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;

        private static void LoadConfig()
        {
            _config = new();
            _entries = new();
            _lastError = "";
            string path = ConfigPath;
            _configStamp = StampOf(path);
            try
            {
                if (File.Exists(path))
                {
                    string text = File.ReadAllText(path);
                    var file = JsonSerializer.Deserialize<SourceDownloadFile>(text, ReadOptions) ?? new();
                    var raw = JsonSerializer.Deserialize<RawSourceDownloadFile>(text, ReadOptions)?.Applications ?? new();
                    _config = file;
                    _entries = file.Applications ?? new();
                    // The options that are not serialised ([JsonIgnore]) are read from the keys of
                    // the same name.
                    for (int i = 0; i < _entries.Count && i < raw.Count; i++)
                        foreach (var p in typeof(DownloadSourceEntry).GetProperties())
                            if (p.PropertyType == typeof(string) && p.IsDefined(typeof(JsonIgnoreAttribute), false)
                                && raw[i]?.FirstOrDefault(kv => kv.Key.Equals(p.Name, StringComparison.OrdinalIgnoreCase)).Value
                                    is { ValueKind: JsonValueKind.String } v)
                                p.SetValue(_entries[i], v.GetString());
                }
            }
            catch (Exception ex) { _lastError = $"Could not read {path}: {ex.Message}"; }
            foreach (var e in _entries)
            {
                // The numbered dependency and supersedence slots fall back to the lists.
                for (int i = 0; i < 4; i++)
                {
                    var dep = e.Dependencies.ElementAtOrDefault(i);
                    var sup = e.Supersedences.ElementAtOrDefault(i);
                    SetIfBlank(e, $"Dependency{i + 1}", dep?.AppName);
                    SetIfBlank(e, $"AutoInstallDependency{i + 1}", dep?.AutoInstall, "No");
                    SetIfBlank(e, $"Supersedence{i + 1}", sup?.AppName);
                    SetIfBlank(e, $"UninstallPreviousVersion{i + 1}", sup?.UninstallPreviousVersion, "No");
                }
            }
            // The configured apps are the Intune app list that the Publish prefill looks an app up in.
            var appList = SwiftPack.Services.MainWindowViewModel.Instance.IntuneAppList;
            appList.Clear();
            appList.AddRange(_entries.Select(CopyTo<SwiftPack.Services.IntuneAppEntry>));
            try
            {
                if (File.Exists(StatePath))
                    _states = JsonSerializer.Deserialize<Dictionary<string, SourceState>>(File.ReadAllText(StatePath)) ?? new();
            }
            catch { }
            _loaded = true;
            Changed?.Invoke();
        }

        private static void SetIfBlank(DownloadSourceEntry e, string name, string? value, string blank = "")
        {
            var p = typeof(DownloadSourceEntry).GetProperty(name)!;
            string current = p.GetValue(e) as string ?? "";
            if ((current.Length == 0 || current == blank) && !string.IsNullOrWhiteSpace(value)) p.SetValue(e, value);
        }

        private static string? ExtraValue(DownloadSourceEntry e, string key)
            => e.Extra != null && e.Extra.TryGetValue(key, out var raw) && raw != null
                ? (raw is JsonElement je && je.ValueKind == JsonValueKind.String ? je.GetString() : raw.ToString())
                : null;

        private static SourceState State(DownloadSourceEntry e)
        {
            string key = e.SourceAppVendor + "|" + e.SourceAppName;
            if (!_states.TryGetValue(key, out var st)) _states[key] = st = new SourceState();
            return st;
        }

        private static void SetStatus(DownloadSourceEntry e, string status)
        {
            State(e).Status = status;
            Changed?.Invoke();
        }

        private static void SaveState()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
                File.WriteAllText(StatePath, JsonSerializer.Serialize(_states, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        // ---------------- Fetching ----------------

        private static HttpClient CreateHttp()
        {
            var http = new HttpClient();
            // The GitHub API refuses requests without a User-Agent.
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SwiftPack-Studio");
            return http;
        }

        private static async Task FetchAndHandOnAsync(DownloadSourceEntry e, bool scheduled)
        {
            var st = State(e);
            _running = true;
            try
            {
                if (DownloadSchedule.Is(e.ApiType, "manual")) { SetStatus(e, "Manual source - nothing to fetch"); return; }
                SetStatus(e, "Checking...");
                var info = await CheckAsync(e);
                st.LastCheck = DateTime.Now;
                var link = PickLink(e, info.Links);
                if (link == null)
                {
                    SetStatus(e, info.Links.Count == 0 ? "No installer link found" : "No link matches " + e.DownloadPreference);
                    return;
                }
                string fileName = Uri.UnescapeDataString(Path.GetFileName(new Uri(link.Url).AbsolutePath));
                if (Path.GetExtension(fileName).Length == 0) fileName += "." + FirstNonBlank(link.Type, "exe").ToLowerInvariant();
                st.Version = FirstNonBlank(info.Version, VersionText.Match(fileName).Value, e.SourceAppVersion);
                string target = Path.Combine(
                    FirstNonBlank(_config.SourceDownloadPath, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")),
                    Safe(e.SourceAppVendor), Safe($"{e.SourceAppName} {st.Version}".Trim()), Safe(fileName));
                // A scheduled check that finds a version already downloaded leaves it there.
                if (scheduled && File.Exists(target)) { SetStatus(e, "Up to date"); return; }
                SetStatus(e, "Downloading " + fileName + "...");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using (var resp = await Http.GetAsync(link.Url, HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    using var src = await resp.Content.ReadAsStreamAsync();
                    using var dst = File.Create(target + ".part");
                    await src.CopyToAsync(dst);
                }
                File.Move(target + ".part", target, overwrite: true);
                SetStatus(e, "Downloaded " + target);
                HandOn(e, target, st.Version);
            }
            catch (Exception ex) { SetStatus(e, "Failed - " + ex.Message); }
            finally
            {
                _running = false;
                SaveState();
            }
        }

        /// <summary>Finds the latest version and its installer links, by the entry's ApiType.</summary>
        private static async Task<AppDownloadInfo> CheckAsync(DownloadSourceEntry e)
        {
            var info = new AppDownloadInfo
            {
                SourceAppName = e.SourceAppName,
                SourceAppVendor = e.SourceAppVendor,
                Source = (e.ApiType ?? "").Trim().ToLowerInvariant(),
            };
            switch (info.Source)
            {
                case "github":
                {
                    string repo = Regex.Replace(e.GitHubRepo.Trim(), @"^https?://github\.com/", "", RegexOptions.IgnoreCase).Trim('/');
                    using var doc = JsonDocument.Parse(await Http.GetStringAsync($"https://api.github.com/repos/{repo}/releases/latest"));
                    var root = doc.RootElement;
                    info.Version = (root.GetProperty("tag_name").GetString() ?? "").TrimStart('v', 'V');
                    info.PageUrl = root.TryGetProperty("html_url", out var page) ? page.GetString() ?? "" : "";
                    foreach (var a in root.GetProperty("assets").EnumerateArray())
                        info.Links.Add(Link(a.GetProperty("browser_download_url").GetString() ?? "", a.GetProperty("name").GetString()));
                    break;
                }
                case "winget":
                {
                    string id = e.WingetPackageId.Trim();
                    string version = await WingetCatalog.EnsureAsync(Http, m => SetStatus(e, m))
                        ? WingetCatalog.TryGetLatestVersion(id, m => SetStatus(e, m)) ?? "" : "";
                    string dir = $"manifests/{char.ToLowerInvariant(id[0])}/{id.Replace('.', '/')}";
                    // Without the catalog index, the versions are listed through the GitHub API.
                    if (version.Length == 0)
                    {
                        using var doc = JsonDocument.Parse(await Http.GetStringAsync($"https://api.github.com/repos/microsoft/winget-pkgs/contents/{dir}"));
                        version = doc.RootElement.EnumerateArray()
                            .Where(x => x.GetProperty("type").GetString() == "dir")
                            .Select(x => x.GetProperty("name").GetString() ?? "")
                            .OrderByDescending(WingetCatalog.VersionSortKey, StringComparer.Ordinal).FirstOrDefault() ?? "";
                    }
                    info.Version = version;
                    info.PageUrl = $"https://github.com/microsoft/winget-pkgs/tree/master/{dir}/{version}";
                    // The installer manifest lists each installer's Architecture before its InstallerUrl.
                    string yaml = await Http.GetStringAsync($"https://raw.githubusercontent.com/microsoft/winget-pkgs/master/{dir}/{version}/{id}.installer.yaml");
                    string arch = "";
                    foreach (var raw in yaml.Split('\n'))
                    {
                        string line = raw.Trim().TrimStart('-').Trim();
                        string value = line.Contains(':') ? line.Substring(line.IndexOf(':') + 1).Trim().Trim('"', '\'') : "";
                        if (line.StartsWith("Architecture:")) arch = value;
                        else if (line.StartsWith("InstallerUrl:"))
                        {
                            var link = Link(value);
                            if (arch.Length > 0) link.Arch = arch;
                            info.Links.Add(link);
                        }
                    }
                    break;
                }
                case "vendor":
                case "webpage":
                {
                    info.PageUrl = FirstNonBlank(e.DownloadPageUrl, e.VendorApiId);
                    var baseUri = new Uri(info.PageUrl);
                    foreach (Match m in InstallerHref.Matches(await Http.GetStringAsync(baseUri)))
                        if (Uri.TryCreate(baseUri, WebUtility.HtmlDecode(m.Groups[1].Value), out var u)
                            && !info.Links.Any(l => l.Url == u.AbsoluteUri))
                            info.Links.Add(Link(u.AbsoluteUri));
                    break;
                }
                case "static":
                    info.PageUrl = e.DownloadPageUrl.Trim();
                    info.Links.Add(Link(info.PageUrl));
                    break;
            }
            return info;
        }

        private static DownloadLink Link(string url, string? label = null)
        {
            string name = label ?? Uri.UnescapeDataString(Path.GetFileName(new Uri(url).AbsolutePath));
            string n = name.ToLowerInvariant();
            return new DownloadLink
            {
                Label = name,
                Url = url,
                Type = Path.GetExtension(n).TrimStart('.').ToUpperInvariant(),
                Arch = Regex.IsMatch(n, "arm64|aarch64") ? "arm64"
                     : Regex.IsMatch(n, "x64|amd64|win64|64-?bit|x86_64") ? "x64"
                     : Regex.IsMatch(n, "x86|win32|32-?bit|i[36]86|ia32") ? "x86" : "",
            };
        }

        /// <summary>
        /// The link that DownloadPreference (Type_Arch, e.g. EXE_x64) asks for, then one of that
        /// type whose architecture is not named; unless the preference is locked, any link of that
        /// type, then any EXE or MSI.
        /// </summary>
        private static DownloadLink? PickLink(DownloadSourceEntry e, List<DownloadLink> links)
        {
            var pref = (e.DownloadPreference ?? "").Split('_');
            string type = pref[0].Trim(), arch = pref.Length > 1 ? pref[1].Trim() : "";
            bool OfType(DownloadLink l) => l.Type.Equals(type, StringComparison.OrdinalIgnoreCase);
            var pick = links.FirstOrDefault(l => OfType(l) && l.Arch.Equals(arch, StringComparison.OrdinalIgnoreCase))
                    ?? links.FirstOrDefault(l => OfType(l) && l.Arch.Length == 0);
            if (pick == null && !DownloadSchedule.Is(e.LockDownloadPreference, "Yes"))
                pick = links.FirstOrDefault(OfType) ?? links.FirstOrDefault(l => l.Type is "EXE" or "MSI");
            return pick;
        }

        // ---------------- Handing on ----------------

        /// <summary>
        /// Stages the entry's package and Intune settings on the Auto Package page, then starts
        /// what the entry asks for: a silent install/uninstall of the source (then packaging) through
        /// the silent runner, packaging straight away, or, with neither, only the source path on the
        /// Auto Package page.
        /// </summary>
        private static void HandOn(DownloadSourceEntry e, string file, string version)
        {
            var host = _host;
            if (host == null) return;
            _current = e;
            _lastError = "";
            Stage(e, file);
            bool msi = file.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
            string installArgs = msi ? e.SilentInstallParameterMSI : e.SilentInstallParameterEXE;
            string uninstallArgs = msi ? e.SilentUninstallParameterMSI : e.SilentUninstallParameterEXE;
            string appName = FirstNonBlank(e.AppName, e.SourceAppName), vendor = FirstNonBlank(e.AppVendor, e.SourceAppVendor);
            string appVersion = FirstNonBlank(version, e.AppVersion, e.SourceAppVersion);
            string template = FirstNonBlank(e.PSADTTemplateFolder, _config.PSADTTemplateFolder);
            bool doInstallPkg = DownloadSchedule.Is(e.InstallPackage, "Yes"), doUninstallPkg = DownloadSchedule.Is(e.UninstallPackage, "Yes");

            if (DownloadSchedule.Is(e.InstallSourceSilently, "Yes") || DownloadSchedule.Is(e.UninstallSourceSilently, "Yes"))
            {
                host.RunPsadtCommandAndThenAutoPackage(
                    DownloadSchedule.Is(e.InstallSourceSilently, "Yes") ? FirstNonBlank(e.SourceInstallCommand, $"\"{file}\" {installArgs}".Trim()) : "",
                    DownloadSchedule.Is(e.UninstallSourceSilently, "Yes") ? FirstNonBlank(e.SourceUninstallCommand, $"\"{file}\" {uninstallArgs}".Trim()) : "",
                    appName, e.SourceAppName, vendor, appVersion, e.CloseApps, e.UninstallPath, template, file,
                    DownloadSchedule.Is(e.CreatePackage, "Yes"), doInstallPkg, doUninstallPkg, installArgs, uninstallArgs, "",
                    e.CopyLogsToDocuments, e.CopyCSVToDocuments, e.CopyHtmlToDocuments, e.CopytxtToDocuments, e.CopydocxToDocuments);
                SetStatus(e, "Downloaded " + appVersion + " - silent install/uninstall started");
            }
            else if (DownloadSchedule.Is(e.CreatePackage, "Yes"))
            {
                if (!msi) host.AutoPackagePage.SetInstallUninstallArgs(installArgs, uninstallArgs);
                // The entry's copy-to-Documents settings hold for this run as they do for a silent run.
                AutoSilentRunner.SetCopyToDocumentsOverrides(e.CopyLogsToDocuments, e.CopyCSVToDocuments,
                    e.CopyHtmlToDocuments, e.CopytxtToDocuments, e.CopydocxToDocuments);
                host.NavigateAndTriggerAutoPackage(file, vendor, appName, e.CloseApps, doInstallPkg, doUninstallPkg,
                    template, appVersion, e.UninstallPath);
                SetStatus(e, "Downloaded " + appVersion + " - packaging started");
            }
            else if (host is MainWindow main)
            {
                main.SetSourceDownloadPath("AutoPackage", file);
                main.NavigateFromSourceDownload("AutoPackage");
            }
            else
            {
                host.AutoPackagePage.SetSourcePath(file);
            }
        }

        /// <summary>Sets the Auto Package page's staged values, which its create trigger takes over.</summary>
        private static void Stage(DownloadSourceEntry e, string file)
        {
            var app = CopyTo<AutoPackageAppEntry>(e);
            var overrides = CopyTo<AutoIntuneSettingsOverride>(e);
            overrides.Category = e.IntuneCategory;
            AutoPackagePage._staticSelectedApp = app;
            AutoPackagePage._staticPendingIntuneOverrides = overrides;
            AutoPackagePage._staticPendingTemplateFolder = FirstNonBlank(e.PSADTTemplateFolder, _config.PSADTTemplateFolder);
            AutoPackagePage._staticPendingPackageTemplateFolder = e.PackageTemplateFolder;
            AutoPackagePage._staticPendingAppTemplateFolderEnabled = !string.IsNullOrWhiteSpace(e.PackageTemplateFolder);
            AutoPackagePage._staticPendingPackageOutputFolder = _config.PackageOutputFolder;
            AutoPackagePage._staticPendingCreateIntunewin = e.CreateIntunewin;
            AutoPackagePage._staticPendingPublishToIntune = e.PublishToIntune;
            AutoPackagePage._staticPendingAssignToGroup = ExtraValue(e, "AssignToGroup") ?? "";
            AutoPackagePage._staticPendingMsiInstallArgs = e.SilentInstallParameterMSI;
            AutoPackagePage._staticPendingMsiUninstallArgs = e.SilentUninstallParameterMSI;
            AutoPackagePage._staticPendingDeploymentType = app.DeploymentType;
            AutoPackagePage._staticPendingDetectionType = ExtraValue(e, "DetectionType") ?? "";
            AutoPackagePage._staticPendingDetTypeMSI = e.DetectionTypeMSI;
            AutoPackagePage._staticPendingDetTypeFile = e.DetectionTypeFile;
            AutoPackagePage._staticPendingDetTypeRegistry = e.DetectionTypeRegistry;
            AutoPackagePage._staticPendingDetTypeScript = app.DetectionTypeScript;
            AutoPackagePage._staticPendingRulesFormat = e.RulesFormat;
            AutoPackagePage._staticPendingDescription = e.Description;
            AutoPackagePage._staticPendingGroupName = e.GroupName;
            AutoPackagePage._staticPendingDependency1 = e.Dependency1;
            AutoPackagePage._staticPendingDependency2 = e.Dependency2;
            AutoPackagePage._staticPendingDependency3 = e.Dependency3;
            AutoPackagePage._staticPendingDependency4 = e.Dependency4;
            AutoPackagePage._staticPendingAutoInstallDependency1 = e.AutoInstallDependency1;
            AutoPackagePage._staticPendingAutoInstallDependency2 = e.AutoInstallDependency2;
            AutoPackagePage._staticPendingAutoInstallDependency3 = e.AutoInstallDependency3;
            AutoPackagePage._staticPendingAutoInstallDependency4 = e.AutoInstallDependency4;
            AutoPackagePage._staticPendingSupersedence1 = e.Supersedence1;
            AutoPackagePage._staticPendingSupersedence2 = e.Supersedence2;
            AutoPackagePage._staticPendingSupersedence3 = e.Supersedence3;
            AutoPackagePage._staticPendingSupersedence4 = e.Supersedence4;
            AutoPackagePage._staticPendingUninstallPreviousVersion1 = e.UninstallPreviousVersion1;
            AutoPackagePage._staticPendingUninstallPreviousVersion2 = e.UninstallPreviousVersion2;
            AutoPackagePage._staticPendingUninstallPreviousVersion3 = e.UninstallPreviousVersion3;
            AutoPackagePage._staticPendingUninstallPreviousVersion4 = e.UninstallPreviousVersion4;
            AutoPackagePage._staticPendingCreateMst = e.CreateMST;
            AutoPackagePage._staticPendingRemoveDesktopShortcut = e.RemoveDesktopShortcut;
            AutoPackagePage._staticPendingInstallPackage = e.InstallPackage;
            AutoPackagePage._staticPendingUninstallPackage = e.UninstallPackage;
            AutoPackagePage._staticPendingAddInstallName = e.AddInstallName;
            AutoPackagePage._staticPendingAddInstallTitle = e.AddInstallTitle;
            AutoPackagePage._staticPendingAddNoModify = e.AddNoModify;
            AutoPackagePage._staticPendingAddNoRepair = e.AddNoRepair;
            AutoPackagePage._staticPendingAddNoRemove = e.AddNoRemove;
            AutoShowMessageBox.Value = !DownloadSchedule.Is(e.ShowMessageBox, "No");
            // The silent run writes the installed program's Icon.png into the per-app folder; it
            // becomes the app's logo unless one is configured.
            AutoSilentRunner.PendingPerAppFolder = FirstNonBlank(e.PackageTemplateFolder, Path.GetDirectoryName(file));
            AutoSilentRunner.OnSourceIconWritten = icon => { if (string.IsNullOrWhiteSpace(app.Logo)) app.Logo = icon; };
        }

        /// <summary>Copies the entry's values into the same-named properties of T; keys of the file that
        /// the entry has no property for come from its Extra data.</summary>
        private static T CopyTo<T>(DownloadSourceEntry e) where T : new()
        {
            var target = new T();
            foreach (var p in typeof(T).GetProperties().Where(p => p.CanWrite))
            {
                object? value = typeof(DownloadSourceEntry).GetProperty(p.Name)?.GetValue(e) ?? ExtraValue(e, p.Name);
                if (value != null && p.PropertyType.IsInstanceOfType(value)) p.SetValue(target, value);
            }
            return target;
        }

        private static string Safe(string name)
            => string.Concat(name.Split(Path.GetInvalidFileNameChars())).Trim();

        private static string FirstNonBlank(params string?[] values)
            => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";
    }
}
