using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SwiftPack.Views;

/// <summary>
/// Static state keyed by Button, so every call must run on the UI thread that owns the buttons.
/// </summary>
internal static class AutoViewLock
{
    /// <summary>
    /// Opacity used for every greyed state, and restored by Unhighlight even if the button was
    /// fully opaque before Highlight.
    /// </summary>
    public const double GreyedOpacity = 0.55;

    // Shared accent colours for the "current" highlight.
    private static readonly Brush AccentFill = new SolidColorBrush(Color.FromRgb(0x2D, 0x7D, 0xF6));
    private static readonly Brush AccentText = Brushes.White;

    // Saved look of each highlighted button, so the "current" highlight can be
    // reverted to exactly its original colours.
    private sealed class SavedLook
    {
        public Brush? Background;
        public Brush? Foreground;
        public FontWeight Weight;
        public bool HasBackground;
        public bool HasForeground;
    }

    /// <summary>
    /// Holds only buttons currently highlighted; an entry is removed on Unhighlight, so a button
    /// highlighted and never unhighlighted stays referenced here.
    /// </summary>
    private static readonly Dictionary<Button, SavedLook> _saved =
        new Dictionary<Button, SavedLook>();

    private static readonly Brush NeutralFill =
        new SolidColorBrush(Color.FromRgb(0x9A, 0xA0, 0xA6));

    // Grey and non-interactive, but explicitly enabled.
    public static void GreyKeepEnabled(Button? b)
    {
        if (b is null) return;
        // Unlike GreyLookOnly, this also re-enables the button, so it keeps its normal enabled
        // template instead of the disabled one, while hit-testing and focus stay off.
        b.IsEnabled = true;
        b.Opacity = GreyedOpacity;
        b.IsHitTestVisible = false;
        b.Focusable = false;
        b.Cursor = System.Windows.Input.Cursors.Arrow;
    }

    /// <summary>
    /// Changes only the look and interactivity; IsEnabled keeps whatever value it had.
    /// </summary>
    public static void GreyLookOnly(Button? b)
    {
        if (b is null) return;
        b.Opacity = GreyedOpacity;
        b.IsHitTestVisible = false;
        b.Focusable = false;
        b.Cursor = System.Windows.Input.Cursors.Arrow;
    }

    // Gives the button the app's one neutral grey fill with white text.
    public static void NeutralizeFill(Button? b)
    {
        if (b is null) return;
        b.Background = NeutralFill;
        b.Foreground = Brushes.White;
    }

    // Copies a source button's fill, foreground and border onto the target.
    // The target's Content is not touched, so each button keeps its own label.
    public static void MatchFill(Button? target, Button? source)
    {
        // If either button is null nothing is copied.
        if (target is null || source is null) return;
        target.Background  = source.Background;
        target.Foreground  = source.Foreground;
        target.BorderBrush = source.BorderBrush;
    }

    public static void Hide(UIElement? e) { if (e != null) e.Visibility = Visibility.Collapsed; }

    // "Current" highlight: accent fill + white bold text, saving the button's
    // own colours first so Unhighlight can restore them exactly (clearing the
    // local value if the button had none).
    public static void Highlight(Button? b)
    {
        if (b is null) return;
        // Save only on the first Highlight, so a repeated call does not overwrite the original
        // look with the accent colours.
        if (!_saved.ContainsKey(b))
        {
            // ReadLocalValue == UnsetValue means the button takes its fill/
            // foreground from its style. On revert the value is cleared back
            // to inheriting instead of being frozen as a local value.
            _saved[b] = new SavedLook
            {
                Background    = b.Background,
                Foreground    = b.Foreground,
                Weight        = b.FontWeight,
                HasBackground = !ReferenceEquals(b.ReadLocalValue(Control.BackgroundProperty), DependencyProperty.UnsetValue),
                HasForeground = !ReferenceEquals(b.ReadLocalValue(Control.ForegroundProperty), DependencyProperty.UnsetValue),
            };
        }
        b.Background = AccentFill;
        b.Foreground = AccentText;
        b.FontWeight = FontWeights.Bold;
        // Forces full opacity so a greyed button stands out when it becomes current.
        b.Opacity = 1.0;
    }

    public static void Unhighlight(Button? b)
    {
        if (b is null) return;
        // A button never highlighted keeps its colours and weight; only its opacity changes.
        if (_saved.TryGetValue(b, out var saved))
        {
            if (saved.HasBackground) b.Background = saved.Background;
            else b.ClearValue(Control.BackgroundProperty);
            if (saved.HasForeground) b.Foreground = saved.Foreground;
            else b.ClearValue(Control.ForegroundProperty);
            b.FontWeight = saved.Weight;
            _saved.Remove(b);
        }
        // Always ends greyed, whatever the opacity was before.
        b.Opacity = GreyedOpacity;
    }

    public static void UnhighlightAll(params Button?[] buttons)
    {
        foreach (var b in buttons) Unhighlight(b);
    }

    // One walk over the logical and visual tree: text boxes go read-only and
    // the other input controls become non-interactive. Buttons are left to
    // each call site.
    public static void LockInputs(DependencyObject? root)
    {
        if (root is null) return;
        foreach (var n in Walk(root))
        {
            // Skipped first because CheckBox, RadioButton and ToggleButton derive from ButtonBase,
            // not Button, so they still reach the switch below.
            if (n is Button) continue;
            switch (n)
            {
                case TextBox tb:
                    tb.IsReadOnly = true;
                    tb.IsReadOnlyCaretVisible = false;
                    tb.Focusable = false;
                    break;
                case PasswordBox pb:
                    pb.IsHitTestVisible = false;
                    pb.Focusable = false;
                    break;
                case ComboBox cb:
                    cb.IsHitTestVisible = false;
                    cb.Focusable = false;
                    break;
                // Must stay above the ToggleButton case, since CheckBox and RadioButton derive
                // from ToggleButton and the first matching case wins.
                case CheckBox cb:
                    cb.IsHitTestVisible = false;
                    cb.Focusable = false;
                    break;
                case RadioButton rb:
                    rb.IsHitTestVisible = false;
                    rb.Focusable = false;
                    break;
                // Catches any ToggleButton not matched above, including template parts met during
                // the walk.
                case System.Windows.Controls.Primitives.ToggleButton te:
                    te.IsHitTestVisible = false;
                    te.Focusable = false;
                    break;
                case Slider s:
                    s.IsHitTestVisible = false;
                    s.Focusable = false;
                    break;
                case ListBox lb:
                    lb.IsHitTestVisible = false;
                    lb.Focusable = false;
                    break;
            }
        }
    }

    /// <summary>
    /// Depth-first walk with an explicit stack, so deep trees cannot overflow the call stack. Nodes
    /// reached through both trees are yielded again.
    /// </summary>
    private static IEnumerable<DependencyObject> Walk(DependencyObject root)
    {
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            yield return node;
            foreach (var child in LogicalTreeHelper.GetChildren(node))
                if (child is DependencyObject dob) stack.Push(dob);
            // Also descend the visual tree: template parts (such as a
            // ComboBox's inner TextBox) are only reachable there. Visiting a
            // node twice is harmless.
            if (node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D)
            {
                int count = 0;
                // A failing child count is treated as zero children, so the walk continues past
                // that node.
                try { count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); } catch { count = 0; }
                for (int i = 0; i < count; i++)
                    stack.Push(System.Windows.Media.VisualTreeHelper.GetChild(node, i));
            }
        }
    }
}
