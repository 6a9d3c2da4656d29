using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    public partial class PublishPackagePage : Page
    {
        private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

        // ── Create the Win32 app entry in Intune and return its id ────────────
        private async Task<string> CreateWin32AppAsync(HttpClient http)
        {
            // A null radio button counts as unchecked, so the scope defaults to "system".
            var scope = RbInstallUser?.IsChecked == true ? "user" : "system";

            // If no box is ticked, the list stays empty and applicableArchitectures is sent as "".
            // Two boxes give "x64,x86".
            var arch = new List<string>();
            if (ChkX64.IsChecked == true)   arch.Add("x64");
            if (ChkX86.IsChecked == true)   arch.Add("x86");
            if (ChkArm64.IsChecked == true) arch.Add("arm64");

            // With nothing selected, this falls back to "Windows 10 21H2" before mapping.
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
                detectionRules                 = rules
            };

            // The JSON is serialized from an anonymous object, so each property name is sent
            // exactly as written, with no renaming.
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var resp = await http.PostAsync("https://graph.microsoft.com/v1.0/deviceAppManagement/mobileApps", content);
            var json = await resp.Content.ReadAsStringAsync();
            // The response body is read before the status check so the service's error text ends
            // up in the exception message.
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"Create app failed ({(int)resp.StatusCode}): {json}");

            using var doc = JsonDocument.Parse(json);
            // GetProperty throws KeyNotFoundException if the response has no "id". A null id comes
            // back as an empty string, so callers must check for empty.
            return doc.RootElement.GetProperty("id").GetString() ?? "";
        }
    }
}
