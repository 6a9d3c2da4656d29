/*
 * Builds the chrome of the page's custom dialogs, sends keyboard shortcuts in the editor trees and
 * lists to their click handlers, and adds drag-to-pan and wheel scrolling to the page's grids and
 * lists. Dialog code calls BuildNewDialogShell first to get the root grid, the two-column content
 * grid and the brushes, then fills the content grid with NdAddRow and NdAddSpacer and adds a
 * button row from NdMakeButtons. On load, the page wires the key handlers once and schedules the
 * pan setup, which attaches mouse handlers to the inner ScrollViewer of each grid or list. The
 * three pan handlers share the _panSv, _panActive, _panStart, _panLast and _panAccumY fields and
 * run in down, move, up order for one drag.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        // ─── New-dialog shell helpers ───
        private (Grid, Grid, Brush, Brush, Brush, Brush, Style) BuildNewDialogShell(Window win, string titleText)
        {
            Brush headerBorder = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? Brushes.LightGray;
            var headerBg = new SolidColorBrush(Color.FromRgb(83, 86, 99));
            Brush headerFg = Brushes.White;
            Brush closeFg = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255));

            // The window's content must already be a Border, or this cast throws; its child is
            // replaced by a two-row grid with an auto-height header row over a star-sized content
            // row.
            var outer = (Border)win.Content;
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            outer.Child = root;

            var header = new Border
            {
                Background = headerBg,
                BorderBrush = headerBorder,
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(10, 10, 0, 0),
                Padding = new Thickness(16, 6, 12, 6)
            };
            // DragMove is called from a left-button-down handler because it needs the left button
            // held while it runs.
            header.MouseLeftButtonDown += (_, _) => win.DragMove();
            Grid.SetRow(header, 0);

            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new TextBlock
            {
                Text = "🛠",
                FontSize = 14,
                Foreground = headerFg,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            var title = new TextBlock
            {
                Text = titleText,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = headerFg,
                VerticalAlignment = VerticalAlignment.Center
            };
            var close = new Button
            {
                Content = "✕",
                FontSize = 11,
                Foreground = closeFg,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 2, 6, 2)
            };
            close.Click += (_, _) => win.Close();

            Grid.SetColumn(icon, 0);
            Grid.SetColumn(title, 1);
            Grid.SetColumn(close, 2);
            headerGrid.Children.Add(icon);
            headerGrid.Children.Add(title);
            headerGrid.Children.Add(close);
            header.Child = headerGrid;
            root.Children.Add(header);

            var content = new Grid
            {
                Margin = new Thickness(8),
                Background = Brushes.Transparent
            };
            // Labels take a fixed 72-pixel first column and the value boxes take the remaining
            // width.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Horizontal scrolling is disabled so the value text blocks get a bounded width and
            // wrap instead of widening the dialog.
            var scroller = new ScrollViewer
            {
                Content = content,
                Background = Brushes.Transparent,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            Grid.SetRow(scroller, 1);
            root.Children.Add(scroller);

            // The dialog stays 80 pixels shorter than the work area but is never capped below 360.
            // Example: a work area 1040 high gives 960, and one 400 high gives 360.
            win.MaxHeight = Math.Max(360, SystemParameters.WorkArea.Height - 80);

            Brush boxBg = Application.Current.TryFindResource("WindowBgBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(255, 255, 255));
            Brush boxBdr = Application.Current.TryFindResource("BorderMainBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(221, 223, 234));
            Brush lblFg = Application.Current.TryFindResource("TextPrimaryBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(26, 29, 46));
            // lblFg and valFg come from the same resource and fallback, so labels and values share
            // a colour unless a caller passes different brushes.
            Brush valFg = Application.Current.TryFindResource("TextPrimaryBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(26, 29, 46));
            // This may be null when the resource is missing, and NdMakeButtons then assigns a null
            // Style.
            Style secondary = Application.Current.TryFindResource("SecondaryButtonStyle") as Style;

            return (root, content, boxBg, boxBdr, lblFg, valFg, secondary);
        }

        private static void NdAddRow(Grid g, int row, string label, string value, Brush lblFg, Brush boxBg, Brush boxBdr, Brush valFg, bool mono = true)
        {
            // Each call appends one row, so the row argument must equal the number of rows already
            // added, spacers included. Example: label at row 0, spacer at row 1, next label at row
            // 2.
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var labelBlock = new TextBlock
            {
                Text = label,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = lblFg,
                VerticalAlignment = VerticalAlignment.Center
            };
            var box = new Border
            {
                Background = boxBg,
                BorderBrush = boxBdr,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6, 10, 6)
            };
            box.Child = new TextBlock
            {
                Text = value,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Foreground = valFg,
                FontFamily = new FontFamily(mono ? "Consolas" : "Segoe UI")
            };
            Grid.SetRow(labelBlock, row);
            Grid.SetColumn(labelBlock, 0);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            g.Children.Add(labelBlock);
            g.Children.Add(box);
        }

        private static void NdAddSpacer(Grid g, int row, double h = 8)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(h) });
        }

        private static UniformGrid NdMakeButtons(Style sec, params (string, Action)[] buttons)
        {
            // The first button whose label contains the check mark gets the primary look; with
            // none, index 0 stays, so the first button is styled as primary.
            int primary = 0;
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i].Item1.IndexOf('✔') >= 0)
                {
                    primary = i;
                    break;
                }
            }

            // One row with one equal-width column per button; an empty array yields an empty
            // panel.
            var panel = new UniformGrid { Rows = 1, Columns = buttons.Length };
            for (int i = 0; i < buttons.Length; i++)
            {
                // Outer edges get no margin and inner edges 4 pixels, so neighbours are 8 pixels
                // apart. A single button matches i == 0 first and gets only the right margin.
                Thickness margin = i == 0
                    ? new Thickness(0, 0, 4, 0)
                    : i == buttons.Length - 1
                        ? new Thickness(4, 0, 0, 0)
                        : new Thickness(4, 0, 4, 0);
                var button = new Button
                {
                    Content = buttons[i].Item1,
                    Style = sec,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Height = 28,
                    Padding = new Thickness(6, 0, 6, 0),
                    Margin = margin
                };
                if (i == primary)
                {
                    NdApplyPrimaryLook(button);
                }
                // The action is copied into a loop-local variable so each button's Click handler
                // invokes its own action.
                Action action = buttons[i].Item2;
                button.Click += (_, _) => action();
                panel.Children.Add(button);
            }
            return panel;
        }

        private static void NdApplyPrimaryLook(Button b)
        {
            Brush bg = Application.Current.TryFindResource("DlgBtnBlueBgBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(66, 155, 245));
            Brush fg = Application.Current.TryFindResource("DlgBtnBlueFgBrush") as Brush ?? Brushes.White;
            // Without a border resource the border uses the background brush, so the edge blends
            // into the fill.
            Brush border = Application.Current.TryFindResource("DlgBtnBlueBorderBrush") as Brush ?? bg;

            b.Background = bg;
            b.Foreground = fg;
            b.BorderBrush = border;
            b.BorderThickness = new Thickness(1);
            b.Cursor = Cursors.Hand;

            // The template replaces whatever template the secondary style gave. Its Border
            // receives fixed brush values rather than template bindings, so later changes to the
            // button's Background or BorderBrush do not show.
            var template = new ControlTemplate(typeof(Button));
            var chrome = new FrameworkElementFactory(typeof(Border));
            chrome.SetValue(Border.BackgroundProperty, bg);
            chrome.SetValue(Border.BorderBrushProperty, border);
            chrome.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 0, 12, 0));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            chrome.AppendChild(presenter);
            template.VisualTree = chrome;

            // A trigger with no target name applies to the button itself, dimming it to 85%
            // opacity while hovered.
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85));
            template.Triggers.Add(hover);
            b.Template = template;
        }

        private static TextBlock NdDecisionIcon()
        {
            // A new TextBlock is returned on each call because one element can have only one
            // visual parent.
            return new TextBlock
            {
                Text = "❓",
                FontSize = 22,
                Foreground = new SolidColorBrush(Color.FromRgb(66, 155, 245)),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        // ─── Editor keyboard shortcuts ───
        private void WireEditorKeys()
        {
            // Loaded can fire again when the page re-enters the tree; the flag keeps each control
            // from getting a second PreviewKeyDown handler, which would run every shortcut twice.
            if (_keysWired) return;
            _keysWired = true;
            foreach (UIElement control in new UIElement[]
            {
                DirTree, DirFileList, RegTree, RegValueList, ScTree, FeatScTree, FeatTree, FeatCompList,
                CaList, EnvTree, SvcTree, IniTree, SrchTree, OdbcTree, DlgTree, TaskTree, CertTree,
                DrvTree, FwTree, SeqList, UpgList
            })
            {
                // Controls not yet created are skipped.
                if (control != null)
                {
                    control.PreviewKeyDown += EditorKey_Down;
                }
            }
        }

        private void EditorKey_Down(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown tunnels through the tree, so keys typed into a text box inside a tree
            // or list, such as an inline editor, reach here first; returning leaves Delete and F2
            // to the text box.
            if (e.OriginalSource is TextBoxBase) return;

            // Exact comparisons mean any extra modifier, such as Shift+Delete or Ctrl+Shift+C,
            // matches no shortcut.
            bool noModifiers = Keyboard.Modifiers == ModifierKeys.None;
            bool ctrlOnly = Keyboard.Modifiers == ModifierKeys.Control;

            // sender is the control the handler was attached to, not the item that had focus, so
            // one check covers every element inside that control.
            bool From(UIElement element) => ReferenceEquals(sender, element);
            // The key event is passed to the click handler as its RoutedEventArgs, and marking it
            // handled stops the control's own handling of the key.
            void Run(Action<object, RoutedEventArgs> handler)
            {
                handler(sender, e);
                e.Handled = true;
            }

            if (e.Key == Key.Delete & noModifiers)
            {
                if (From(DirTree)) { Run(DirDeleteFolder_Click); return; }
                if (From(DirFileList)) { Run(DirFileDelete_Click); return; }
                if (From(RegTree)) { Run(RegDeleteKey_Click); return; }
                if (From(RegValueList)) { Run(RegDeleteValue_Click); return; }
                if (From(ScTree) || From(FeatScTree)) { Run(ScDelete_Click); return; }
                if (From(FeatCompList)) { Run(CompDelete_Click); return; }
                if (From(CaList)) { Run(CaDelete_Click); return; }
                if (From(EnvTree)) { Run(EnvDelete_Click); return; }
                if (From(SvcTree)) { Run(SvcDelete_Click); return; }
                if (From(IniTree)) { Run(IniDelete_Click); return; }
                if (From(SrchTree)) { Run(SrchDelete_Click); return; }
                if (From(OdbcTree)) { Run(OdbcDelete_Click); return; }
                if (From(DlgTree)) { Run(DlgDelete_Click); return; }
                if (From(TaskTree)) { Run(TaskDelete_Click); return; }
                if (From(CertTree)) { Run(CertDelete_Click); return; }
                if (From(DrvTree)) { Run(DrvDelete_Click); return; }
                if (From(FwTree)) { Run(FwDelete_Click); return; }
                if (From(SeqList)) { Run(SeqDelete_Click); return; }
                if (From(UpgList)) { Run(UpgDelete_Click); return; }
                // Feature tree nodes can be features or components; a component is removed from
                // its feature, while any other node, or no selection, goes to the feature delete
                // handler.
                if (From(FeatTree))
                {
                    if (SelectedFeat()?.Kind == FeatNodeKind.Component)
                    {
                        Run(FeatRemoveComponent_Click);
                        return;
                    }
                    Run(FeatDelete_Click);
                }
                // A Delete from an unlisted control returns without setting Handled, so the
                // control still gets the key.
                return;
            }

            if (e.Key == Key.F2 & noModifiers)
            {
                if (From(DirTree)) { Run(DirRenameFolder_Click); return; }
                if (From(RegTree)) { Run(RegRenameKey_Click); return; }
                if (From(ScTree)) { Run(ScRename_Click); return; }
                if (From(IniTree)) { Run(IniRename_Click); return; }
                if (From(CaList)) { Run(CaRename_Click); return; }
                if (From(FeatTree))
                {
                    if (SelectedFeat()?.Kind == FeatNodeKind.Component)
                    {
                        Run(FeatRenameComponent_Click);
                        return;
                    }
                    Run(FeatRenameFeature_Click);
                }
                return;
            }

            // Copy and paste shortcuts apply only to the shortcut tree; Ctrl+C and Ctrl+V
            // elsewhere keep their default behaviour.
            if (ctrlOnly && e.Key == Key.C && From(ScTree))
            {
                Run(ScCopy_Click);
                return;
            }
            if (ctrlOnly && e.Key == Key.V && From(ScTree))
            {
                Run(ScPaste_Click);
            }
        }

        private void EditMSIPage_Loaded(object sender, RoutedEventArgs e)
        {
            WireEditorKeys();
            // Queuing at Loaded priority lets layout apply templates first, since the
            // ScrollViewers exist only inside applied templates.
            Dispatcher.BeginInvoke(new Action(SetupTouchScrolling), DispatcherPriority.Loaded);
            // The grids and lists start hidden (form view, closed bottom panel) and get their
            // ScrollViewers only when first shown, so the setup runs again whenever one appears.
            if (!_panWired)
                foreach (UIElement host in new UIElement[] { GridRows, LstTables, LstValidation, LstTransform })
                    host.IsVisibleChanged += (_, _) => Dispatcher.BeginInvoke(new Action(SetupTouchScrolling), DispatcherPriority.Loaded);
        }

        // ─── Drag-to-pan scrolling ───
        private void SetupTouchScrolling()
        {
            // Only the first ScrollViewer found under each host is set up; hosts that have none
            // yet are skipped until a later run.
            foreach (DependencyObject host in new DependencyObject[] { GridRows, LstTables, LstValidation, LstTransform })
            {
                ScrollViewer sv = FindDescendantScrollViewer(host);
                if (sv == null) continue;
                // These settings enable touch panning on both axes at one-to-one speed, with a
                // deceleration that leaves almost no inertia after release.
                sv.PanningMode = PanningMode.Both;
                sv.PanningRatio = 1;
                sv.PanningDeceleration = 0.001;
                // A viewer exists only once its control has been shown, so this setup runs again
                // later; each viewer's handlers are taken off before they are attached, so a
                // repeated setup does not double every pan step.
                sv.PreviewMouseLeftButtonDown -= OnPanDown;
                sv.PreviewMouseMove -= OnPanMove;
                sv.PreviewMouseLeftButtonUp -= OnPanUp;
                sv.PreviewMouseLeftButtonDown += OnPanDown;
                sv.PreviewMouseMove += OnPanMove;
                sv.PreviewMouseLeftButtonUp += OnPanUp;
            }
            // Setting this stops later Loaded events from adding more IsVisibleChanged handlers.
            _panWired = true;
        }

        private void OnPanDown(object sender, MouseButtonEventArgs e)
        {
            var sv = sender as ScrollViewer;
            _panSv = sv;
            // Every press resets the drag, and _panSv is set before the checks so a press on a
            // non-viewer sender clears any earlier one.
            _panActive = false;
            if (sv == null) return;

            // Walking up from the clicked element to the viewer finds scroll bars and column
            // headers; a press on either cancels panning so thumb dragging and header clicks keep
            // working.
            for (var node = e.OriginalSource as DependencyObject; node != null && node != sv; node = VisualTreeHelper.GetParent(node))
            {
                if (node is ScrollBar || node is DataGridColumnHeader)
                {
                    _panSv = null;
                    return;
                }
            }
            // The press is not marked handled, so a plain click still selects rows and items.
            _panStart = _panLast = e.GetPosition(sv);
            _panAccumY = 0;
        }

        private void OnPanMove(object sender, MouseEventArgs e)
        {
            if (_panSv == null || e.LeftButton != MouseButtonState.Pressed) return;

            Point pos = e.GetPosition(_panSv);
            if (!_panActive)
            {
                // The pointer must move 6 or more pixels on either axis before a drag becomes a
                // pan, so small jitter during a click does not scroll.
                if (Math.Abs(pos.X - _panStart.X) < 6 && Math.Abs(pos.Y - _panStart.Y) < 6) return;
                _panActive = true;
                // Capture keeps move and up events arriving after the pointer leaves the viewer,
                // and the cursor override shows the pan state across the whole application.
                _panSv.CaptureMouse();
                Mouse.OverrideCursor = Cursors.ScrollAll;
            }

            double dx = pos.X - _panLast.X;
            double dy = pos.Y - _panLast.Y;
            _panLast = pos;

            if (_panSv.ScrollableWidth > 0)
            {
                // Content follows the pointer: dragging right lowers the horizontal offset. The
                // result is clamped to 0 through ScrollableWidth, and the step is skipped when
                // nothing is wider than the view.
                _panSv.ScrollToHorizontalOffset(Math.Max(0, Math.Min(_panSv.ScrollableWidth, _panSv.HorizontalOffset - dx)));
            }

            // Vertical movement builds up and is paid out as line steps of 18 pixels each.
            // Example: 40 pixels downward gives two LineUp calls and keeps 4 for the next move;
            // upward drags scroll down the same way.
            _panAccumY += dy;
            while (_panAccumY >= 18)
            {
                _panSv.LineUp();
                _panAccumY -= 18;
            }
            while (_panAccumY <= -18)
            {
                _panSv.LineDown();
                _panAccumY += 18;
            }
            // Once panning, moves are marked handled so the list does not also run drag selection.
            e.Handled = true;
        }

        private void OnPanUp(object sender, MouseButtonEventArgs e)
        {
            // The release is swallowed only after a real pan, so a simple click's mouse-up still
            // reaches the control.
            if (_panActive)
            {
                _panSv?.ReleaseMouseCapture();
                Mouse.OverrideCursor = null;
                e.Handled = true;
            }
            // State is cleared after every release, so the next press starts a new drag.
            _panActive = false;
            _panSv = null;
        }

        private static ScrollViewer FindDescendantScrollViewer(DependencyObject root)
        {
            if (root == null) return null;
            // The search is depth-first and returns the root itself or the first viewer met.
            // Before a template is applied there are no visual children, and the result is null.
            if (root is ScrollViewer sv) return sv;
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                ScrollViewer found = FindDescendantScrollViewer(VisualTreeHelper.GetChild(root, i));
                if (found != null) return found;
            }
            return null;
        }

        private static ScrollViewer ScrollViewerUnderMouse()
        {
            var node = Mouse.DirectlyOver as DependencyObject;
            while (node != null)
            {
                if (node is ScrollViewer sv) return sv;
                // Visual and 3D elements are walked with VisualTreeHelper, which accepts only
                // those; content elements such as text runs are walked by their logical Parent
                // instead.
                if (node is Visual || node is Visual3D)
                {
                    node = VisualTreeHelper.GetParent(node);
                }
                else
                {
                    // The loop ends with null when an element has no parent of either kind.
                    node = (node as FrameworkContentElement)?.Parent ?? (node as FrameworkElement)?.Parent;
                }
            }
            return null;
        }

        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Events already handled, such as by an inner control that scrolled itself, and zero
            // deltas are left alone.
            if (e.Handled || e.Delta == 0) return;
            ScrollViewer sv = ScrollViewerUnderMouse();
            // The nearest viewer is used even if it cannot scroll vertically; the event is then
            // left unhandled so it can continue up the tree.
            if (sv == null || sv.ScrollableHeight <= 0) return;

            // One line per 40 units of delta, with at least one. Example: a standard 120 notch
            // gives three lines, and a delta of 30 gives one.
            int lines = Math.Max(1, Math.Abs(e.Delta) / 40);
            for (int i = 0; i < lines; i++)
            {
                // A positive delta means the wheel turned away from the user, which scrolls toward
                // the top.
                if (e.Delta > 0)
                    sv.LineUp();
                else
                    sv.LineDown();
            }
            // Marking the event handled stops the viewer's default wheel scrolling from moving it
            // a second time.
            e.Handled = true;
        }

        private bool ConfirmOverwrite(string path, string caption)
        {
            // A missing file needs no prompt and counts as permission to write.
            if (!File.Exists(path)) return true;
            // Only a Yes answer returns true; No or closing the box keeps the existing file.
            return MstMessage("“" + path + "” already exists.\n\nDo you want to replace it?", caption,
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }
    }
}
