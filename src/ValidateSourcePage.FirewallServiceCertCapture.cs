/*
 * Captures firewall rules, service registry values and certificate registry entries into the
 * shared _allItems dictionary. Every item is keyed as "Category|DisplayPath|Value", and a key that
 * is already present is never overwritten. Firewall rules come from two places: live policy rules
 * missing from _firewallBaseline, and rules parsed out of the last captured .ps1, .bat or .cmd
 * source. Each rule then pulls its matching values from the FirewallRules registry key, and
 * Service items already in _allItems drive capture of their Services registry key;
 * _firewallRegDone and _serviceRegDone remember what has been done. Certificate import runs
 * certutil, records the item and its registry values, and refreshes the page; further helpers set
 * the source path, start execution and look up uninstall commands.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    // Source Validation snapshot helpers: firewall, service and certificate capture.
    public partial class ValidateSourcePage : System.Windows.Controls.Page
    {
        /// <summary>
        /// Returns true only if at least one new item or registry value was added. Without a
        /// baseline it adds nothing, so no rule counts as new before one exists. Any failure of the
        /// COM calls is swallowed, and items added before the failure are kept.
        /// </summary>
        private bool MergeNewFirewall()
        {
            if (_firewallBaseline is null) return false;
            bool any = false;
            try
            {
                // The ProgID is resolved at run time, and a null type means the class could not be
                // resolved, so the method returns false.
                Type fwType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                if (fwType is null) return false;
                dynamic fw = Activator.CreateInstance(fwType);
                if (fw is null) return false;
                // The calls are late-bound through dynamic, so each property is looked up when it
                // is read.
                foreach (dynamic rule in fw.Rules)
                {
                    string name; int dir, act;
                    // A rule whose name, direction or action cannot be read is skipped, and the
                    // loop goes on with the remaining rules.
                    try
                    {
                        name = (string)(rule.Name ?? "");
                        dir  = (int)rule.Direction;
                        act  = (int)rule.Action;
                    }
                    catch { continue; }
                    // Baseline entries have the form "name|direction number", so a known name with
                    // a different direction still counts as new. For example, the baseline holds
                    // "Rule A|1" and a live "Rule A" with direction 2 builds "Rule A|2", which is
                    // not found, so the rule is captured as Outbound.
                    if (name.Length == 0 || _firewallBaseline.Contains(name + "|" + dir)) continue;
                    // Direction 2 maps to Outbound and any other number to Inbound. Action 0 maps
                    // to Block and any other number to Allow.
                    if (AddFirewallItem(name, dir == 2 ? "Outbound" : "Inbound", act == 0 ? "Block" : "Allow")) any = true;
                }
            }
            catch { }
            return any;
        }

        private bool MergeScriptFirewall()
        {
            // Skipped during baseline snapshot (no source captured yet).
            string src = _lastCapturedSource ?? "";
            if (string.IsNullOrEmpty(src) || !File.Exists(src)) return false;
            // The extension is lower-cased first, so ".PS1" and ".Cmd" pass the check too.
            var ext = Path.GetExtension(src).ToLowerInvariant();
            if (ext != ".ps1" && ext != ".bat" && ext != ".cmd") return false;
            string text;
            try { text = File.ReadAllText(src); }
            catch { return false; }
            bool any = false;
            // Direction and action arrive already normalised by the parser. Only entries with a
            // blank name are dropped here.
            foreach (var (name, dir, act) in ParseScriptFirewallRules(text))
            {
                if (!string.IsNullOrWhiteSpace(name) && AddFirewallItem(name, dir, act))
                    any = true;
            }
            return any;
        }

        /// <summary>
        /// The item key is "Firewall|name|direction", so one name with both Inbound and Outbound
        /// gives two items. A repeat with the same direction but another action keeps the first
        /// item. The registry step still runs when the item already existed, because
        /// _firewallRegDone decides that on its own.
        /// </summary>
        private bool AddFirewallItem(string name, string direction, string action)
        {
            bool any = false;
            var item = new SnapItem { Category = "Firewall", DisplayPath = name, Value = direction, Data = action };
            string k = item.Category + "|" + item.DisplayPath + "|" + item.Value;
            if (!_allItems.ContainsKey(k))
            {
                _allItems[k] = item;
                LogAction($"Firewall captured: {name} [{direction}/{action}]");
                any = true;
            }
            // Companion HKLM\SYSTEM\...\SharedAccess\Parameters\FirewallPolicy\FirewallRules registry
            // entry is the actual store the firewall rule lives in.
            if (AddFirewallRegistry(name)) any = true;
            return any;
        }

        /// <summary>
        /// Scans every value under FirewallRules and splits its string data on '|'. A value matches
        /// when any segment equals "Name=" plus the rule name, ignoring case; for example, data
        /// such as "Action=Allow|Name=My App|" matches rule "my app".
        /// </summary>
        private bool AddFirewallRegistry(string ruleName)
        {
            // A rule is marked done only when a matching value is found, so a rule with no match
            // is scanned again on later calls.
            if (_firewallRegDone.Contains(ruleName)) return false;
            bool any = false;
            try
            {
                using var fw = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules");
                if (fw is null) return false;
                foreach (var vn in fw.GetValueNames())
                {
                    string raw = fw.GetValue(vn) as string ?? "";
                    if (raw.Length == 0) continue;
                    if (raw.Split('|').Any(seg => seg.Equals("Name=" + ruleName, StringComparison.OrdinalIgnoreCase)))
                    {
                        // The loop does not stop at the first match, so every value carrying the
                        // same name is captured.
                        _firewallRegDone.Add(ruleName);
                        var ri = new SnapItem { Category = "Registry", DisplayPath = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules", Value = vn, Data = raw, DataType = "REG_SZ" };
                        string k = ri.Category + "|" + ri.DisplayPath + "|" + ri.Value;
                        // An item key already present adds nothing new, so that value does not
                        // count toward the result even though the rule was matched.
                        if (_allItems.ContainsKey(k)) continue;
                        _allItems[k] = ri;
                        LogAction(@"Firewall registry captured: HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules\" + vn);
                        any = true;
                    }
                }
            }
            catch { }
            return any;
        }

        /// <summary>
        /// The service names are put into a list before the loop, so the writes AddServiceRegistry
        /// makes to _allItems cannot change the names being walked. Distinct ignores case, so
        /// "Spooler" and "spooler" are handled once.
        /// </summary>
        private bool MergeServiceRegistry()
        {
            bool any = false;
            foreach (var serviceName in _allItems.Values
                .Where(i => i.Category == "Service" && !string.IsNullOrEmpty(i.DisplayPath))
                .Select(i => i.DisplayPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList())
            {
                // The done check here and the mark inside AddServiceRegistry keep each service key
                // from being read more than once.
                if (!_serviceRegDone.Contains(serviceName) && AddServiceRegistry(serviceName)) any = true;
            }
            return any;
        }

        /// <summary>
        /// Copies every value of the service's key into Registry items under the HKEY_LOCAL_MACHINE
        /// display path. The service is marked done as soon as its key opens, even if every value
        /// was already present. A missing key returns false without marking, so it is tried again
        /// later.
        /// </summary>
        private bool AddServiceRegistry(string serviceName)
        {
            string sKey = @"SYSTEM\CurrentControlSet\Services\" + serviceName;
            string dispPath = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + serviceName;
            bool any = false;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(sKey);
                if (key is null) return false;      // service may have been removed
                _serviceRegDone.Add(serviceName);
                foreach (var vn in key.GetValueNames())
                {
                    // DoNotExpandEnvironmentNames keeps expandable strings as stored, for example
                    // "%SystemRoot%\x.exe" rather than the expanded path.
                    var raw  = key.GetValue(vn, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (raw is null) continue;
                    var kind = key.GetValueKind(vn);
                    // An empty value name is the key's default value, which is listed as
                    // "(Default)".
                    var ri = new SnapItem { Category = "Registry", DisplayPath = dispPath, Value = string.IsNullOrEmpty(vn) ? "(Default)" : vn, Data = FormatRegValue(raw, kind), DataType = RegKindToString(kind) };
                    string k = ri.Category + "|" + ri.DisplayPath + "|" + ri.Value;
                    if (!_allItems.ContainsKey(k)) { _allItems[k] = ri; any = true; }
                }
                // The key is logged once, and only when at least one of its values was new.
                if (any) LogAction("Service registry captured: " + dispPath);
            }
            catch { }
            return any;
        }

        /// <summary>
        /// Every kind not listed, including String, None and Unknown, is reported as "REG_SZ".
        /// </summary>
        static string RegKindToString(RegistryValueKind k) => k switch
        {
            RegistryValueKind.DWord            => "REG_DWORD",
            RegistryValueKind.QWord            => "REG_QWORD",
            RegistryValueKind.ExpandString     => "REG_EXPAND_SZ",
            RegistryValueKind.MultiString      => "REG_MULTI_SZ",
            RegistryValueKind.Binary           => "REG_BINARY",
            _                                  => "REG_SZ",
        };

        /// <summary>
        /// Turns a raw registry value into display text according to its kind. Any cast that fails
        /// falls back to ToString, so the method returns text instead of throwing.
        /// </summary>
        static string FormatRegValue(object? raw, RegistryValueKind kind)
        {
            if (raw is null) return "";
            try
            {
                switch (kind)
                {
                    case RegistryValueKind.DWord:
                        // The registry hands back a DWORD as a signed int, and the cast shows it
                        // unsigned in the default unchecked context, so -1 becomes "4294967295".
                        uint u = (uint)Convert.ToInt32(raw);
                        return u.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    case RegistryValueKind.QWord:
                        // A QWORD is treated the same way, so -1 becomes "18446744073709551615".
                        return ((ulong)Convert.ToInt64(raw)).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    case RegistryValueKind.MultiString:
                        return string.Join("\n", (string[])raw);
                    case RegistryValueKind.Binary:
                        // BitConverter yields "0A-FF-01", and replacing the dashes gives "0A FF
                        // 01".
                        return BitConverter.ToString((byte[])raw).Replace("-", " ");
                    default:
                        return raw.ToString() ?? "";
                }
            }
            catch { return raw.ToString() ?? ""; }
        }

        /// <summary>
        /// Returns the PowerShell rules first and the netsh rules after them, in text order. Dir
        /// maps any value starting with "Out" to Outbound and any starting with "In" to Inbound.
        /// Act normalises the case of Block and Allow. Any other value, including the empty string
        /// of a missing switch, passes through unchanged.
        /// </summary>
        static IEnumerable<(string Name, string Direction, string Action)> ParseScriptFirewallRules(string text)
        {
            static string Dir(string g) =>
                g.StartsWith("Out", StringComparison.OrdinalIgnoreCase) ? "Outbound" :
                g.StartsWith("In", StringComparison.OrdinalIgnoreCase) ? "Inbound" : g;
            static string Act(string o) =>
                o.Equals("Block", StringComparison.OrdinalIgnoreCase) ? "Block" :
                o.Equals("Allow", StringComparison.OrdinalIgnoreCase) ? "Allow" : o;

            var results = new List<(string, string, string)>();
            if (string.IsNullOrEmpty(text)) return results;

            // PowerShell: New-NetFirewallRule ... blocks, each running up to the next New-NetFirewallRule
            // (or end of text), so multi-line statements are covered.
            foreach (System.Text.RegularExpressions.Match nm in System.Text.RegularExpressions.Regex.Matches(
                text, @"New-NetFirewallRule\b(?<body>.*?)(?=New-NetFirewallRule\b|\z)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline))
            {
                // Because the body runs lazily up to the next New-NetFirewallRule or the end of
                // the text, the switches of one rule are never read from the next rule's command.
                string body = nm.Groups["body"].Value;
                // For `-DisplayName "My App" -Direction Inbound`, the lazy value stops at "My
                // App", since the closing quote is followed by whitespace and "-". A rule without
                // -DisplayName is skipped.
                var dn  = System.Text.RegularExpressions.Regex.Match(body, @"-DisplayName\s+['""]?(?<v>[^'""\r\n]+?)['""]?(?=\s+-|\s*$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (!dn.Success) continue;
                // A missing -Direction or -Action leaves the group empty, and Dir and Act then
                // return "", which is stored as given.
                string dgrp = System.Text.RegularExpressions.Regex.Match(body, @"-Direction\s+['""]?(?<v>Inbound|Outbound|In|Out)['""]?", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups["v"].Value;
                string agrp = System.Text.RegularExpressions.Regex.Match(body, @"-Action\s+['""]?(?<v>Allow|Block)['""]?",        System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups["v"].Value;
                results.Add((dn.Groups["v"].Value.Trim(), Dir(dgrp), Act(agrp)));
            }

            // netsh: "advfirewall firewall add rule name=... dir=in action=allow"
            foreach (System.Text.RegularExpressions.Match nm in System.Text.RegularExpressions.Regex.Matches(
                text, @"advfirewall\s+firewall\s+add\s+rule\b(?<body>[^\r\n]*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                string body = nm.Groups["body"].Value;
                // The name stops where the next `word=` token begins. Both `name="My App" dir=in`
                // and `name=My App dir=in` therefore give "My App".
                var nn = System.Text.RegularExpressions.Regex.Match(body, @"\bname\s*=\s*['""]?(?<v>[^'""]+?)['""]?(?=\s+\w+\s*=|\s*$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (!nn.Success) continue;
                // "dir=in" passes through Dir as "in" and comes out as "Inbound".
                string dgrp = System.Text.RegularExpressions.Regex.Match(body, @"\bdir\s*=\s*(?<v>in|out)",      System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups["v"].Value;
                string agrp = System.Text.RegularExpressions.Regex.Match(body, @"\baction\s*=\s*(?<v>allow|block)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups["v"].Value;
                results.Add((nn.Groups["v"].Value.Trim(), Dir(dgrp), Act(agrp)));
            }

            return results;
        }

        // ── Certificate Snapshot ───────────────────────────────────────────────
        private void ImportCertFile(string certPath)
        {
            try
            {
                // Read the cert up front for display name / store / thumbprint.
                string friendly, thumb, storeName;
                try
                {
                    using var c = new System.Security.Cryptography.X509Certificates.X509Certificate2(certPath);
                    friendly  = CertFriendlyName(c);
                    thumb     = c.Thumbprint ?? "";
                    storeName = ResolveCertStore(c);
                }
                catch (Exception ex)
                {
                    SvShowMessage("Source Validation - Install Certificate",
                        "Could not read the certificate:\n" + ex.Message, "⚠️");
                    return;
                }
                // The display store is always prefixed with LocalMachine, matching the HKLM
                // registry path used below.
                string storeDisplay = "LocalMachine\\" + storeName;
                string certDir = Path.GetDirectoryName(certPath) ?? "";

                // Import via certutil (fast, non-interactive).
                bool imported = false;
                string err = "";
                try
                {
                    System.Diagnostics.ProcessStartInfo? psi;
                    // Outside system context, the runas verb with shell execute asks for
                    // elevation, and a refusal throws, which ends up in err. In system context
                    // BuildSystemContextPsi supplies the start info, and a null from it returns
                    // before any item is recorded.
                    if (!_runSystemContext)
                    {
                        psi = new ProcessStartInfo("certutil.exe", $"-addstore {storeName} \"{certPath}\"")
                        {
                            UseShellExecute  = true,
                            Verb             = "runas",
                            WorkingDirectory = certDir,
                        };
                    }
                    else
                    {
                        psi = BuildSystemContextPsi("certutil.exe", $"-addstore {storeName} \"{certPath}\"", certDir);
                    }
                    if (psi is null) return;   // elevation cancelled
                    var p = Process.Start(psi);
                    // The wait is capped at 60 seconds. If certutil has not exited by then,
                    // reading ExitCode throws, and that message ends up in err.
                    p?.WaitForExit(60_000);
                    imported = p != null && p.ExitCode == 0;
                    if (!imported && p != null) err = $"certutil exit code {p.ExitCode}";
                }
                catch (Exception ex) { err = ex.Message; }

                // Always record it as a snapshot item.
                AddManualItem(new SnapItem { Category = "Certificate", DisplayPath = friendly, Value = storeDisplay });
                // Registry values are found only if the store key already holds this thumbprint,
                // and an empty thumbprint captures nothing.
                AddCertRegistry(storeName, thumb);   // companion HKLM\SOFTWARE\...\SystemCertificates entry
                SwitchToTab("Certificates");
                RefreshCurrentTab();
                UpdateSummary();

                // When the import is not confirmed, err carries either the certutil exit code or
                // the exception text.
                string msg = imported
                    ? $"Imported certificate '{friendly}' into {storeDisplay}."
                    : $"Added certificate '{friendly}' to the list. Store import could not be confirmed ({err}). Run as administrator to import into {storeDisplay}.";
                SvShowMessage("Source Validation - Install Certificate", msg, "ℹ️");
                SetFooterStatus(msg);
                LogAction($"Certificate import: {friendly} [{storeDisplay}] thumbprint {thumb} ok={imported} {err}");
            }
            catch (Exception ex)
            {
                SvShowMessage("Source Validation - Install Certificate",
                    "Could not import the certificate:\n" + ex.Message, "⚠️");
            }
        }

        /// <summary>
        /// Tries the simple name first, then the full subject, then the thumbprint, so the result
        /// is the first of these that is not blank.
        /// </summary>
        static string CertFriendlyName(System.Security.Cryptography.X509Certificates.X509Certificate2 c)
        {
            try { var n = c.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false); if (!string.IsNullOrWhiteSpace(n)) return n; } catch { }
            if (!string.IsNullOrWhiteSpace(c.Subject)) return c.Subject;
            return c.Thumbprint;
        }

        /// <summary>
        /// For store "Root" and thumbprint "AB12", this reads
        /// HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\SystemCertificates\Root\Certificates\AB12 and adds
        /// each new value as a Registry item.
        /// </summary>
        private bool AddCertRegistry(string storeName, string thumbprint)
        {
            if (string.IsNullOrEmpty(thumbprint)) return false;
            const string prefix = @"SOFTWARE\Microsoft\SystemCertificates\";
            string sKey   = prefix + storeName + @"\Certificates\" + thumbprint;
            string dispKey = @"HKEY_LOCAL_MACHINE\" + sKey;
            bool any = false;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(sKey);
                if (key is null) return false;
                foreach (var vn in key.GetValueNames())
                {
                    var raw  = key.GetValue(vn, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (raw is null) continue;
                    var kind = key.GetValueKind(vn);
                    var ri = new SnapItem { Category = "Registry", DisplayPath = dispKey, Value = string.IsNullOrEmpty(vn) ? "(Default)" : vn, Data = FormatRegValue(raw, kind), DataType = RegKindToString(kind) };
                    string k = ri.Category + "|" + ri.DisplayPath + "|" + ri.Value;
                    if (!_allItems.ContainsKey(k)) { _allItems[k] = ri; any = true; }
                }
                if (any) LogAction("Certificate registry captured: " + dispKey);
            }
            catch { }
            return any;
        }

        // Pick certificate store: TrustedPublisher if Code Signing, else Root.
        static string PickCertStore(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            bool isCodeSigning = false, isCa = false;
            try
            {
                foreach (System.Security.Cryptography.X509Certificates.X509Extension ext in cert.Extensions)
                {
                    // Any enhanced key usage with this value sets the code-signing flag.
                    if (ext is System.Security.Cryptography.X509Certificates.X509EnhancedKeyUsageExtension eku)
                        foreach (var oid in eku.EnhancedKeyUsages)
                            if (oid.Value == "1.3.6.1.5.5.7.3.3") isCodeSigning = true;
                    if (ext is System.Security.Cryptography.X509Certificates.X509BasicConstraintsExtension bc && bc.CertificateAuthority) isCa = true;
                }
            }
            catch { }
            // Only the code-signing flag affects the result; every other certificate goes to Root.
            return isCodeSigning ? "TrustedPublisher" : "Root";
        }

        // Honours the Cert Store selector; "Auto" picks the store from the certificate.
        private string ResolveCertStore(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            // A missing selector, no selection or null content all count as "Auto".
            string sel = (CmbCertStore?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Auto";
            // Any other selection is returned as it is, and it becomes both the certutil store
            // argument and the registry store name.
            if (!string.IsNullOrEmpty(sel) && !sel.Equals("Auto", StringComparison.OrdinalIgnoreCase))
                return sel;
            return PickCertStore(cert);
        }

        private void TxtSourceFile_TextChanged(object sender,
            System.Windows.Controls.TextChangedEventArgs e)
        {
            // The null check covers the case where the selector has not been assigned yet when the
            // text changes.
            if (CmbCertStore is null) return;
            string p = TxtSourceFile?.Text ?? "";
            // The store selector is shown only for paths ending in .cer or .crt, ignoring case.
            bool isCert = p.EndsWith(".cer", StringComparison.OrdinalIgnoreCase) ||
                          p.EndsWith(".crt", StringComparison.OrdinalIgnoreCase);
            CmbCertStore.Visibility = isCert ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SetSourceFilePath(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return;
            // Invoke runs the update on the UI thread and waits for it, so this method can be
            // called from other threads.
            Dispatcher.Invoke(() =>
            {
                if (TxtSourceFile != null) TxtSourceFile.Text = filePath;
            });
        }

        /// <summary>
        /// Stores the post-install settings and callbacks in fields before starting execution, so
        /// they are already set when the execute handler runs. A blank source path returns early
        /// and leaves these fields as they were.
        /// </summary>
        public void SetSourcePathAndExecute(
            string sourcePath, string uninstallCmd,
            string downloadedFilePath = "",
            bool doCreatePackage = false,
            bool doUninstall     = false,
            Action<string>? onCreatePackage = null,
            Action<string>? onUninstall     = null,
            string appName = "", string appVendor = "", string appVersion = "")
        {
            if (string.IsNullOrWhiteSpace(sourcePath)) return;
            _postInstallFilePath     = downloadedFilePath;
            _postInstallDoCreatePkg  = doCreatePackage;
            _postInstallDoUninstall  = doUninstall;
            _postInstallUninstallCmd = uninstallCmd;
            _postInstallAppName      = appName;
            _postInstallAppVendor    = appVendor;
            _postInstallAppVersion   = appVersion;
            _onCreatePackageCallback = onCreatePackage;
            _onUninstallCallback     = onUninstall;

            // The text is set before the click handler is called, so execution sees the new source
            // path.
            Dispatcher.Invoke(() =>
            {
                if (TxtSourceFile != null) TxtSourceFile.Text = sourcePath;
                BtnExecute_Click(this, new RoutedEventArgs());
            });
        }

        // Looks up an uninstall command by display name: HKLM (64-bit, then 32-bit view), then HKCU.
        static string? FindUninstallStringFromRegistry(string appName)
        {
            if (string.IsNullOrWhiteSpace(appName)) return null;
            // The first match wins. An exception in one hive only moves the search on to the next
            // hive.
            foreach (var hivePath in new[] { UninstallPath, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
            {
                try
                {
                    using var hive = Registry.LocalMachine.OpenSubKey(hivePath);
                    if (hive is null) continue;
                    var found = SearchUninstallHive(hive, appName);
                    if (found != null) return found;
                }
                catch { }
            }
            // The current user's key is searched only after neither machine hive produced a
            // command.
            try
            {
                using var userHive = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                if (userHive != null)
                {
                    var found = SearchUninstallHive(userHive, appName);
                    if (found != null) return found;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Matching works in both directions and ignores case. App name "Foo" matches display "Foo
        /// Bar 2.0", and app name "Foo Bar 2.0 x64" also matches display "Foo Bar 2.0". The first
        /// matching subkey with a non-blank UninstallString wins, in the order GetSubKeyNames
        /// returns them.
        /// </summary>
        static string? SearchUninstallHive(RegistryKey hive, string appName)
        {
            foreach (var subName in hive.GetSubKeyNames())
            {
                try
                {
                    using var sub = hive.OpenSubKey(subName);
                    if (sub is null) continue;
                    string display = sub.GetValue("DisplayName") as string ?? "";
                    if (string.IsNullOrWhiteSpace(display)) continue;
                    if (display.IndexOf(appName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        appName.IndexOf(display, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        string? uninstall = sub.GetValue("UninstallString") as string;
                        if (!string.IsNullOrWhiteSpace(uninstall)) return uninstall;
                    }
                }
                catch { }
            }
            return null;
        }
    }
}
