/*
 * Builds two borderless modal dialogs for handling an app that already exists in Intune, signs in
 * to Microsoft Graph through MSAL, and writes to the page's log box. The rename dialog returns a
 * bool and hands back the edited name and version through out parameters. The action dialog
 * returns "CreateNew" or an empty string, which DuplicateActionTitle and DuplicateActionDoneText
 * turn into display text. AcquireIntuneTokenAsync stores the token and its expiry in fields and
 * reports progress through AppendLog. AppendLog and ClearLog share _uploadProgressStart, the
 * offset where the current upload-progress line begins, and both run their work on the UI thread
 * through Dispatcher.Invoke.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Identity.Client;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace SwiftPack.Views
{
    public partial class PublishPackagePage : Page
    {
        // Rename dialog shown when the application already exists. Returns true if admin clicked Yes.
        // newName/newVersion set to admin's chosen values on Yes.
        private bool ShowDuplicateRenameDialog(
            string defaultName, string defaultVersion,
            out string newName, out string newVersion)
        {
            // The out parameters get their defaults first, so the method always assigns them even
            // if the window closes without a choice. A null defaultVersion becomes "" here.
            newName = defaultName;
            newVersion = defaultVersion ?? "";
            // The click handlers below capture and set this local. It stays false unless Yes is
            // clicked.
            bool result = false;

            var cardBg     = ResourceBrush("NavBarBgBrush");
            var borderMain = new SolidColorBrush(Color.FromRgb(0x53, 0x56, 0x63));

            // WindowStyle.None with AllowsTransparency and a transparent background hides the
            // native frame, so the rounded Border below forms the visible outline. CenterOwner
            // needs Owner, which is the window that hosts this page.
            var win = new Window
            {
                Title                 = "Publish Package - Already exists",
                Width                 = 460, MaxWidth = 460,
                SizeToContent         = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner                 = Window.GetWindow(this),
                ResizeMode            = ResizeMode.NoResize,
                WindowStyle           = WindowStyle.None,
                AllowsTransparency    = true,
                Background            = Brushes.Transparent,
                FontFamily            = new FontFamily("Segoe UI"),
                ShowInTaskbar         = false
            };

            var border = new Border
            {
                Background      = cardBg,
                BorderBrush     = borderMain,
                BorderThickness = new Thickness(1.5),
                CornerRadius    = new CornerRadius(10),
                Effect          = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.35, Color = Colors.Black }
            };
            win.Content = border;

            var root = new Grid();
            // Row 0 holds the custom title bar and row 1 holds the body. Both rows size to
            // content, so with SizeToContent.Height the window grows to fit.
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            border.Child = root;

            var titlebar = new Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(0x53, 0x56, 0x63)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                BorderBrush     = ResourceBrush("BorderMainBrush"),
                CornerRadius    = new CornerRadius(10, 10, 0, 0),
                Padding         = new Thickness(16, 6, 12, 6)
            };
            // With no native title bar, dragging has to be wired by hand. DragMove requires the
            // left button to be down, which this event ensures.
            titlebar.MouseLeftButtonDown += (_, _) => win.DragMove();
            Grid.SetRow(titlebar, 0);

            var tbGrid = new Grid();
            tbGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The title takes the star column, so a long title is trimmed with an ellipsis instead
            // of pushing the close button out of view.
            tbGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tbGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var tbIcon = new TextBlock
            {
                Text = "\U0001f680", FontSize = 14,
                Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            var tbTitle = new TextBlock
            {
                Text = "Publish Package - Already exists",
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            };
            var closeBtn = new Button
            {
                Content = "\u2715", FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand, Padding = new Thickness(6, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The × button behaves exactly like Cancel.
            closeBtn.Click += (_, _) =>
            {
                result = false;
                win.Close();
            };

            Grid.SetColumn(tbIcon, 0);
            Grid.SetColumn(tbTitle, 1);
            Grid.SetColumn(closeBtn, 2);
            tbGrid.Children.Add(tbIcon);
            tbGrid.Children.Add(tbTitle);
            tbGrid.Children.Add(closeBtn);
            titlebar.Child = tbGrid;
            root.Children.Add(titlebar);

            var textPrimary = ResourceBrush("TextPrimaryBrush");
            var body = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            // The prompt depends on whether a version was passed. A null defaultVersion means only
            // the name clashed, and no version field is shown.
            body.Children.Add(new TextBlock
            {
                Text = defaultVersion == null
                ? "An application with this name already exists in Intune.\nEnter a new name and click Yes to publish a separate copy, or Cancel."
                : "An application with this name and version already exists in Intune.\nEnter a new name and/or version and click Yes to publish a separate copy, or Cancel.",
                FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Foreground = textPrimary,
                Margin = new Thickness(0, 0, 0, 12)
            });

            body.Children.Add(new TextBlock
            {
                Text = "App Name", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = textPrimary,
                Margin = new Thickness(0, 0, 0, 3)
            });

            // Rename: name
            var nameBox = new TextBox
            {
                Text = defaultName,
                Style = (Style)Application.Current.TryFindResource("ModernTextBoxStyle"),
                Height = 28, FontSize = 11
            };
            body.Children.Add(nameBox);

            // Rename: version (only shown when a version conflict was detected)
            TextBox versionBox = null;
            // When no version conflict exists, versionBox stays null, and the read after
            // ShowDialog handles that with ?.
            if (defaultVersion != null)
            {
                body.Children.Add(new TextBlock
                {
                    Text = "App Version", FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = textPrimary,
                    Margin = new Thickness(0, 10, 0, 3)
                });
                versionBox = new TextBox
                {
                    Text = defaultVersion,
                    Style = (Style)Application.Current.TryFindResource("ModernTextBoxStyle"),
                    Height = 28, FontSize = 11
                };
                body.Children.Add(versionBox);
            }

            // Yes / Cancel — right-aligned under the input fields
            var btns = new UniformGrid
            {
                Rows = 1, Columns = 2,
                Margin = new Thickness(0, 16, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Width = 216
            };
            // Each button is 100 wide with 4 of margin on both sides, so two of them fill the
            // 216-wide grid exactly: 2 × (100 + 8) = 216.
            var yesBtn    = DlgBtnStyled("Yes",    "blue",    100);
            var cancelBtn = DlgBtnStyled("Cancel", "neutral", 100);
            yesBtn.Margin    = new Thickness(4, 0, 4, 0);
            cancelBtn.Margin = new Thickness(4, 0, 4, 0);

            yesBtn.Click += (_, _) =>
            {
                result = true;
                win.Close();
            };
            cancelBtn.Click += (_, _) =>
            {
                result = false;
                win.Close();
            };

            btns.Children.Add(yesBtn);
            btns.Children.Add(cancelBtn);
            body.Children.Add(btns);

            // Focus is set on Loaded, once the box is in the visual tree. The caret moves to the
            // end so the admin can extend the existing name, for example by adding a suffix.
            nameBox.Loaded += (_, _) =>
            {
                nameBox.Focus();
                nameBox.CaretIndex = nameBox.Text?.Length ?? 0;
            };

            // ShowDialog blocks until a handler calls Close. The text boxes still hold their
            // contents afterwards, so they can be read below.
            win.ShowDialog();

            // The boxes are read whatever the result, so on Cancel the caller still gets the
            // trimmed typed text. For example, "  App  " becomes "App". Without a version box,
            // newVersion falls back to defaultVersion ?? "", which here is always "".
            newName = nameBox.Text?.Trim() ?? defaultName;
            newVersion = (versionBox?.Text?.Trim()) ?? (defaultVersion ?? "");

            return result;
        }

        // Acquire a Graph access token. Called only on Intune Deploy.
        // Tries a cached account silently first; falls back to AcquireTokenInteractive.
        private async Task<bool> AcquireIntuneTokenAsync(GraphSettings settings)
        {
            try
            {
                // A public client for the given tenant is built on every call. The third
                // WithAuthority argument turns on authority validation, and the loopback redirect
                // URI lets the interactive flow receive the reply through the system browser.
                var pca = PublicClientApplicationBuilder.Create(settings.ClientId)
                    .WithAuthority(AzureCloudInstance.AzurePublic, settings.TenantId, true)
                    .WithRedirectUri("http://localhost")
                    .Build();

                // The "/.default" scope asks for the Graph permissions already configured for the
                // app registration, not for individual scopes.
                var scopes = new[] { "https://graph.microsoft.com/.default" };

                AppendLog("=== Sign in to Intune ===");
                AppendLog("A browser window is opening for sign-in...");

                AuthenticationResult result;
                try
                {
                    // Only the first cached account is tried. With none, the code goes straight to
                    // the interactive prompt.
                    var accounts = (await pca.GetAccountsAsync()).ToList();
                    var existing = accounts.FirstOrDefault();

                    if (existing is not null)
                    {
                        // A silent request can throw MsalUiRequiredException, for example when the
                        // cached token cannot be refreshed without the user. The outer catch then
                        // falls through to interactive sign-in.
                        result = await pca.AcquireTokenSilent(scopes, existing).ExecuteAsync();
                    }
                    else
                    {
                        // Prompt.SelectAccount makes the browser show the account picker instead
                        // of picking a signed-in account on its own.
                        result = await pca.AcquireTokenInteractive(scopes)
                                          .WithPrompt(Prompt.SelectAccount)
                                          .ExecuteAsync();
                    }
                }
                catch (MsalUiRequiredException)
                {
                    // This is the fallback when silent acquisition needs user interaction. It uses
                    // the same account-picker prompt as the no-account path.
                    result = await pca.AcquireTokenInteractive(scopes)
                                      .WithPrompt(Prompt.SelectAccount)
                                      .ExecuteAsync();
                }

                // The token and its expiry, stored as Unix seconds, are kept in fields for later
                // Graph calls. Nothing here checks the expiry.
                _intuneAccessToken      = result.AccessToken;
                _intuneTokenExpiresUnix = result.ExpiresOn.ToUnixTimeSeconds();

                // The HttpClient is disposed when the method leaves this scope. It is used only
                // for the tenant-name lookup that decorates the log message.
                using var http       = new HttpClient();
                var tenantName = await FetchTenantName(http, _intuneAccessToken);
                // If no tenant name comes back, the line reads just "Signed in."; otherwise it
                // reads, for example, "Signed in - Contoso.".
                AppendLog($"Signed in{(string.IsNullOrEmpty(tenantName) ? "" : " - " + tenantName)}.");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception ends up here, whether from building the client, from sign-in
                // (including a user who cancels) or from the tenant lookup. The caller only sees
                // false plus this log line.
                AppendLog($"Sign-in error: {ex.Message}");
                return false;
            }
        }

        // ── Base64URL helper ──────────────────────────────────────────────────

        private static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes)
                   .TrimEnd('=')
                   .Replace('+', '-')
                   .Replace('/', '_');
        /// <summary>
        /// Only the exact string "CreateNew" gets the specific title. Any other value, including
        /// the empty cancel result, maps to "Done".
        /// </summary>
        private static string DuplicateActionTitle(string action)
            => action == "CreateNew" ? "New application created" : "Done";

        /// <summary>
        /// The same mapping as the title: only "CreateNew" produces the message that names the app.
        /// </summary>
        private static string DuplicateActionDoneText(string action, string name)
            => action == "CreateNew"
                ? $"A new application \"{name}\" was created successfully."
                : "The action completed successfully.";
        /// <summary>
        /// Shows the existing-application prompt with the same frameless chrome as the rename
        /// dialog. It returns "CreateNew" when Yes is clicked and "" for Cancel or ×.
        /// </summary>
        private string ShowDuplicateActionDialog(string appName, string appVersion)
        {
            // The empty string is the cancel value, and it is also returned if the window closes
            // any other way.
            string result = "";

            var cardBg     = ResourceBrush("NavBarBgBrush");
            var borderMain = new SolidColorBrush(Color.FromRgb(0x53, 0x56, 0x63));

            var win = new Window
            {
                Title                 = "Publish Package - Existing application found",
                Width                 = 470, MaxWidth = 470,
                SizeToContent         = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner                 = Window.GetWindow(this),
                ResizeMode            = ResizeMode.NoResize,
                WindowStyle           = WindowStyle.None,
                AllowsTransparency    = true,
                Background            = Brushes.Transparent,
                FontFamily            = new FontFamily("Segoe UI"),
                ShowInTaskbar         = false
            };

            var border = new Border
            {
                Background      = cardBg,
                BorderBrush     = borderMain,
                BorderThickness = new Thickness(1.5),
                CornerRadius    = new CornerRadius(10),
                Effect          = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.35, Color = Colors.Black }
            };
            win.Content = border;

            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            border.Child = root;

            // Title bar
            var titlebar = new Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(0x53, 0x56, 0x63)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                BorderBrush     = ResourceBrush("BorderMainBrush"),
                CornerRadius    = new CornerRadius(10, 10, 0, 0),
                Padding         = new Thickness(16, 6, 12, 6)
            };
            titlebar.MouseLeftButtonDown += (_, _) => win.DragMove();
            Grid.SetRow(titlebar, 0);

            var tbGrid = new Grid();
            tbGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tbGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tbGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var tbIcon = new TextBlock
            {
                Text = "\U0001f680", FontSize = 14,
                Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            var tbTitle = new TextBlock
            {
                Text = "Publish Package - Existing application found",
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            };
            var closeBtn = new Button
            {
                Content = "\u2715", FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand, Padding = new Thickness(6, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Center
            };
            closeBtn.Click += (_, _) =>
            {
                result = "";
                win.Close();
            };

            Grid.SetColumn(tbIcon, 0);
            Grid.SetColumn(tbTitle, 1);
            Grid.SetColumn(closeBtn, 2);
            tbGrid.Children.Add(tbIcon);
            tbGrid.Children.Add(tbTitle);
            tbGrid.Children.Add(closeBtn);
            titlebar.Child = tbGrid;
            root.Children.Add(titlebar);

            // Body
            var body = new Grid { Margin = new Thickness(8), Background = Brushes.Transparent };
            // The body is a two-column grid: a fixed 80-pixel label and icon column, and a star
            // column for the status card and the buttons.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            var statusCardBg = ResourceBrush("WindowBgBrush");
            var statusCardBdr = ResourceBrush("BorderMainBrush");
            var lblFg      = ResourceBrush("TextPrimaryBrush");

            // row counts the grid row the next content goes into. Each RowDefinition is added just
            // before its content. The final layout is row 0 an 8-pixel spacer, row 1 the status
            // card, row 2 a 10-pixel spacer, row 3 the icon and buttons, and row 4 an 8-pixel
            // spacer.
            int row = 0;

            body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            row++;

            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var statusLbl = new TextBlock
            {
                Text = "Status", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = lblFg, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 8, 0, 0)
            };
            var statusCard = new Border
            {
                Background = statusCardBg, BorderBrush = statusCardBdr, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8)
            };
            var statusPanel = new StackPanel();
            // The suffix is left out for a null, empty or blank version. For example, "1.2" gives
            // ` (version 1.2)`.
            var versionSuffix = string.IsNullOrWhiteSpace(appVersion) ? "" : $" (version {appVersion})";
            statusPanel.Children.Add(new TextBlock
            {
                Text = $"An application named \"{appName}\"{versionSuffix} already exists in Intune.\nWhat would you like to do?",
                FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Foreground = lblFg, Margin = new Thickness(0, 0, 0, 8)
            });

            // The status card holds a single option. isFirst: true is passed for this first (and
            // only) entry.
            var rbCreateNew = MakeActionRadio("Create new application with same app name and version", "CreateNew", isFirst: true);
            statusPanel.Children.Add(rbCreateNew);

            statusCard.Child = statusPanel;
            Grid.SetRow(statusLbl, row);
            Grid.SetColumn(statusLbl, 0);
            Grid.SetRow(statusCard, row);
            Grid.SetColumn(statusCard, 1);
            body.Children.Add(statusLbl);
            body.Children.Add(statusCard);
            row++;

            // Spacer row
            body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            row++;

            // Question icon + buttons row
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var questionIcon = new TextBlock
            {
                Text = "\u2753",
                FontSize = 22,
                Foreground = new SolidColorBrush(Color.FromRgb(0x42, 0x9B, 0xF5)),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(questionIcon, row);
            Grid.SetColumn(questionIcon, 0);
            body.Children.Add(questionIcon);

            // The buttons sit in column 1 of row 3, level with the question icon in column 0.
            var btns = new UniformGrid { Rows = 1, Columns = 2 };
            var btnAction = DlgBtnStyled("\u2714  Yes", "blue", 100);
            var btnCancel = DlgBtnStyled("\u2715  Cancel", "neutral", 100);
            btnAction.Margin = new Thickness(4, 0, 4, 0);
            btnCancel.Margin = new Thickness(4, 0, 4, 0);

            // Yes returns the action key that DuplicateActionTitle and DuplicateActionDoneText
            // recognise.
            btnAction.Click += (_, _) =>
            {
                result = "CreateNew";
                win.Close();
            };
            btnCancel.Click += (_, _) =>
            {
                result = "";
                win.Close();
            };

            btns.Children.Add(btnAction);
            btns.Children.Add(btnCancel);
            Grid.SetRow(btns, row);
            Grid.SetColumn(btns, 1);
            body.Children.Add(btns);
            row++;

            // Bottom spacer
            body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });

            // ShowDialog blocks until a handler closes the window, so result holds the final
            // choice when it is returned.
            win.ShowDialog();
            return result;
        }
        // Returns true when a log line is a live upload-progress line:
        //   "  Uploading: 1.0 MB / 189.4 MB (0%)  ..."
        private static bool IsUploadProgressLine(string t) =>
            t.TrimStart().StartsWith("Uploading: ", StringComparison.Ordinal) && t.Contains('%');

        // Log writer. Upload-progress lines replace the previous progress line in place
        // (one progress line in the log at any time, always the most recent value), so the
        // log stays small instead of accreting hundreds of lines per upload.
        private void AppendLog(string text)
        {
            // Invoke runs the update synchronously on the UI thread, so background upload code can
            // log and the lines stay in call order.
            Dispatcher.Invoke(() =>
            {
                // The log box can be null if logging happens before the page's named elements
                // exist. Such messages are dropped.
                if (LogTextBox is null) return;
                bool progress = IsUploadProgressLine(text);
                // A progress line that follows another progress line replaces it. The text is cut
                // at the stored offset and the new line is appended. For example, with the marker
                // at 120, the first 120 characters are kept plus the newest "Uploading:" line. The
                // range check stops Substring from throwing if the text has become shorter than
                // the marker.
                if (progress && _uploadProgressStart >= 0 && _uploadProgressStart <= LogTextBox.Text.Length)
                    LogTextBox.Text = LogTextBox.Text.Substring(0, _uploadProgressStart) + text + Environment.NewLine;
                else
                {
                    // The first progress line of a run records where it starts, so the next
                    // progress line can overwrite it.
                    if (progress) _uploadProgressStart = LogTextBox.Text.Length;
                    LogTextBox.AppendText(text + Environment.NewLine);
                }
                // Any ordinary line ends the run. A later progress line then starts a fresh entry
                // below it instead of overwriting text above.
                if (!progress) _uploadProgressStart = -1;
                // The view scrolls to the end after every write, including in-place replacements,
                // so the newest line stays visible.
                LogTextBox.ScrollToEnd();
            });
        }

        private void ClearLog()
        {
            // Marshal to the UI thread, as AppendLog does.
            Dispatcher.Invoke(() =>
            {
                // The marker is reset along with the text, because an offset into the old content
                // means nothing once the box is empty.
                LogTextBox?.Clear();
                _uploadProgressStart = -1;
            });
        }
    }
}
