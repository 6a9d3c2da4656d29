/*
 * Builds a borderless, rounded WPF window entirely in code to report a finished package build: a
 * draggable header card over a body grid that shows timing, the output file path and, when the log
 * file exists, its path. The constructor stores the paths in readonly fields, and the button
 * handlers later use those fields to launch Explorer or the log's associated application. Theme
 * colours are bound through dynamic resource references. Both close buttons end the dialog by
 * setting DialogResult to false.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Identity.Client;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Xps.Packaging;

namespace SwiftPack.Views;

/// <summary>
/// Success dialog shown after intunewin package creation completes.
/// Displays timing, full file path, log (if available), and buttons
/// for Open Path, Open Log (if available), and Close.
/// </summary>
public class IntunewinSuccessDialog : Window
{
    private readonly string _fullFilePath;
    private readonly string _folderPath;
    private readonly string _logPath;

    /// <summary>
    /// Only the close handler assigns this, and it always sets it to false; the open-folder handler
    /// launches Explorer directly and leaves it untouched.
    /// </summary>
    public bool OpenFolderRequested { get; private set; }

    /// <summary>
    /// A default startTime is read as now, so the timing row then shows identical start and finish
    /// times and a duration of 0ms; logPath may be empty, in which case the log row stays hidden.
    /// </summary>
    public IntunewinSuccessDialog(string fullFilePath, string folderPath, string logPath = "", DateTime startTime = default)
    {
        _fullFilePath = fullFilePath;
        _folderPath = folderPath;
        _logPath = logPath;

        Title = "Create Intunewin - Complete";
        Width = 460; MaxWidth = 460;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        // WPF requires WindowStyle.None whenever AllowsTransparency is true, and together with the
        // transparent background this lets the rounded card and its drop shadow appear without
        // standard window chrome.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI");

        // This yields null when there is no current Application or the key is missing, and the
        // buttons then keep their default style.
        var smallBtnStyle = System.Windows.Application.Current?.TryFindResource("SecondaryButtonStyle") as Style;

        // ── Root card ────────────────────────────────────────────────
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = 0.18, Color = System.Windows.Media.Colors.Black }
        };
        // SetResourceReference creates a dynamic reference, so swapping the theme's resource
        // dictionaries recolours the card without rebuilding the window.
        card.SetResourceReference(Border.BackgroundProperty, "WindowBgBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderMainBrush");

        var cardGrid = new Grid();
        cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // ── Header ───────────────────────────────────────────────────
        var header = new Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(83, 86, 99)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            CornerRadius = new CornerRadius(10, 10, 0, 0),
            Padding = new Thickness(16, 6, 12, 6)
        };
        header.SetResourceReference(Border.BorderBrushProperty, "BorderMainBrush");
        // DragMove throws InvalidOperationException when the left button is no longer down, so the
        // exception is swallowed to keep a quick click harmless.
        header.MouseLeftButtonDown += (_, _) => { try { DragMove(); } catch { } };

        var headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The icon and the close button size to their content, and the title takes the remaining
        // width.
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var headerIcon = new TextBlock
        {
            Text = "☁", FontSize = 14, Foreground = System.Windows.Media.Brushes.White,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(headerIcon, 0);

        var headerText = new TextBlock
        {
            Text = "Create Intunewin - Complete",
            FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(headerText, 1);

        var btnClose = new System.Windows.Controls.Button
        {
            Content = "✕", FontSize = 11,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
            Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 2, 6, 2)
        };
        // The header ✕ and the footer Close button share one handler, so both end the dialog the
        // same way.
        btnClose.Click += BtnClose_Click;
        Grid.SetColumn(btnClose, 2);

        headerGrid.Children.Add(headerIcon);
        headerGrid.Children.Add(headerText);
        headerGrid.Children.Add(btnClose);
        header.Child = headerGrid;
        Grid.SetRow(header, 0);

        // ── Body ─────────────────────────────────────────────────────
        var body = new Grid { Margin = new Thickness(8) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Rows 0, 2, 4 and 6 size to their content, and the odd rows 1, 3 and 5 are fixed 8-pixel
        // spacers; for example, i = 3 gives 3 % 2 == 1, which makes an 8-pixel gap.
        for (int i = 0; i < 7; i++)
            body.RowDefinitions.Add(new RowDefinition { Height = i % 2 == 1 ? new GridLength(8) : GridLength.Auto });

        TextBlock MakeLabel(string text)
        {
            var tb = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            return tb;
        }
        TextBlock MakeValueText()
        {
            var tb = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas") };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            return tb;
        }
        Border MakeValueBox(TextBlock inner)
        {
            var wrap = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6), Child = inner };
            wrap.SetResourceReference(Border.BackgroundProperty, "InputBgBrush");
            wrap.SetResourceReference(Border.BorderBrushProperty, "BorderMainBrush");
            return wrap;
        }

        // Row 0: Time
        var lblTime = MakeLabel("Time");
        Grid.SetRow(lblTime, 0); Grid.SetColumn(lblTime, 0);
        var valTime = MakeValueText();
        var boxTime = MakeValueBox(valTime);
        Grid.SetRow(boxTime, 0); Grid.SetColumn(boxTime, 1);

        var lblPath = MakeLabel("Path");
        Grid.SetRow(lblPath, 2); Grid.SetColumn(lblPath, 0);
        var valFilePath = MakeValueText();
        var boxPath = MakeValueBox(valFilePath);
        Grid.SetRow(boxPath, 2); Grid.SetColumn(boxPath, 1);

        var lblLog = MakeLabel("Log");
        // The log row starts collapsed so that row 4 takes no height unless a log file is found;
        // its spacer row 5 still keeps its 8 pixels.
        lblLog.Visibility = Visibility.Collapsed;
        Grid.SetRow(lblLog, 4); Grid.SetColumn(lblLog, 0);
        var valLogPath = MakeValueText();
        var boxLog = MakeValueBox(valLogPath);
        boxLog.Visibility = Visibility.Collapsed;
        Grid.SetRow(boxLog, 4); Grid.SetColumn(boxLog, 1);

        // The icon sits in the 62-pixel label column of row 6, beside the button panel.
        var imgDecision = CreatePackagePage.NdDecisionIcon();
        Grid.SetRow(imgDecision, 6);
        Grid.SetColumn(imgDecision, 0);

        // Buttons panel
        var btnPanel = new UniformGrid { Rows = 1, Columns = 3 };
        var btnOpenFolder = new System.Windows.Controls.Button
        {
            Content = "📁 Open Path", FontSize = 11, FontWeight = FontWeights.SemiBold,
            Height = 28, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(0, 0, 4, 0),
            Style = smallBtnStyle
        };
        // This is called after Style has been assigned in the initializer, so its changes are
        // applied to a button that already carries the shared style.
        CreatePackagePage.NdApplyPrimaryLook(btnOpenFolder);
        btnOpenFolder.Click += BtnOpenFolder_Click;
        var btnOpenLog = new System.Windows.Controls.Button
        {
            Content = "📄 Open Log", FontSize = 11, FontWeight = FontWeights.SemiBold,
            Height = 28, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(4, 0, 4, 0),
            Style = smallBtnStyle, Visibility = Visibility.Collapsed
        };
        btnOpenLog.Click += BtnOpenLog_Click;
        var btnCloseDefault = new System.Windows.Controls.Button
        {
            Content = "✕ Close", FontSize = 11, FontWeight = FontWeights.SemiBold,
            Height = 28, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(4, 0, 0, 0),
            Style = smallBtnStyle, IsDefault = true
        };
        btnCloseDefault.Click += BtnClose_Click;
        btnPanel.Children.Add(btnOpenFolder);
        btnPanel.Children.Add(btnOpenLog);
        btnPanel.Children.Add(btnCloseDefault);
        Grid.SetRow(btnPanel, 6);
        Grid.SetColumn(btnPanel, 1);

        // Assemble body
        body.Children.Add(lblTime);
        body.Children.Add(boxTime);
        body.Children.Add(lblPath);
        body.Children.Add(boxPath);
        body.Children.Add(lblLog);
        body.Children.Add(boxLog);
        body.Children.Add(imgDecision);
        body.Children.Add(btnPanel);
        Grid.SetRow(body, 1);

        // ── Populate ────────────────────────────────────────────────
        var now = DateTime.Now;
        // Subtracting now from itself when startTime is default gives a zero TimeSpan.
        var elapsed = now - (startTime == default ? now : startTime);
        // The format is chosen by magnitude and whole units are truncated: 125.4 s gives 2m 5s,
        // 4.7 s gives 4s, and 0.35 s gives 350ms. Runs of an hour or more stay in minutes, so 3725
        // s gives 62m 5s.
        string durText = elapsed.TotalMinutes >= 1
            ? $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds}s"
            : elapsed.TotalSeconds >= 1
                ? $"{(int)elapsed.TotalSeconds}s"
                : $"{(int)elapsed.TotalMilliseconds}ms";
        // Only 24-hour clock times are shown, with no date, so a run that crosses midnight shows a
        // Finished time earlier than Started.
        valTime.Text = $"Started: {(startTime == default ? now : startTime):HH:mm:ss}  Finished: {now:HH:mm:ss}  Duration: {durText}";

        valFilePath.Text = fullFilePath;
        // The log path is checked once, at construction; a file deleted later still shows its row,
        // and Open Log then fails silently.
        if (!string.IsNullOrWhiteSpace(logPath) && File.Exists(logPath))
        {
            valLogPath.Text = logPath;
            boxLog.Visibility = Visibility.Visible;
            lblLog.Visibility = Visibility.Visible;
            btnOpenLog.Visibility = Visibility.Visible;
        }

        cardGrid.Children.Add(header);
        cardGrid.Children.Add(body);
        card.Child = cardGrid;
        // The window content is set only after the whole visual tree has been assembled.
        Content = card;
    }

    // ── Handlers ─────────────────────────────────────────────────

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderRequested = false;
        // Setting DialogResult closes a window opened with ShowDialog and returns false to the
        // caller; it throws if the window was opened with Show.
        DialogResult = false;
    }

    private void BtnOpenLog_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute opens the log with the application associated with its file type; any
        // launch failure is swallowed and the dialog stays open.
        try { Process.Start(new ProcessStartInfo(_logPath) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // The folder is quoted so that a path containing spaces reaches Explorer as a single
        // argument; the dialog stays open afterwards.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_folderPath}\"") { UseShellExecute = true }); }
        catch (Exception) { }
    }
}
