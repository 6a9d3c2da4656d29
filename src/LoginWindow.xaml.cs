/*
 * Drives the sign-in window, which has three panels: sign in, register, and forgot password. Only
 * one panel is visible at a time. Each button handler reads its panel's fields and validates them
 * locally, then calls `LicenseClient` with the window disabled through `Busy`. It reports the
 * outcome through the status strip, inline field messages, or themed modal dialogs that blur the
 * card behind them. A successful sign-in fills `Session` and closes the window with a true dialog
 * result. Registration and password reset both end by switching back to the sign-in panel with the
 * email already filled in.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace SwiftPack.Views
{
    public partial class LoginWindow : Window
    {
        private bool _syncingPass;   // guards the password<->plain-text sync from recursing
        /// <summary>
        /// True while the plain-text box `RegPassPlain` is shown instead of `RegPass`;
        /// `TogglePass_Click` flips it, and it starts false, so the masked box shows first.
        /// </summary>
        private bool _passVisible;

        // Populated after Login() succeeds so the app can display trial status
        public LicenseSession? Session { get; private set; }

        public LoginWindow()
        {
            InitializeComponent();
            // Must run after `InitializeComponent`, because `BrandIcon` is a named XAML element
            // that is only connected once the markup has loaded.
            LoadBrandIcon();
            // Focus is deferred to `Loaded` because an element cannot take keyboard focus before
            // the window has been shown.
            Loaded += (_, _) => LoginUser.Focus();
        }

        /// <summary>Loads the app icon for the title bar (falls back to hiding it if missing).</summary>
        private void LoadBrandIcon()
        {
            // Stays null until a candidate loads; the later steps are only tried while it is still
            // null.
            BitmapImage? icon = null;

            // 1) pack URIs
            string[] uris =
            {
                "pack://application:,,,/swiftpack-icon.png",
                "pack://application:,,,/Resources/swiftpack-icon.png",
                "pack://application:,,,/swiftpack.ico",
                "pack://application:,,,/Resources/swiftpack.ico",
            };
            // Tries the embedded resources in order, and the first URI whose `BitmapImage`
            // constructs without throwing wins; a candidate that throws is skipped.
            foreach (var u in uris)
            {
                try
                {
                    icon = new BitmapImage(new Uri(u, UriKind.Absolute));
                    break;
                }
                catch { }
            }

            // 2) files next to the executable
            if (icon == null)
                foreach (var n in new[] { "swiftpack-icon.png", "swiftpack.ico" })
                {
                    try
                    {
                        // `AppContext.BaseDirectory` is the folder the application runs from, so
                        // this looks beside the executable and not in the current working
                        // directory.
                        var p = Path.Combine(AppContext.BaseDirectory, n);
                        // The existence check avoids building an image from a path that is not
                        // there; the PNG is preferred over the ICO when both exist.
                        if (File.Exists(p)) { icon = new BitmapImage(new Uri(p, UriKind.Absolute)); break; }
                    }
                    catch { }
                }

            if (icon != null)
            {
                BrandIcon.Source = icon;
                // A failure to use the image as the window's own icon is swallowed, so the
                // in-window `BrandIcon` keeps its image either way.
                try { Icon = icon; } catch { }
            }
            else
            {
                // `Collapsed` rather than `Hidden`, so the empty icon takes no space in the title
                // bar layout.
                BrandIcon.Visibility = Visibility.Collapsed;
            }
        }

        // ----- panel switching -----

        private void ShowPanel(StackPanel panel, string heading, string subtitle)
        {
            // Exactly one of the three panels becomes visible when `panel` is one of them; passing
            // any other panel would hide all three.
            PnlLogin.Visibility = panel == PnlLogin ? Visibility.Visible : Visibility.Collapsed;
            PnlRegister.Visibility = panel == PnlRegister ? Visibility.Visible : Visibility.Collapsed;
            PnlForgot.Visibility = panel == PnlForgot ? Visibility.Visible : Visibility.Collapsed;
            TxtHeading.Text = heading;
            TxtSubtitle.Text = subtitle;
            // Switching panels always clears the status strip, so a message from one form never
            // shows on another.
            Status("");
        }

        private void ShowLogin_Click(object s, RoutedEventArgs e) => ShowPanel(PnlLogin, "Welcome", "Sign in to continue");

        private void ShowRegister_Click(object s, RoutedEventArgs e)
        {
            // Clear any stale validation so nothing shows over the fresh form.
            MsgConfirm.Visibility = Visibility.Collapsed;
            MsgEmail.Visibility = Visibility.Collapsed;
            MsgAgree.Text = "";
            // `ShowPanel` runs after the inline messages are cleared, and `UpdateVerifyEnabled`
            // runs after that, because the fields may still hold text from an earlier visit.
            ShowPanel(PnlRegister, "Create account", "Start 30-day free trial");
            UpdateVerifyEnabled();
            // The register panel has a different height from the sign-in panel, so the window is
            // re-centered once the new layout is known.
            RecenterWindow();
        }

        private void ShowForgot_Click(object s, RoutedEventArgs e)
        {
            // Clear any stale validation so nothing shows over the fresh form.
            MsgForgotEmail.Visibility = Visibility.Collapsed;
            // Any reset fields revealed on an earlier visit keep their visibility; only the email
            // error is cleared.
            ShowPanel(PnlForgot, "Reset password", "We'll send a reset code to the email.");
            RecenterWindow();
        }

        // ----- chrome -----

        private void TitleBar_Drag(object sender, MouseButtonEventArgs e)
        {
            // `DragMove` needs the left button to be down, so other buttons are ignored here.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>Displays the bundled EULA.txt from the Legal folder.</summary>
        private void EulaLink_Click(object sender, RoutedEventArgs e)
            => ShowLegalText("License Agreement (EULA)", "EULA.txt");

        /// <summary>Displays the bundled PrivacyPolicy.txt from the Legal folder.</summary>
        private void PrivacyLink_Click(object sender, RoutedEventArgs e)
            => ShowLegalText("Privacy Policy", "PrivacyPolicy.txt");

        /// <summary>
        /// Reads a text file from the `Legal` folder and shows it in a read-only, modal viewer
        /// owned by this window.
        /// </summary>
        private void ShowLegalText(string title, string fileName)
        {
            // Bundled documents always live in the 'Legal' subfolder (the installer copies them there).
            var path = Path.Combine(AppContext.BaseDirectory, "Legal", fileName);
            string text;
            // Any read failure, whether the file is missing or unreadable, puts a message in the
            // status strip, and no viewer opens.
            try { text = File.ReadAllText(path); }
            catch
            {
                Status("Document not found: Legal\\" + fileName + " - please reinstall the application.", true);
                return;
            }

            // `CenterOwner` together with `Owner = this` places the viewer over the login window;
            // `ShowInTaskbar` false keeps it from showing as a separate app.
            var viewer = new Window
            {
                Title = "SwiftPack Studio - " + title,
                Owner = this,
                Width = 640,
                Height = 560,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = System.Windows.Media.Brushes.White,
                ShowInTaskbar = false,
            };
            var grid = new Grid { Margin = new Thickness(14) };
            // Row 0 takes all the remaining height for the text, and row 1 sizes to the Close
            // button.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var box = new TextBox
            {
                Text = text,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontSize = 12.5,
                Padding = new Thickness(10),
                BorderThickness = new Thickness(1)
            };
            Grid.SetRow(box, 0);
            grid.Children.Add(box);

            var close = new Button
            {
                Content = "Close",
                Width = 110,
                Height = 32,
                Margin = new Thickness(0, 12, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6C, 0x63, 0xFF)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold
            };
            close.Click += (_, _) => viewer.Close();
            Grid.SetRow(close, 1);
            grid.Children.Add(close);

            viewer.Content = grid;
            // Blocks until the viewer closes. Unlike the styled dialogs, this does not call
            // `BeginModal`, so the card behind is not blurred.
            viewer.ShowDialog();
        }
        // ----- status / busy -----

        private void Status(string text, bool error = false)
        {
            // A null or empty text hides the whole strip; the error flag only chooses between the
            // two background colours.
            StatusBorder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            StatusBorder.Background = error
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFD, 0xEC, 0xEC))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0xEF, 0xFA));
            TxtStatus.Text = text;
        }

        /// <summary>In-theme rounded message dialog (replaces MessageBox).</summary>
        private void ShowStyledDialog(string heading, string body, bool success = true)
        {
            // `AllowsTransparency` requires `WindowStyle.None` in WPF. The transparent window
            // background, together with the card's 14px margin, leaves room for the drop shadow to
            // draw around the rounded card.
            var dlg = new Window
            {
                Title = "SwiftPack Studio",
                Owner = this,
                Width = 400,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ShowInTaskbar = false,
            };

            var card = new System.Windows.Controls.Border
            {
                Background = System.Windows.Media.Brushes.White,
                CornerRadius = new CornerRadius(14),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE4, 0xE4, 0xF0)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(14),
                Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 0, Opacity = 0.18, Color = System.Windows.Media.Color.FromRgb(0x3B, 0x3B, 0x4F) }
            };
            var stack = new StackPanel { Margin = new Thickness(28, 26, 28, 26) };

            // Brand line (logo + app name)
            var brand = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 18) };
            // The logo appears only when `LoadBrandIcon` found an image; otherwise the brand line
            // is just the app name.
            if (BrandIcon.Source != null)
                brand.Children.Add(new Image { Source = BrandIcon.Source, Width = 22, Height = 22, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) });
            brand.Children.Add(new TextBlock { Text = "SwiftPack Studio", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3B, 0x3B, 0x4F)), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            stack.Children.Add(brand);

            // status check badge
            byte br = success ? (byte)0xEC : (byte)0xFD;
            byte bgc = success ? (byte)0xEA : (byte)0xEC;
            byte bb = success ? (byte)0xFF : (byte)0xEC;
            var accent = success ? System.Windows.Media.Color.FromRgb(0x6C, 0x63, 0xFF) : System.Windows.Media.Color.FromRgb(0xD1, 0x43, 0x43);
            var badge = new System.Windows.Controls.Border
            {
                Width = 52,
                Height = 52,
                CornerRadius = new CornerRadius(26),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(br, bgc, bb)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14)
            };
            // The path draws a check mark when `success` is true and two crossing strokes when it
            // is false; `Stretch.Uniform` scales either shape to the 22×22 box.
            var check = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(success ? "M5,11 L9,15 L16,6" : "M6,6 L16,16 M16,6 L6,16"),
                Stroke = new SolidColorBrush(accent),
                StrokeThickness = 2.4,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Width = 22,
                Height = 22,
                Stretch = System.Windows.Media.Stretch.Uniform
            };
            badge.Child = check;
            stack.Children.Add(badge);

            stack.Children.Add(new TextBlock { Text = heading, FontSize = 19, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2B, 0x2B, 0x3A)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            stack.Children.Add(new TextBlock { Text = body, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x6B)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 22) });

            var ok = new Button { Content = "OK", Height = 40, Background = new SolidColorBrush(accent), Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0), FontWeight = FontWeights.SemiBold, FontSize = 13, Cursor = System.Windows.Input.Cursors.Hand, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
            // A hand-built template replaces the default button chrome, which would ignore a
            // corner radius. The Border takes its fill from the button's own `Background` through
            // a `TemplatedParent` binding, so `accent` shows with 8px rounded corners.
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(presenter);
            template.VisualTree = border;
            ok.Template = template;
            ok.Click += (_, _) => dlg.Close();
            stack.Children.Add(ok);

            card.Child = stack;
            dlg.Content = card;
            // The blur is applied before `ShowDialog` blocks and removed after it returns, so it
            // lasts exactly as long as the dialog is open.
            BeginModal();
            dlg.ShowDialog();
            EndModal();
        }

        /// <summary>Themed Yes/No dialog (replaces MessageBox). Returns true on Yes.</summary>
        private bool ShowStyledConfirm(string heading, string body)
        {
            // Builds the same card layout as `ShowStyledDialog`, with a fixed question-mark badge
            // and two buttons in place of OK.
            var dlg = new Window
            {
                Owner = this,
                Width = 400,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ShowInTaskbar = false,
            };
            var card = new System.Windows.Controls.Border
            {
                Background = System.Windows.Media.Brushes.White,
                CornerRadius = new CornerRadius(14),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE4, 0xE4, 0xF0)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(14),
                Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 0, Opacity = 0.18, Color = System.Windows.Media.Color.FromRgb(0x3B, 0x3B, 0x4F) }
            };
            var stack = new StackPanel { Margin = new Thickness(28, 26, 28, 26) };

            var brand = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 16) };
            if (BrandIcon.Source != null)
                brand.Children.Add(new Image { Source = BrandIcon.Source, Width = 22, Height = 22, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) });
            brand.Children.Add(new TextBlock { Text = "SwiftPack Studio", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3B, 0x3B, 0x4F)), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            stack.Children.Add(brand);

            stack.Children.Add(new System.Windows.Controls.Border
            {
                Width = 52, Height = 52, CornerRadius = new CornerRadius(26),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEC, 0xEA, 0xFF)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 14),
                Child = new TextBlock { Text = "?", FontSize = 26, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6C, 0x63, 0xFF)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center }
            });

            stack.Children.Add(new TextBlock { Text = heading, FontSize = 19, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2B, 0x2B, 0x3A)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            stack.Children.Add(new TextBlock { Text = body, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x6B)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 22) });

            // Only the Yes handler sets this to true, so closing the dialog any other way returns
            // false.
            bool result = false;
            // The one-row, two-column grid gives No and Yes equal widths, with No on the left.
            var row = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = 2 };
            var btnNo = MakeConfirmButton("No", false);
            btnNo.Click += (_, _) => { result = false; dlg.Close(); };
            row.Children.Add(btnNo);
            var btnYes = MakeConfirmButton("Yes", true);
            btnYes.Click += (_, _) => { result = true; dlg.Close(); };
            row.Children.Add(btnYes);
            stack.Children.Add(row);

            card.Child = stack;
            dlg.Content = card;
            BeginModal();
            dlg.ShowDialog();
            EndModal();
            return result;
        }

        /// <summary>Rounded 40px button used by the styled confirm dialog (Yes / No).</summary>
        private Button MakeConfirmButton(string text, bool primary)
        {
            // The primary button gets 6px on its left and the other 6px on its right, which leaves
            // a 12px gap between the pair in the shared row.
            var b = new Button
            {
                Content = text,
                Height = 40,
                Margin = new Thickness(primary ? 6 : 0, 0, primary ? 0 : 6, 0),
                Foreground = primary ? System.Windows.Media.Brushes.White : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x6B)),
                Background = primary ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6C, 0x63, 0xFF)) : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF0, 0xF0, 0xF5)),
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Uses the same rounded, background-bound template as the OK button in
            // `ShowStyledDialog`; without it, the corner radius would not apply.
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(presenter);
            template.VisualTree = border;
            b.Template = template;
            return b;
        }

        private void Busy(bool busy)
        {
            // Disabling the whole window blocks every input, including repeat clicks, while a
            // server call is awaited.
            IsEnabled = !busy;
            // Null clears the local cursor so the inherited default comes back.
            Cursor = busy ? Cursors.Wait : null;
        }

        // ----- login -----

        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            // Only the email is trimmed; the password is sent exactly as typed.
            var user = LoginUser.Text.Trim();
            var pass = LoginPass.Password;
            if (user.Length == 0 || pass.Length == 0) { Status("Enter email and password.", true); return; }

            Busy(true);
            // The final argument false asks for a normal sign-in without displacing another
            // machine.
            var r = await LicenseClient.LoginAsync(user, pass, false);

            // Another machine already holds the session - confirm before forcing it off.
            // "No" keeps this sign-in blocked.
            if (r.Status == LicenseStatus.SeatConflict)
            {
                // The window is re-enabled before the confirm dialog opens, so if the user answers
                // No it is already usable again.
                Busy(false);
                bool force = ShowStyledConfirm("Already in use", "This account is already in use on another machine.\n\nForce logout the other machine and continue here?");
                if (!force) { Status("Sign-in cancelled - the other machine keeps the session.", true); return; }
                Busy(true);
                // The forced attempt replaces `r` and goes through the same switch below; if it
                // again reports `SeatConflict`, that lands in the default branch.
                r = await LicenseClient.LoginAsync(user, pass, force: true);
            }
            Busy(false);

            switch (r.Status)
            {
                case LicenseStatus.Ok:
                    // Null `InstanceId` and `TrialEnd` become empty strings, so `Session` never
                    // holds null for either.
                    Session = new LicenseSession
                    {
                        Username = user,
                        InstanceId = r.InstanceId ?? "",
                        DaysLeft = r.DaysLeft,
                        TrialEnd = r.TrialEnd ?? "",
                        LicenseType = r.LicenseType,
                        GraceDays = r.GraceDays,
                        SessionHours = r.SessionHours,
                        Offline = r.Offline
                    };
                    // May come back empty, which the trial message below checks for before adding
                    // the end date.
                    var trialDate = LicenseClient.FriendlyDate(r.TrialEnd);
                    // This is an exact string comparison, so any other license type, including
                    // null, gets the trial welcome instead.
                    if (r.LicenseType == "Paid")
                    {
                        // Paid plan – no trial framing; only warn close to expiry
                        if (r.DaysLeft <= 7)
                            ShowStyledDialog("Renewal reminder",
                                $"This subscription expires in {r.DaysLeft} day(s), on {trialDate}.\n\nPlease renew to avoid interruption.",
                                success: false);
                    }
                    else
                    {
                        ShowStyledDialog("Welcome",
                            $"Signed in as {user}.\n\nTrial period: {r.DaysLeft} day(s) remaining" +
                            (string.IsNullOrEmpty(trialDate) ? "." : " (ends " + trialDate + ")."));
                    }
                    // Setting `DialogResult` requires this window to have been opened with
                    // `ShowDialog`; it lets the caller see true and then read `Session`.
                    DialogResult = true;
                    Close();
                    break;

                case LicenseStatus.InvalidCredentials:
                    Status(r.Message, true);
                    break;

                case LicenseStatus.NotVerified:
                    Status("Account not verified. Register again or check the verification mail.", true);
                    break;

                case LicenseStatus.TrialExpired:
                    Status(r.Message, true);
                    break;

                case LicenseStatus.ServerUnreachable:
                    // An empty server message falls back to a fixed text, so the status strip is
                    // never shown blank with an error colour.
                    Status(r.Message.Length > 0 ? r.Message : "The license server cannot be reached. Please try again later.", true);
                    break;

                default:
                    Status(r.Message.Length > 0 ? r.Message : "Login failed.", true);
                    break;
            }
        }

        // ----- registration -----

        /// <summary>Keeps password and plain-text boxes in sync.</summary>
        private void RegPass_Changed(object sender, RoutedEventArgs e)
        {
            // Writing to the other box raises that box's change event; without this flag, the two
            // handlers would keep feeding each other.
            if (_syncingPass) return;
            _syncingPass = true;
            RegPassPlain.Text = RegPass.Password;
            _syncingPass = false;
            // The message resets run outside the guard, on the user's edit only; the echoed change
            // returns early before reaching them.
            MsgConfirm.Visibility = Visibility.Collapsed;   // clear stale confirm status on any change
            MsgPass.Visibility = Visibility.Collapsed;      // clear stale password status on any change
            UpdateVerifyEnabled();
        }

        /// <summary>
        /// Mirrors `RegPass_Changed` for edits made while the plain-text box is visible.
        /// </summary>
        private void RegPassPlain_Changed(object sender, TextChangedEventArgs e)
        {
            if (_syncingPass) return;
            _syncingPass = true;
            RegPass.Password = RegPassPlain.Text;
            _syncingPass = false;
            MsgConfirm.Visibility = Visibility.Collapsed;   // clear stale confirm status on any change
            MsgPass.Visibility = Visibility.Collapsed;      // clear stale password status on any change
            UpdateVerifyEnabled();
        }

        /// <summary>
        /// A change in the confirm box only affects the match message, so `MsgPass` is left as it
        /// is.
        /// </summary>
        private void RegPassConfirm_Changed(object sender, RoutedEventArgs e)
        {
            MsgConfirm.Visibility = Visibility.Collapsed;   // clear stale confirm status on any change
            UpdateVerifyEnabled();
        }

        /// <summary>Clears the email validation message as soon as the user types a new address.</summary>
        private void RegField_Changed(object sender, TextChangedEventArgs e)
        {
            // This handler is shared by the registration text fields, but only the email field
            // owns `MsgEmail`.
            if (sender == RegEmail) MsgEmail.Visibility = Visibility.Collapsed;
            UpdateVerifyEnabled();
        }

        /// <summary>Enables VERIFY only when email, password and confirm contain something.</summary>
        private void UpdateVerifyEnabled()
        {
            // Change events can fire while the XAML is still loading, before `BtnVerify` is
            // connected.
            if (BtnVerify == null) return;
            // Reads `RegPass` even when the plain box is visible; the sync handlers keep both
            // boxes holding the same text.
            bool all = RegEmail.Text.Trim().Length > 0 &&
                       RegPass.Password.Length > 0 &&
                       RegPassConfirm.Password.Length > 0;
            BtnVerify.IsEnabled = all;
        }

        private void TogglePass_Click(object sender, RoutedEventArgs e)
        {
            // Each branch copies the value into the box about to be shown, then swaps visibility
            // and the eye glyph, so the user sees the same password either way.
            _passVisible = !_passVisible;
            if (_passVisible)
            {
                RegPassPlain.Text = RegPass.Password;
                RegPassPlain.Visibility = Visibility.Visible;
                RegPass.Visibility = Visibility.Collapsed;
                EyeIcon.Text = "🔓";
            }
            else
            {
                RegPass.Password = RegPassPlain.Text;
                RegPass.Visibility = Visibility.Visible;
                RegPassPlain.Visibility = Visibility.Collapsed;
                EyeIcon.Text = "👁";
            }
        }

        /// <summary>Validates the registration form; shows inline red messages next to the offending
        /// field(s) for wrong password and/or invalid email, flags the terms checkbox, and
        /// returns true only when everything is valid. Called on VERIFY (click).</summary>
        private bool ValidateRegistration()
        {
            // Every check runs even after one fails, so all the inline messages update in a single
            // pass.
            bool ok = true;

            // password rule
            if (RegPass.Password.Length < 8)
            {
                MsgPass.Visibility = Visibility.Visible;
                ok = false;
            }
            else { MsgPass.Visibility = Visibility.Collapsed; }

            // Rejects an empty confirmation even when the password is also empty, so two blank
            // boxes do not count as a match.
            if (RegPass.Password != RegPassConfirm.Password || RegPassConfirm.Password.Length == 0)
            {
                MsgConfirm.Visibility = Visibility.Visible;
                ok = false;
            }
            else { MsgConfirm.Visibility = Visibility.Collapsed; }

            string em = RegEmail.Text.Trim();
            int at = em.IndexOf('@');
            if (!(at > 0 && at < em.Length - 3 && em.IndexOf('.', at) > at + 1 && !em.Contains(' ')))
            {
                MsgEmail.Visibility = Visibility.Visible;
                ok = false;
            }
            else { MsgEmail.Visibility = Visibility.Collapsed; }

            // terms checkbox must be agreed before VERIFY is allowed
            if (ChkAgree.IsChecked != true)
            {
                MsgAgree.Text = "Please accept to continue";
                ok = false;
            }
            else { MsgAgree.Text = ""; }

            // The result is true only if none of the four checks set `ok` to false.
            return ok;
        }

        /// <summary>Applies / clears a blur over the login card while a modal dialog is open.</summary>
        private void BeginModal() => RootContent.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 8 };
        /// <summary>
        /// Setting the effect to null removes the blur set by `BeginModal`, rather than stacking
        /// another effect on top.
        /// </summary>
        private void EndModal() => RootContent.Effect = null;

        private async void BtnVerify_Click(object sender, RoutedEventArgs e)
        {
            var email = RegEmail.Text.Trim();
            var password = RegPass.Password;

            // The button is normally disabled when these fields are empty; this check also covers
            // a click that arrives anyway.
            if (email.Length == 0 || password.Length == 0)
            {
                Status("All fields are required.", true);
                return;
            }

            // Clears any earlier server message, because the inline field messages now explain the
            // problem.
            if (!ValidateRegistration()) { Status(""); return; }

            Busy(true);
            var r = await LicenseClient.RegisterAsync(email, password);
            Busy(false);

            if (r.Status != LicenseStatus.Ok)
            {
                if (r.Status == LicenseStatus.ServerUnreachable)
                    Status(await LicenseClient.UnreachableMessageAsync(), true);
                else
                    Status(r.Message.Length > 0 ? r.Message : "Registration failed.", true);
                return;
            }

            Status("");
            BeginModal();
            // The same email, password and logo are passed on; the blur covers this window while
            // the verification window is open.
            var verify = new CodeVerificationWindow(email, password, BrandIcon.Source) { Owner = this };
            var ok = verify.ShowDialog();
            EndModal();

            // Only an explicit true result from the verification window counts as success; false
            // or null leaves the register panel as it is.
            if (ok == true)
            {
                // A non-positive `DaysLeft` falls back to "30"; for example, `DaysLeft` 0 produces
                // "The 30-day trial has started".
                var msg = "The " + (verify.DaysLeft > 0 ? verify.DaysLeft.ToString() : "30") + "-day trial has started" +
                          (string.IsNullOrEmpty(verify.TrialEnd) ? "." : " and ends on " + LicenseClient.FriendlyDate(verify.TrialEnd) + ".") +
                          "\n\nPlease sign in with the new account.";
                ShowStyledDialog("Registration complete", msg);
                // Prefills the sign-in email and focuses the password box, so the new account can
                // sign in right away.
                LoginUser.Text = email;
                ShowPanel(PnlLogin, "Welcome", "Sign in to continue");
                LoginPass.Focus();
            }
        }

        /// <summary>Re-centers the window on screen (used after content height changes, e.g. forgot panel).</summary>
        private void RecenterWindow()
        {
            // Deferred to `Loaded` priority so the layout change from the panel switch is applied
            // first; `UpdateLayout` then forces a measure, so `ActualHeight` is current.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateLayout();
                var wa = SystemParameters.WorkArea;
                Left = wa.Left + (wa.Width - ActualWidth) / 2;
                // `Math.Max` keeps the top edge on screen. With a 1040-high work area, a 700-high
                // window sits 170 down, while a 1200-high window sits at 0 instead of −80.
                Top = wa.Top + Math.Max(0, (wa.Height - ActualHeight) / 2);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>Clears the e-mail inline error as soon as the user starts a new entry.</summary>
        private void ForgotEmail_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
            => MsgForgotEmail.Visibility = Visibility.Collapsed;

        /// <summary>Forgot panel: send a reset code to the typed email.</summary>
        private async void BtnForgotSend_Click(object sender, RoutedEventArgs e)
        {
            var email = ForgotUser.Text.Trim();

            // Client-side format check first — no need to ask the server for a malformed address.
            MsgForgotEmail.Visibility = Visibility.Collapsed;
            bool formatOk = email.Contains("@") && email.Contains(".") &&
                            email.IndexOf("@") > 0 && email.LastIndexOf(".") > email.IndexOf("@");
            if (!formatOk)
            {
                MsgForgotEmail.Text = "Invalid e-mail";
                MsgForgotEmail.Visibility = Visibility.Visible;
                return;
            }

            // Check the email actually exists as an account before sending any reset code.
            Busy(true);
            var exists = await LicenseClient.EmailExistsAsync(email);
            Busy(false);
            // A null result means the server answered neither yes nor no, so the unreachable text
            // is shown instead of an inline error.
            if (exists is null) { Status(await LicenseClient.UnreachableMessageAsync(), true); return; }
            // An unknown address shows the same inline text as a malformed one.
            if (exists == false)
            {
                MsgForgotEmail.Text = "Invalid e-mail";
                MsgForgotEmail.Visibility = Visibility.Visible;
                return;
            }

            Busy(true);
            var r = await LicenseClient.ForgotAsync(email);
            Busy(false);

            // Reveals the code and new-password fields and shows the server's message, or a
            // default when that message is empty; re-centering then accounts for the taller panel.
            PnlResetFields.Visibility = Visibility.Visible;
            Status(r.Message.Length > 0 ? r.Message : "A reset code has been mailed to the email.");
            ResetCode.Focus();
            RecenterWindow();
        }

        /// <summary>Forgot panel: submit code + new password.</summary>
        private async void BtnResetSubmit_Click(object sender, RoutedEventArgs e)
        {
            // The email is read again at submit time, so an edit made after sending the code is
            // what goes to `ResetAsync`.
            var user = ForgotUser.Text.Trim();
            var code = ResetCode.Text.Trim();
            var pass = ResetPass.Password;

            // Only the length is checked here, so "12345" is rejected while any six characters
            // pass.
            if (code.Length != 6 || pass.Length == 0) { Status("Enter the 6-digit code and a new password.", true); return; }

            Busy(true);
            var r = await LicenseClient.ResetAsync(user, code, pass);
            Busy(false);

            if (r.Status == LicenseStatus.Ok)
            {
                ShowStyledDialog("Password updated", "The password has been reset successfully.\n\nSign in with the new password.");
                LoginUser.Text = user;
                ShowPanel(PnlLogin, "Welcome", "Sign in to continue");
            }
            else
            {
                // Failure is shown in a dialog with the cross badge, and the forgot panel stays
                // open so the user can try again.
                ShowStyledDialog("Reset failed", r.Message.Length > 0 ? r.Message : "Could not reset the password. Please check the code and try again.", success: false);
            }
        }
    }
}
