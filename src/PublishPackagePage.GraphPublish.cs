/*
 * Sends the page's package settings to the Microsoft Graph beta mobileApps endpoint to create a
 * new Win32 app entry. The Publish click checks mandatory fields, builds an HttpClient carrying
 * the bearer token and calls CreateWin32AppAsync. That method reads the form controls and asks
 * BuildDetectionRulesJson and BuildReturnCodesJson for the two nested lists, mapping UI labels to
 * service values through GraphOperator and MapMinOs. Any exception on that path, from a missing
 * script file to a failed request, reaches the click handler's catch, where it is logged and shown
 * to the user. The builders only read the controls and _detectionRules and never write them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    public partial class PublishPackagePage : Page
    {
        // ── Create the Win32 app entry in Intune and return its id ────────────
        private async Task<string> CreateWin32AppAsync(HttpClient http)
        {
            // A null RbInstallUser and an unchecked one both give "system", so the app runs as
            // system unless the user option is explicitly checked.
            var scope = RbInstallUser?.IsChecked == true ? "user" : "system";

            // Architectures are joined into one comma-separated string in check order, so x64 and
            // arm64 checked gives "x64,arm64" and none checked sends an empty string.
            var arch = new List<string>();
            if (ChkX64.IsChecked == true)   arch.Add("x64");
            if (ChkX86.IsChecked == true)   arch.Add("x86");
            if (ChkArm64.IsChecked == true) arch.Add("arm64");

            // With no selection the fallback label "Windows 10 21H2" is used, which MapMinOs turns
            // into "Windows10_21H2".
            var minOs = (CmbMinOs.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Windows 10 21H2";
            var rules = BuildDetectionRulesJson();

            var body = new
            {
                odataType                      = "#microsoft.graph.win32LobApp",
                displayName                    = TxtAppName.Text.Trim(),
                publisher                      = TxtPublisher.Text.Trim(),
                displayVersion                 = TxtAppVersion.Text.Trim(),
                description                    = TxtDescription.Text.Trim(),
                informationUrl                 = TxtInfoUrl.Text.Trim(),
                privacyInformationUrl          = TxtPrivacyUrl.Text.Trim(),
                installCommandLine             = TxtInstallCmd.Text.Trim(),
                uninstallCommandLine           = TxtUninstallCmd.Text.Trim(),
                installExperience              = new { runAsAccount = scope },
                minimumSupportedWindowsRelease = MapMinOs(minOs),
                applicableArchitectures        = string.Join(",", arch),
                detectionRules                 = rules,
                returnCodes                    = BuildReturnCodesJson()
            };

            // The JSON is serialized from an anonymous object, so each property name is sent
            // exactly as written; only odataType becomes the "@odata.type" the service reads,
            // which a C# name cannot carry.
            var requestJson = JsonSerializer.Serialize(body).Replace("\"odataType\":", "\"@odata.type\":", StringComparison.Ordinal);
            var content = new StringContent(requestJson, Encoding.UTF8, "application/json");
            var resp = await http.PostAsync("https://graph.microsoft.com/beta/deviceAppManagement/mobileApps", content);
            var json = await resp.Content.ReadAsStringAsync();
            // A non-success status throws with the numeric status and the raw response body, so
            // the service's own error text reaches the log and the message box.
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"Create app failed ({(int)resp.StatusCode}): {json}");

            using var doc = JsonDocument.Parse(json);
            // A response without an "id" property makes GetProperty throw, and a null id comes
            // back as an empty string.
            return doc.RootElement.GetProperty("id").GetString() ?? "";
        }

        // ── Publish button: mandatory fields, then the app entry with the signed-in token ──
        private async void BtnPublish_Click(object sender, RoutedEventArgs e)
        {
            var missing = GetMissingMandatoryFields();
            // The button's state is left unchanged when fields are missing, because this return
            // comes before the button is disabled.
            if (missing.Count > 0) { ShowMandatoryFieldsDialog(missing); return; }
            // The button stays disabled while the request runs, so a second click cannot post a
            // duplicate app entry; the finally block hands its state back to UpdatePublishButton.
            BtnPublish.IsEnabled = false;
            ShowTab(9);
            AppendLog("=== Publish to Intune: " + TxtAppName.Text.Trim() + " ===");
            try
            {
                // The client serves only this one request and is disposed when the try block ends.
                using var http = new HttpClient();
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessToken);
                string id = await CreateWin32AppAsync(http);
                AppendLog("Win32 app created in Intune. App id: " + id);
                ShowThemedMessage("Published", "✅", "blue", "The Win32 app entry was created in Intune.\n\nApp id: " + id);
            }
            catch (Exception ex)
            {
                AppendLog("Publish failed: " + ex.Message);
                ShowThemedMessage("Publish failed", "⛔", "red", ex.Message);
            }
            finally { UpdatePublishButton(); }
        }

        /// <summary>
        /// The detectionRules list of the Win32 app: the custom script, or one entry per enabled
        /// MSI, File and Registry rule.
        /// </summary>
        private object BuildDetectionRulesJson()
        {
            var list = new List<Dictionary<string, object?>>();
            // A script rule replaces all other rules: the list holds only the script entry, and
            // the enabled MSI, File and Registry rules are ignored.
            if (RbDetectScript?.IsChecked == true)
            {
                // The script file is read at publish time and sent base64-encoded; a missing or
                // unreadable path throws, and the publish fails in the click handler.
                list.Add(new()
                {
                    ["@odata.type"]           = "#microsoft.graph.win32LobAppPowerShellScriptDetection",
                    ["enforceSignatureCheck"] = RbSigYes?.IsChecked == true,
                    ["runAs32Bit"]            = RbScript32Yes?.IsChecked == true,
                    ["scriptContent"]         = Convert.ToBase64String(System.IO.File.ReadAllBytes(TxtDetectScriptPath.Text.Trim()))
                });
                return list;
            }
            // Disabled rules add nothing, and so do rules whose type is none of MSI, File or
            // Registry; with no rules left the list is empty.
            foreach (var r in _detectionRules.Where(r => r.Enabled))
            {
                if (r.RuleType.Equals("MSI", StringComparison.OrdinalIgnoreCase))
                {
                    // Only a version comparison with a non-blank version sends an operator and a
                    // version. Otherwise the operator is "notConfigured" and productVersion is
                    // null, which the default serializer writes as JSON null.
                    bool ver = r.MsiCheck == "Version comparison" && !string.IsNullOrWhiteSpace(r.MsiVersion);
                    list.Add(new()
                    {
                        ["@odata.type"]            = "#microsoft.graph.win32LobAppProductCodeDetection",
                        ["productCode"]            = r.MsiProductCode.Trim(),
                        ["productVersionOperator"] = ver ? GraphOperator(r.MsiOperator) : "notConfigured",
                        ["productVersion"]         = ver ? r.MsiVersion.Trim() : null
                    });
                }
                else if (r.RuleType.Equals("File", StringComparison.OrdinalIgnoreCase))
                {
                    // An unrecognised FileCheck label falls back to "exists", which sends no
                    // operator and no value.
                    string type = r.FileCheck switch
                    {
                        "Date modified" => "modifiedDate", "Date created" => "createdDate",
                        "String (version)" => "version", "Size in MB" => "sizeInMB", _ => "exists"
                    };
                    // The two date types, whose names end in "Date", get their value from
                    // IntuneAppSettingsJson.DetectionFileDateUtc using the check, date and time
                    // fields. The version and size types send the trimmed FileValue as typed.
                    bool cmp = type != "exists";
                    list.Add(new()
                    {
                        ["@odata.type"]          = "#microsoft.graph.win32LobAppFileSystemDetection",
                        ["path"]                 = r.FilePath.Trim(),
                        ["fileOrFolderName"]     = r.FileName.Trim(),
                        ["check32BitOn64System"] = r.File32Bit,
                        ["detectionType"]        = type,
                        ["operator"]             = cmp ? GraphOperator(r.FileOperator) : "notConfigured",
                        ["detectionValue"]       = !cmp ? null : type.EndsWith("Date")
                            ? IntuneAppSettingsJson.DetectionFileDateUtc(r.FileCheck, r.FileValue, r.FileTimeValue) : r.FileValue.Trim()
                    });
                }
                else if (r.RuleType.Equals("Registry", StringComparison.OrdinalIgnoreCase))
                {
                    // Both "does not exist" labels share one detection type, and valueName below
                    // carries the difference between a key and a value.
                    string type = r.RegCheck switch
                    {
                        "Key does not exist" or "Value does not exist" => "doesNotExist",
                        "String comparison" => "string", "Integer comparison" => "integer",
                        "Version comparison" => "version", _ => "exists"
                    };
                    // Only the three comparison types send an operator and RegValueData; exists
                    // and doesNotExist send "notConfigured" and null.
                    bool cmp = type is "string" or "integer" or "version";
                    // Labels starting with "Key" send an empty valueName, so the rule tests the
                    // key itself rather than a value under it.
                    list.Add(new()
                    {
                        ["@odata.type"]          = "#microsoft.graph.win32LobAppRegistryDetection",
                        ["check32BitOn64System"] = r.Reg32Bit,
                        ["keyPath"]              = r.RegKeyPath.Trim(),
                        ["valueName"]            = r.RegCheck.StartsWith("Key") ? "" : r.RegValue.Trim(),
                        ["detectionType"]        = type,
                        ["operator"]             = cmp ? GraphOperator(r.RegOperator) : "notConfigured",
                        ["detectionValue"]       = cmp ? r.RegValueData.Trim() : null
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// The returnCodes list of the Win32 app: one entry per Return codes row whose code is a
        /// number, with the row's type in the service's spelling.
        /// </summary>
        private List<Dictionary<string, object>> BuildReturnCodesJson()
        {
            var list = new List<Dictionary<string, object>>();
            // Each Grid in ReturnCodesPanel is one row: its first TextBox holds the code and its
            // first ComboBox holds the type.
            foreach (var row in ReturnCodesPanel.Children.OfType<Grid>())
            {
                var code = row.Children.OfType<TextBox>().FirstOrDefault()?.Text.Trim();
                // A blank, non-numeric or out-of-range code skips the row, while negative numbers
                // parse and are kept.
                if (!int.TryParse(code, out var n)) continue;
                // No selection or an unknown label gives "success". For example, code 3010 with
                // "Soft reboot" becomes returnCode 3010 with type "softReboot".
                string type = ((row.Children.OfType<ComboBox>().FirstOrDefault()?.SelectedItem as ComboBoxItem)?.Content?.ToString()) switch
                {
                    "Failed" => "failed", "Soft reboot" => "softReboot", "Hard reboot" => "hardReboot",
                    "Retry" => "retry", _ => "success"
                };
                list.Add(new() { ["returnCode"] = n, ["type"] = type });
            }
            return list;
        }

        /// <summary>The service's operator name for an operator label; blank means "equal".</summary>
        private static string GraphOperator(string label) => label switch
        {
            "Not equal to"                                         => "notEqual",
            "Greater than" or "More recent"                        => "greaterThan",
            "Greater than or equal to" or "More recent or equal to" => "greaterThanOrEqual",
            "Less than" or "Older"                                 => "lessThan",
            "Less than or equal to" or "Older or equal to"         => "lessThanOrEqual",
            _                                                      => "equal"
        };

        /// <summary>
        /// The minimumSupportedWindowsRelease value for a MinOsOptions label: the Windows 10
        /// release id up to 21H1 (20H2 is "2H20"), "Windows10_"/"Windows11_" plus the release for
        /// the later ones. An unknown label gives the lowest release, "1607".
        /// </summary>
        private static string MapMinOs(string label)
        {
            // Splitting on spaces turns "Windows 10 20H2" into Windows, 10 and 20H2: the second
            // part picks Windows 10 or 11 and the third is the release.
            var parts = (label ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3) return "1607";
            if (parts[1] == "11") return "Windows11_" + parts[2];
            // Other Windows 10 releases keep their id as is, so "Windows 10 1903" gives "1903",
            // while 21H2 and 22H2 take the prefixed form, e.g. "Windows10_22H2".
            return parts[2] switch { "20H2" => "2H20", "21H2" or "22H2" => "Windows10_" + parts[2], var r => r };
        }
    }
}
