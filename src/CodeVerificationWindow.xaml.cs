/*
 * Runs the licence step where the user enters a six-digit emailed code and has it checked by
 * LicenseClient.VerifyAsync; on success it keeps DaysLeft and TrialEnd and closes with
 * DialogResult true. Once loaded, it focuses the code box and starts a 60-second cool-down on the
 * resend link, counted down by a DispatcherTimer that ticks each second. A resend calls
 * RegisterAsync with the stored email and password and, if that works, restarts the cool-down.
 * Busy disables the whole window while any call is awaited.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace SwiftPack.Views;

/// <summary>
/// License step: the 6-digit code sent by email. On success it exposes TrialEnd/DaysLeft
/// and returns true.
/// </summary>
public partial class CodeVerificationWindow : Window
{
    /// <summary>
    /// _pass is kept only so a resend can register again with the same credentials.
    /// </summary>
    private readonly string _email, _pass;
    /// <summary>
    /// Created on the first cool-down and reused by every later one.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _timer;
    private int _left;   // cool-down before allowing a new code, in seconds

    /// <summary>Days left of the trial and the trial end date.</summary>
    public int    DaysLeft  { get; private set; }
    public string TrialEnd  { get; private set; } = "";

    public CodeVerificationWindow(string email, string pass, ImageSource? brandIcon)
    {
        InitializeComponent();
        _email = email; _pass = pass;
        if (brandIcon != null) BrandIcon.Source = brandIcon;

        TxtInfo.Text = $"The verification code has been sent to {email}. It is valid for 10 minutes.";
        Loaded += (_, _) => { TxtCode.Focus(); StartCooldown(); };
    }

    // ===== Window chrome =====
    private void TitleBar_Drag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove();
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void Code_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Submit is enabled only at exactly six characters after trimming; whether they are digits
        // is not checked here.
        BtnSubmit.IsEnabled = TxtCode.Text.Trim().Length == 6;
        MsgCode.Visibility = Visibility.Collapsed;
    }

    private void Status(string text, bool error = false)
    {
        // Empty text hides the status box; the error flag picks a red-tinted background instead of
        // the blue-grey one.
        StatusBorder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        StatusBorder.Background = new System.Windows.Media.SolidColorBrush(error
            ? System.Windows.Media.Color.FromRgb(253, 236, 236)
            : System.Windows.Media.Color.FromRgb(239, 239, 250));
        TxtStatus.Text = text;
    }
    /// <summary>
    /// Disabling the window stops a second click while a request is awaited; a null cursor returns
    /// to the default.
    /// </summary>
    private void Busy(bool busy) { IsEnabled = !busy; Cursor = busy ? System.Windows.Input.Cursors.Wait : null; }

    // ---- Resend cool-down ------------------------------------------------------
    private void StartCooldown()
    {
        _left = 60;
        LnkResend.IsEnabled = false;
        ResendText.Text = $"Resend ({_left}s)";
        _timer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Removing the handler before adding it keeps a single subscription on the reused timer,
        // so a resend doesn't make the countdown drop two seconds per tick.
        _timer.Tick -= Tick; _timer.Tick += Tick;
        _timer.Start();
    }
    private void Tick(object? sender, EventArgs e)
    {
        // From 60, ticks one to 59 show 59 down to 1; the 60th tick reaches 0, stops the timer and
        // enables the link.
        _left--;
        if (_left > 0) { ResendText.Text = $"Resend ({_left}s)"; return; }
        _timer?.Stop();
        LnkResend.IsEnabled = true;
        ResendText.Text = "Resend";
    }

    // ---- Submit the code ---------------------------------------------------------
    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        var code = TxtCode.Text.Trim();
        if (code.Length != 6) { Status("Enter the 6-digit code from the email.", error: true); return; }

        Busy(true);
        var result = await LicenseClient.VerifyAsync(_email, code);
        Busy(false);

        if (result.Status == LicenseStatus.Ok)
        {
            DaysLeft = result.DaysLeft;
            // A missing end date becomes an empty string, so TrialEnd is never null.
            TrialEnd = result.TrialEnd ?? "";
            MsgCode.Visibility = Visibility.Collapsed;
            DialogResult = true; Close();
        }
        else
        {
            // Any non-Ok result shows the inline message and leaves the window open for another
            // try.
            MsgCode.Visibility = Visibility.Visible;
        }
    }

    private async void Resend_Click(object sender, RoutedEventArgs e)
    {
        if (!LnkResend.IsEnabled) return;   // still on cool-down
        Busy(true);
        var result = await LicenseClient.RegisterAsync(_email, _pass);
        Busy(false);
        if (result.Status == LicenseStatus.Ok)
        {
            Status($"A new code has been sent to {_email}. It is valid for 10 minutes.", error: false);
            TxtCode.Focus();
            StartCooldown();
        }
        else Status(result.Message.Length > 0 ? result.Message : "Could not resend the code.", error: true);
    }
}
