/*
 * Handles the publish page's dependency, supersedence and "Available" group lists, and loads
 * per-app install status reports from Intune. Each add handler checks that the user is signed in,
 * fetches apps or groups through the shared Intune session, and lets the user pick entries in a
 * modal dialog. It then appends a Grid row for each pick, skipping names already listed, and
 * requests an autosave. The report handlers pick one app and run Graph export jobs through the
 * PowerShell session, which returns the CSV as JSON between text markers; the JSON is parsed into
 * dictionaries and mapped into a ReportTable. Shared fields (_reportApp, _deviceReport,
 * _userReport, _reportKind, _reportError) let the page switch between the two views without
 * fetching again, and carry the latest error text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    public partial class PublishPackagePage : Page
    {
        // One report table (used for both the User-centric and Device-centric report).
        private sealed class ReportTable
        {
            /// <summary>
            /// Heading shown for the table; each report fetcher sets it ("Device install status" or
            /// "User install status").
            /// </summary>
            public string Title = "";
            /// <summary>
            /// Column headers in display order; each entry in Rows is expected to hold one cell per
            /// column, in the same order.
            /// </summary>
            public List<string> Columns = new();
            /// <summary>
            /// One inner list per report row, already converted to display strings by
            /// FetchDeviceReportAsync or FetchUserReportAsync.
            /// </summary>
            public List<List<string>> Rows = new();
        }

        // ── Add dependency(ies) ───────────────────────────────────────────────

        private async void BtnAddDependency_Click(object sender, RoutedEventArgs e)
        {
            // Both the connected flag and a live PowerShell session are required, because every
            // later step runs its Graph calls through _psSession.
            if (!_intuneSessionConnected || _psSession == null || !_psSession.IsAlive)
            {
                ShowThemedMessage("Sign in required", "⚠", "amber",
                    "Sign in to Intune first, then add a dependency.", null);
                return;
            }

            // The button is disabled while the awaits run, so a second click cannot start a
            // parallel fetch and dialog; the finally block turns it back on for every exit path,
            // including the early returns.
            var addBtn = sender as Button;
            if (addBtn != null) addBtn.IsEnabled = false;
            try
            {
                AppendLog("Loading applications from Intune...");
                // A null result means the fetch failed (details go to the log), which is a
                // different case from an empty list.
                var apps = await FetchIntuneAppsAsync();
                if (apps == null)
                {
                    ShowThemedMessage("Could not load apps", "⛔", "red",
                        "Could not load applications from Intune. See the Log tab for details.", null);
                    return;
                }
                string curName = TxtAppName.Text.Trim();
                // The app being published is removed from the candidates by a case-insensitive
                // name match, so it cannot be offered as its own dependency; with an empty app
                // name, only apps with an empty name are removed.
                var candidates = apps.Where(a => !string.Equals(a.Name, curName, StringComparison.OrdinalIgnoreCase)).ToList();
                if (candidates.Count == 0)
                {
                    ShowThemedMessage("No apps", "⚠", "amber", "No other Win32 applications were found in Intune.", null);
                    return;
                }

                // Uses the picker's defaults: multi-select, with a "Dependency Count" column and
                // no count selector.
                var selected = ShowAddDependencyDialog(candidates);
                if (selected == null || selected.Count == 0) return;

                // Collect names already present to skip duplicates.
                var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Duplicates are found by reading the name TextBlock at Children[0] of each row
                // Grid, which relies on AddAppRow adding nameTb first. Placeholders and other
                // non-Grid children are skipped.
                foreach (UIElement child in DependenciesList.Children)
                {
                    if (child is Grid grid && grid.Children.Count > 0 && grid.Children[0] is TextBlock tb)
                        existing.Add(tb.Text.Trim());
                }

                int added = 0;
                foreach (var app in selected)
                {
                    // Duplicates are matched by display name, ignoring case, not by app id. A name
                    // is added to the set right after its row is created, so two picks with the
                    // same name yield only one row.
                    if (existing.Contains(app.Name)) continue;
                    // Dependencies are added with the option set to "Yes" (autoDetected: true), so
                    // "Automatically install" starts as Yes.
                    AddDependencyRow(app.Name, app.Id, autoDetected: true);
                    existing.Add(app.Name);
                    added++;
                }

                // Autosave is requested only when at least one row was actually added; the log
                // line is written even when every pick was a duplicate (for example "Added 0
                // dependencies.").
                if (added > 0) RequestAutoSave();
                AppendLog("Added " + added + (added == 1 ? " dependency." : " dependencies."));
            }
            finally
            {
                if (addBtn != null) addBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Thin wrapper: the dependency list row carries an "Automatically install" Yes/No option,
        /// and the list shows "No dependencies added." once it becomes empty.
        /// </summary>
        private void AddDependencyRow(string name, string id, bool autoDetected)
            => AddAppRow(DependenciesList, name, id, "Automatically install", autoDetected, "No dependencies added.");

        /// <summary>
        /// Same row layout as dependencies, but the option is labelled "Uninstall previous version"
        /// and the empty-list text names superseded apps.
        /// </summary>
        private void AddSupersedenceRow(string name, string id, bool autoDetected)
            => AddAppRow(SupersedenceList, name, id, "Uninstall previous version", autoDetected, "No superseded apps added.");

        /// <summary>
        /// One app row: a Grid whose Children[0] is the name TextBlock, then the Yes/No option
        /// (Yes when the app was added automatically) and a delete button; Tag holds the app id.
        /// </summary>
        private void AddAppRow(StackPanel list, string name, string id, string optionLabel, bool option, string emptyText)
        {
            // Every TextBlock sitting directly in the list is removed before the row is added.
            // Real rows are Grids, so they stay; only loose text such as an empty-list placeholder
            // is cleared.
            foreach (var ph in list.Children.OfType<TextBlock>().ToList()) list.Children.Remove(ph);
            // The app id lives in the row's Tag and in the name tooltip, while the visible text is
            // the name; code that reads rows back can get the id from Tag.
            var row = new Grid { Margin = new Thickness(8, 5, 8, 5), Tag = id };
            // Four columns: the name takes all remaining width, the option label sizes to its
            // text, the Yes/No combo is 80 wide and the delete button 24.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            var nameTb = new TextBlock { Text = name, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = id };
            nameTb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            var lbl = new TextBlock { Text = optionLabel, FontSize = 11, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            // Index 0 is "Yes" and index 1 is "No", so option true selects Yes.
            var optBox = MakeSmallCombo(new[] { "Yes", "No" }, option ? 0 : 1);
            // The delete handler captures this row and its list. It removes the row, puts the
            // empty-text placeholder back when the list has no children left, and requests an
            // autosave.
            var del = MakeDeleteButton(() => { list.Children.Remove(row); if (list.Children.Count == 0) list.Children.Add(MakePlaceholder(emptyText)); RequestAutoSave(); });
            Grid.SetColumn(lbl, 1); Grid.SetColumn(optBox, 2); Grid.SetColumn(del, 3);
            // Order matters: nameTb must be Children[0], because the duplicate checks in the add
            // handlers read the name from that position.
            row.Children.Add(nameTb); row.Children.Add(lbl); row.Children.Add(optBox); row.Children.Add(del);
            list.Children.Add(row);
        }

        /// <summary>
        /// Every call goes back to Intune; the handlers in this file do not cache the list of apps.
        /// </summary>
        private Task<List<IntuneAppItem>?> FetchIntuneAppsAsync()
        {
            // Uses the SHARED Intune session, so signing in once makes the apps list available here too.
            return IntuneSession.FetchAppsAsync(AppendLog);
        }

        /// <summary>
        /// One picker serves dependencies, supersedence and report selection. Callers change the
        /// title suffix and the count column (header and value selector), and pass singleSelect
        /// true when exactly one app is wanted.
        /// </summary>
        private List<IntuneAppItem>? ShowAddDependencyDialog(List<IntuneAppItem> apps,
                                                             string dialogTitle = "Add dependency",
                                                             string countHeader = "Dependency Count",
                                                             Func<IntuneAppItem, string>? countSelector = null,
                                                             bool singleSelect = false)
        {
            // Modal app picker shared with the Search tab.
            return IntunePickerDialogs.ShowAppPicker(Window.GetWindow(this), "Publish Package - " + dialogTitle,
                countHeader, apps, countSelector, singleSelect);
        }

        // ── Add supersedence(s) ───────────────────────────────────────────────

        private async void BtnAddSupersedence_Click(object sender, RoutedEventArgs e)
        {
            // Same sign-in check as for dependencies; without it, the Intune fetch below would
            // have no session to run in.
            if (!_intuneSessionConnected || _psSession == null || !_psSession.IsAlive)
            {
                ShowThemedMessage("Sign in required", "⚠", "amber",
                    "Sign in to Intune first, then add a superseded app.", null);
                return;
            }

            var addBtn = sender as Button;
            if (addBtn != null) addBtn.IsEnabled = false;
            try
            {
                AppendLog("Loading applications from Intune...");
                var apps = await FetchIntuneAppsAsync();
                if (apps == null)
                {
                    ShowThemedMessage("Could not load apps", "⛔", "red",
                        "Could not load applications from Intune. See the Log tab for details.", null);
                    return;
                }
                string curName = TxtAppName.Text.Trim();
                var candidates = apps.Where(a => !string.Equals(a.Name, curName, StringComparison.OrdinalIgnoreCase)).ToList();
                if (candidates.Count == 0)
                {
                    ShowThemedMessage("No apps", "⚠", "amber", "No other Win32 applications were found in Intune.", null);
                    return;
                }

                // For supersedence, the picker's count column shows each app's SupersededCount
                // instead of the default dependency count.
                var selected = ShowAddDependencyDialog(candidates, "Add app to supersede", "Superseded Count",
                    a => a.SupersededCount.ToString());
                if (selected == null || selected.Count == 0) return;

                var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (UIElement child in SupersedenceList.Children)
                {
                    if (child is Grid grid && grid.Children.Count > 0 && grid.Children[0] is TextBlock tb)
                        existing.Add(tb.Text.Trim());
                }

                int added = 0;
                foreach (var app in selected)
                {
                    if (existing.Contains(app.Name)) continue;
                    // Superseded apps are added with the option set to "No" (autoDetected: false),
                    // so "Uninstall previous version" starts as No.
                    AddSupersedenceRow(app.Name, app.Id, autoDetected: false);
                    existing.Add(app.Name);
                    added++;
                }

                if (added > 0) RequestAutoSave();
                AppendLog("Added " + added + (added == 1 ? " superseded app." : " superseded apps."));
            }
            finally
            {
                if (addBtn != null) addBtn.IsEnabled = true;
            }
        }

        // ── Add available (group) ─────────────────────────────────────────────

        private async void BtnAddAvailable_Click(object sender, RoutedEventArgs e)
        {
            if (!_intuneSessionConnected || _psSession == null || !_psSession.IsAlive)
            {
                ShowThemedMessage("Sign in required", "⚠", "amber",
                    "Sign in to Intune first, then add a group.", null);
                return;
            }

            var addBtn = sender as Button;
            if (addBtn != null) addBtn.IsEnabled = false;
            try
            {
                AppendLog("Loading Entra groups...");
                var all = await FetchEntraGroupsAsync();
                if (all == null)
                {
                    ShowThemedMessage("Could not load groups", "⛔", "red",
                        "Could not load groups from Entra. See the Log tab for details.", null);
                    return;
                }
                // Unlike the app lists, an empty group list gets its own message, because there is
                // nothing to filter out.
                if (all.Count == 0)
                {
                    ShowThemedMessage("No groups", "⚠", "amber", "No groups were found in Entra.", null);
                    return;
                }

                // The group picker returns null or an empty list when nothing is chosen, and the
                // handler then exits without changes.
                var chosen = ShowSelectGroupsDialog(all);
                if (chosen == null || chosen.Count == 0) return;

                int added = 0;
                foreach (var group in chosen)
                {
                    // Groups with blank names are skipped. There is no duplicate check here, so
                    // picking a group that is already assigned adds a second row.
                    if (string.IsNullOrWhiteSpace(group.Name)) continue;
                    // Each group becomes an "Available" assignment row in AvailableList; the true
                    // argument and the row layout are handled by AddAssignmentRow.
                    AddAssignmentRow(AvailableList, "Available", true, group.Name);
                    added++;
                }

                if (added > 0) RequestAutoSave();
                AppendLog("Added " + added + (added == 1 ? " group." : " groups."));
            }
            finally
            {
                if (addBtn != null) addBtn.IsEnabled = true;
            }
        }

        private Task<List<EntraGroup>?> FetchEntraGroupsAsync()
        {
            // Shared Intune session (sign-in once for every tab) — same as FetchIntuneAppsAsync above.
            return IntuneSession.FetchGroupsAsync(AppendLog);
        }

        /// Modal group picker; multi-select with a Name column.
        private List<EntraGroup>? ShowSelectGroupsDialog(List<EntraGroup> groups)
        {
            // The dialog is owned by the window that holds this page, so it stays modal over the
            // main window.
            return IntunePickerDialogs.ShowGroupPicker(Window.GetWindow(this), "Publish Package - Select groups", groups);
        }

        // ── Reports ──────────────────────────────────────────────────────────

        private async void BtnSearchApp_Click(object sender, RoutedEventArgs e)
        {
            // Search always opens the app picker and reloads both reports for the chosen app.
            await SearchAppAndLoadBothAsync(sender as Button);
        }

        private async void BtnDeviceReport_Click(object sender, RoutedEventArgs e)
        {
            // The selected view is recorded first. If the current app already has a cached device
            // report, it is shown at once without a network call.
            _reportKind = "device";
            if (_reportApp != null && _deviceReport != null) { DisplayReport(_reportApp, _deviceReport); return; }
            // With nothing cached, the user picks an app again and only the device report is
            // fetched.
            await LoadReportAsync(sender as Button, "device");
        }

        private async void BtnUserReport_Click(object sender, RoutedEventArgs e)
        {
            // Mirrors the device button: a cached user report for the current app is reused, and
            // otherwise a user report is loaded after picking an app.
            _reportKind = "user";
            if (_reportApp != null && _userReport != null) { DisplayReport(_reportApp, _userReport); return; }
            await LoadReportAsync(sender as Button, "user");
        }

        private async void BtnRefreshReport_Click(object sender, RoutedEventArgs e)
        {
            // With no report app yet, Refresh acts like Search, picking an app and loading both
            // views.
            if (_reportApp == null)
            {
                await SearchAppAndLoadBothAsync(sender as Button);
                return;
            }
            if (!_intuneSessionConnected || _psSession == null || !_psSession.IsAlive)
            {
                ShowThemedMessage("Sign in required", "⚠", "amber", "Sign in to Intune first, then refresh.", null);
                return;
            }
            var btn = sender as Button;
            if (btn != null) btn.IsEnabled = false;
            try
            {
                var app = _reportApp;
                // Both caches are cleared before fetching, so a failed refresh leaves neither
                // stale report behind.
                _deviceReport = null; _userReport = null;
                TxtReportSummary.Visibility = Visibility.Visible;
                TxtReportSummary.Text = "Refreshing device and user install status for \"" + app.Name + "\", please wait...";
                ReportRowsPanel.Children.Clear();
                var placeholder = new TextBlock { Text = "Refreshing reports, please wait...", FontSize = 11, Margin = new Thickness(12, 10, 12, 10) };
                placeholder.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                ReportRowsPanel.Children.Add(placeholder);
                AppendLog("Refreshing device + user reports for: " + app.Name);
                // The two exports run one after the other in the same PowerShell session. Each
                // waits through its own polling loop, so a refresh takes roughly the sum of both.
                var dev = await FetchDeviceReportAsync(app);
                var usr = await FetchUserReportAsync(app);
                _deviceReport = dev; _userReport = usr;
                // The view the user was on wins when it loaded; otherwise any view that did load
                // is shown, device first.
                if (_reportKind == "user" && usr != null) { DisplayReport(app, usr); return; }
                if (dev != null) { DisplayReport(app, dev); return; }
                if (usr != null) { DisplayReport(app, usr); return; }
                // _reportError holds the error from the last export run, which here is the user
                // report; if that one is blank, a generic message points to the log.
                ShowThemedMessage("Could not refresh", "⛔", "red",
                    string.IsNullOrWhiteSpace(_reportError) ? "Could not refresh the reports for this app. See the Log tab for details."
                                                            : "Graph returned this error:\n\n" + _reportError, null);
                // After a total failure the placeholder and summary are removed, leaving an empty
                // report area.
                ReportRowsPanel.Children.Clear();
                TxtReportSummary.Visibility = Visibility.Collapsed;
            }
            finally
            {
                if (btn != null) btn.IsEnabled = true;
            }
        }

        /// <summary>Asks the user to pick an app from the Intune list, then loads both the device and the user install status reports for it.</summary>
        private async Task SearchAppAndLoadBothAsync(Button? btn)
        {
            if (!_intuneSessionConnected || _psSession == null || !_psSession.IsAlive)
            {
                ShowThemedMessage("Sign in required", "⚠", "amber", "Sign in to Intune first, then load a report.", null);
                return;
            }
            if (btn != null) btn.IsEnabled = false;
            try
            {
                AppendLog("Loading applications from Intune...");
                var apps = await FetchIntuneAppsAsync();
                if (apps == null)
                {
                    ShowThemedMessage("Could not load apps", "⛔", "red", "Could not load applications from Intune. See the Log tab for details.", null);
                    return;
                }
                if (apps.Count == 0) { ShowThemedMessage("No apps", "⚠", "amber", "No Win32 applications were found in Intune.", null); return; }
                // singleSelect is true, so at most one app comes back; only selected[0] is used.
                var selected = ShowAddDependencyDialog(apps, "Select app for report", "Dependency Count", null, true);
                if (selected == null || selected.Count == 0) return;
                var app = selected[0];
                // Picking an app makes it the current report app before anything is fetched, and
                // the caches of any earlier app are dropped.
                _reportApp = app;
                _deviceReport = null; _userReport = null;
                this.TxtReportSummary.Visibility = System.Windows.Visibility.Visible;
                this.TxtReportSummary.Text = "Generating device and user install status for \"" + app.Name + "\", please wait...";
                this.ReportRowsPanel.Children.Clear();
                // A temporary "please wait" text fills the rows panel until DisplayReport or the
                // failure path replaces it.
                this.ReportRowsPanel.Children.Add(new TextBlock { Text = "Generating reports, please wait...", FontSize = 11, Foreground = ResourceBrush("TextMutedBrush"), Margin = new Thickness(12, 10, 12, 10) });
                AppendLog("Loading device + user reports for: " + app.Name);
                // Both reports are fetched in turn; each result is null when its export failed, so
                // the two views can succeed or fail on their own.
                var dev = await FetchDeviceReportAsync(app);
                var usr = await FetchUserReportAsync(app);
                _deviceReport = dev; _userReport = usr;
                // Prefer the Device view; fall back to the User view if only that one loaded.
                if (dev != null) { _reportKind = "device"; DisplayReport(app, dev); return; }
                // _reportKind follows whichever view is shown, so the next Refresh keeps that
                // view.
                if (usr != null) { _reportKind = "user"; DisplayReport(app, usr); return; }
                // Neither view loaded — surface the Graph error instead of a vague "no data" placeholder
                ShowThemedMessage("Could not load reports", "⛔", "red",
                    string.IsNullOrWhiteSpace(_reportError) ? "Could not load the reports for this app. See the Log tab for details."
                                                            : "Graph returned this error:\n\n" + _reportError, null);
                // The same cleanup as after a failed refresh: the panel and the summary are
                // cleared.
                this.ReportRowsPanel.Children.Clear();
                this.TxtReportSummary.Visibility = System.Windows.Visibility.Collapsed;
            }
            finally
            {
                if (btn != null) btn.IsEnabled = true;
            }
        }

        private async Task LoadReportAsync(Button? btn, string kind)
        {
            if (!_intuneSessionConnected || _psSession == null || !_psSession.IsAlive)
            {
                ShowThemedMessage("Sign in required", "⚠", "amber", "Sign in to Intune first, then load a report.", null);
                return;
            }
            if (btn != null) btn.IsEnabled = false;
            try
            {
                AppendLog("Loading applications from Intune...");
                var apps = await FetchIntuneAppsAsync();
                if (apps == null)
                {
                    ShowThemedMessage("Could not load apps", "⛔", "red", "Could not load applications from Intune. See the Log tab for details.", null);
                    return;
                }
                if (apps.Count == 0) { ShowThemedMessage("No apps", "⚠", "amber", "No Win32 applications were found in Intune.", null); return; }
                var selected = ShowAddDependencyDialog(apps, "Select app for report", "Dependency Count", null, true);
                if (selected == null || selected.Count == 0) return;
                var app = selected[0];
                // The cached reports are discarded only when a different app id (ignoring case) is
                // chosen. Re-picking the same app keeps the other view's cache, for example a user
                // report still cached while the device report reloads.
                if (_reportApp == null || !string.Equals(_reportApp.Id, app.Id, StringComparison.OrdinalIgnoreCase)) { _deviceReport = null; _userReport = null; }
                string kindLabel = kind == "user" ? "User install status" : "Device install status";
                this.TxtReportSummary.Visibility = System.Windows.Visibility.Visible;
                this.TxtReportSummary.Text = kindLabel + " is generating for \"" + app.Name + "\", please wait...";
                this.ReportRowsPanel.Children.Clear();
                this.ReportRowsPanel.Children.Add(new TextBlock { Text = "Generating report, please wait...", FontSize = 11, Foreground = ResourceBrush("TextMutedBrush"), Margin = new Thickness(12, 10, 12, 10) });
                AppendLog("Loading " + kind + " report for: " + app.Name);
                ReportTable? report;
                // Any kind other than "user" loads the device report.
                switch (kind)
                {
                    case "user":
                        report = await FetchUserReportAsync(app);
                        break;
                    default:
                        report = await FetchDeviceReportAsync(app);
                        break;
                }
                // On failure the current report app and the caches of the other kind are left as
                // they were; only the UI is reset.
                if (report == null)
                {
                    ShowThemedMessage("Could not load report", "⛔", "red",
                        string.IsNullOrWhiteSpace(_reportError) ? "Could not load the report for this app. See the Log tab for details." : "Graph returned this error:\n\n" + _reportError, null);
                    this.ReportRowsPanel.Children.Clear();
                    this.TxtReportSummary.Visibility = System.Windows.Visibility.Collapsed;
                    return;
                }
                // The current report app and the cache for this kind are stored only after a
                // successful fetch.
                _reportApp = app;
                if (kind == "user") _userReport = report; else _deviceReport = report;
                DisplayReport(app, report);
            }
            finally
            {
                if (btn != null) btn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Runs an Intune async report export and parses the JSON rows. reportName is the Graph
        /// reports name ("DeviceInstallStatusByApp" / "UserInstallStatusAggregateByApp"); selectCols limits
        /// the columns (null = all); the results are filtered server-side by ApplicationId = app.Id.
        /// </summary>
        private async Task<List<Dictionary<string, string>>?> RunReportExportAsync(string reportName, string[]? selectCols, string appId)
        {
            // The error text is reset at the start of each run, so callers read only this run's
            // error after a null return.
            _reportError = "";
            if (_psSession == null || !_psSession.IsAlive) { _reportError = "Not signed in."; return null; }
            if (string.IsNullOrWhiteSpace(appId)) { _reportError = "No app id."; return null; }
            // With columns given, a PowerShell select array is added to the request body, for
            // example select=@('DeviceName','InstallState'); passing null or an empty array leaves
            // it out, so all columns are returned.
            string selStmt = (selectCols != null && selectCols.Length > 0)
                ? "select=@(" + string.Join(",", selectCols.Select(c => "'" + c + "'")) + "); "
                : "";
            // The script posts an export job (CSV format, filtered to this ApplicationId), then
            // polls its status up to 60 times, 1.5 s apart (about 90 s in total). When the job
            // completes, it downloads the zip to a temp path with a random GUID name, expands it,
            // imports the first CSV and writes the rows as compressed JSON between ##RPT## and
            // ##RPTEND##. Any exception is written as ##RPTERR## followed by the best message
            // found: the error details, else the response body, else the exception text.
            string script =
                "try { $h=@{ Authorization = $Global:AuthenticationHeader['Authorization'] }; " +
                "$aid='" + appId.Replace("'", "''") + "'; $bobj=@{ reportName='" + reportName + "'; " +
                "filter=(\"(ApplicationId eq '\" + $aid + \"')\"); " + selStmt +
                "format='csv'; localizationType='LocalizedValuesAsAdditionalColumn' }; " +
                "$b=$bobj | ConvertTo-Json -Compress; " +
                "$job=Invoke-RestMethod -Uri 'https://graph.microsoft.com/beta/deviceManagement/reports/exportJobs' -Headers $h -Method POST -Body $b -ContentType 'application/json' -ErrorAction Stop; " +
                "$jid=$job.id; $rurl=$null; " +
                "for ($k=0; $k -lt 60; $k++) { Start-Sleep -Milliseconds 1500; " +
                "$stj=Invoke-RestMethod -Uri (\"https://graph.microsoft.com/beta/deviceManagement/reports/exportJobs('\" + $jid + \"')\") -Headers $h -Method GET -ErrorAction Stop; " +
                "if ($stj.status -eq 'completed') { $rurl=$stj.url; break }; " +
                "if ($stj.status -eq 'failed') { throw 'Export job failed' } }; " +
                "if (-not $rurl) { throw 'Export timed out (report still processing)' }; " +
                "$base=[System.IO.Path]::Combine([System.IO.Path]::GetTempPath(), [System.Guid]::NewGuid().ToString('N')); $zipf=$base + '.zip'; $exd=$base + '_d'; " +
                "Invoke-WebRequest -Uri $rurl -OutFile $zipf -UseBasicParsing -ErrorAction Stop; " +
                "Expand-Archive -Path $zipf -DestinationPath $exd -Force; " +
                "$csvf=Get-ChildItem -Path $exd -Filter *.csv | Select-Object -First 1; $data=@(); " +
                "if ($csvf) { $data=@(Import-Csv -Path $csvf.FullName) }; " +
                "Write-Output ('##RPT##' + (@($data) | ConvertTo-Json -Compress -Depth 4) + '##RPTEND##'); " +
                "try { Remove-Item $zipf -Force -ErrorAction SilentlyContinue; Remove-Item $exd -Recurse -Force -ErrorAction SilentlyContinue } catch {} } " +
                "catch { $em=$_.Exception.Message; try { if ($_.ErrorDetails -and $_.ErrorDetails.Message) { $em=[string]$_.ErrorDetails.Message } } catch {}; " +
                "try { $rsp=$_.Exception.Response; if ($rsp -ne $null) { $rd=New-Object System.IO.StreamReader($rsp.GetResponseStream()); $bt=$rd.ReadToEnd(); $rd.Close(); if ($bt) { $em=$bt } } } catch {}; " +
                "Write-Output ('##RPTERR##' + (([string]$em) -replace '\\s+',' ')) }";
            // Both values are filled by the line callback below and read after RunAsync finishes;
            // the string markers are the only channel for results from the script.
            string payload = "";
            string err = "";
            try
            {
                // 180000 is passed as RunAsync's last argument for this script; the polling loop
                // alone can take about 90 s before the download.
                await _psSession.RunAsync(script, line =>
                {
                    // The payload is taken only when both markers appear on the same line, with
                    // the end marker after the start. This works because ConvertTo-Json -Compress
                    // emits one line; if several such lines arrive, the last one wins.
                    int i = line.IndexOf("##RPT##", StringComparison.Ordinal);
                    int j = line.IndexOf("##RPTEND##", StringComparison.Ordinal);
                    if (i >= 0 && j > i)
                    {
                        payload = line.Substring(i + "##RPT##".Length, j - (i + "##RPT##".Length));
                        return;
                    }
                    // The script replaces runs of whitespace in the error with single spaces, so
                    // the whole message arrives on the single line read here.
                    int k = line.IndexOf("##RPTERR##", StringComparison.Ordinal);
                    if (k >= 0) { err = line.Substring(k + "##RPTERR##".Length); return; }
                }, 180000);
            }
            catch (Exception ex)
            {
                _reportError = ex.Message;
                AppendLog("Report error: " + ex.Message);
                return null;
            }
            // An error written by the script takes priority and turns the run into a null result,
            // even if a payload line was also seen.
            if (!string.IsNullOrEmpty(err)) { _reportError = err; AppendLog("Report: " + err); return null; }
            var rows = new List<Dictionary<string, string>>();
            // An empty payload (for example, when the script found no CSV in the archive) counts
            // as success with zero rows, not as a failure.
            if (string.IsNullOrWhiteSpace(payload)) return rows;
            try
            {
                using var doc = JsonDocument.Parse(payload);
                var r = doc.RootElement;
                // Piping @($data) into ConvertTo-Json unrolls the array, so a single CSV row
                // arrives as a JSON object instead of an array; both shapes are accepted.
                if (r.ValueKind == JsonValueKind.Array)
                    foreach (var el in r.EnumerateArray()) rows.Add(ElemToDict(el));
                else if (r.ValueKind == JsonValueKind.Object) rows.Add(ElemToDict(r));
                return rows;
            }
            catch (Exception ex)
            {
                // Malformed JSON is reported as a parse error and returns null, so callers treat
                // it like a failed export.
                _reportError = "Parse error: " + ex.Message;
                AppendLog("Report parse error: " + ex.Message);
                return null;
            }
        }

        // Copy a JSON element's properties into a Dictionary (string values; numbers/other become raw text).
        private static Dictionary<string, string> ElemToDict(JsonElement el)
        {
            // The dictionary ignores case in its keys, so later lookups such as
            // "userprincipalname" and "UserPrincipalName" find the same value.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Non-object elements (for example a bare string in the array) produce an empty
            // dictionary rather than an error, and map to a row of blank cells.
            if (el.ValueKind == JsonValueKind.Object)
                foreach (var p in el.EnumerateObject())
                    d[p.Name] = p.Value.ValueKind == JsonValueKind.String ? (p.Value.GetString() ?? "")
                              : p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetRawText()
                              : p.Value.ValueKind == JsonValueKind.Null ? ""
                              : p.Value.ToString();
            return d;
        }

        /// <summary>
        /// A missing key or a null value both become "", so callers never have to check for null.
        /// </summary>
        private static string Val(Dictionary<string, string> d, string key) { return d.TryGetValue(key, out var v) ? (v ?? "") : ""; }

        // First non-empty value among several possible column names (case-insensitive, since the dictionary uses
        // OrdinalIgnoreCase) — the 'User' report's column names vary (UserName/UserDisplayName, UserPrincipalName/UserEmail, Installed/InstalledDeviceCount).
        private static string ValAny(Dictionary<string, string> d, params string[] keys)
        {
            // Keys are tried in order, and values that are blank or whitespace are skipped. For
            // example, with UserName "" and UserDisplayName "Ann", the result is "Ann"; if no key
            // has text, the result is "".
            foreach (var k in keys) if (d.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v)) return v;
            return "";
        }

        /// <summary>The 'DeviceInstallStatusByApp' report for one app — every device × user instance of that app, with its install status / install-state detail.</summary>
        private async Task<ReportTable?> FetchDeviceReportAsync(IntuneAppItem app)
        {
            // Only four source columns are requested. The localized copies (the "_loc" columns
            // added by LocalizedValuesAsAdditionalColumn) are also read below, with the raw code
            // as fallback.
            var rows = await RunReportExportAsync("DeviceInstallStatusByApp",
                new[] { "DeviceName", "UserPrincipalName", "InstallState", "InstallStateDetail" },
                app.Id);
            if (rows == null) return null;
            var t = new ReportTable { Title = "Device install status" };
            t.Columns.AddRange(new[] { "User", "Device", "App Name", "Version", "Status", "Detail" });
            foreach (var r in rows)
            {
                string state = Val(r, "InstallState_loc");
                if (string.IsNullOrWhiteSpace(state)) state = Val(r, "InstallState");
                string detail = Val(r, "InstallStateDetail_loc");
                if (string.IsNullOrWhiteSpace(detail)) detail = Val(r, "InstallStateDetail");
                // A detail of "0" is shown as blank, so rows without a detail code have an empty
                // Detail cell.
                if (detail == "0") detail = "";
                // The cell order must match the six headers above: User, Device, App Name,
                // Version, Status, Detail. App name and version come from the picked app, not from
                // the report.
                t.Rows.Add(new List<string> { Val(r, "UserPrincipalName"), Val(r, "DeviceName"), app.Name, app.Version, StatusText(state), detail });
            }
            return t;
        }

        /// <summary>The 'UserInstallStatusAggregateByApp' report — one row per user with the number of their devices that are Installed / Failed / Pending / Not installed for this app.</summary>
        private async Task<ReportTable?> FetchUserReportAsync(IntuneAppItem app)
        {
            // UserInstallStatusAggregateByApp is a per-USER rollup: one row per user with device-count columns (InstalledDeviceCount, FailedDeviceCount,
            // PendingInstallDeviceCount, NotInstalledDeviceCount, …) plus UserName/UserPrincipalName. All columns are requested, filtered server-side by ApplicationId.
            // (Column names can vary slightly, so we do case-insensitive lookups with a couple of fallbacks rather than trusting one exact name.)
            var rows = await RunReportExportAsync("UserInstallStatusAggregateByApp", null, app.Id);
            if (rows == null) return null;
            // The first row's actual keys are logged, so the fallback names used below can be
            // checked against what the service returned.
            if (rows.Count > 0) AppendLog("User report columns: " + string.Join(", ", rows[0].Keys));
            var t = new ReportTable { Title = "User install status" };
            t.Columns.AddRange(new[] { "User name", "User", "App Name", "Version", "Installed", "Failed", "Pending", "Not installed" });
            foreach (var r in rows)
            {
                string name  = ValAny(r, "UserName", "UserDisplayName");
                string email = ValAny(r, "UserPrincipalName", "UserEmail");
                // The eight cells follow the header order. Each count tries its long column name
                // first and then shorter ones, and becomes "" when none of them holds a value.
                t.Rows.Add(new List<string> { name, email, app.Name, app.Version,
                                               ValAny(r, "InstalledDeviceCount", "Installed"),
                                               ValAny(r, "FailedDeviceCount", "Failed"),
                                               ValAny(r, "PendingInstallDeviceCount", "PendingInstall", "Pending"),
                                               ValAny(r, "NotInstalledDeviceCount", "NotInstalled") });
            }
            return t;
        }

        // Column-header widths used by BuildCols — one per report column so all tables line up.
        private static double ColWidth(string col)
        {
            // These are star weights, not pixels. For the device table the weights add up to 8.1
            // (1.7+1.6+1.6+0.9+1.1+1.2), so "User" gets 1.7/8.1, about 21% of the width. Any
            // header not listed, such as "Installed" or "Failed", gets 0.9.
            switch (col)
            {
                case "User name": return 1.5;
                case "User":      return 1.7;
                case "Device":    return 1.6;
                case "App Name":  return 1.6;
                case "Version":   return 0.9;
                case "Status":    return 1.1;
                case "Detail":    return 1.2;
                default:           return 0.9;
            }
        }

        // A header/footer row with fixed proportional columns (widths come from ColWidth above).
        private static Grid BuildCols(List<string> columns)
        {
            // Only the column definitions are created; callers add the header or cell elements and
            // set their columns. Because every table built from the same header list gets the same
            // weights, header and rows line up.
            var grid = new Grid();
            foreach (var c in columns)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ColWidth(c), GridUnitType.Star) });
            return grid;
        }
    }
}
