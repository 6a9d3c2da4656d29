using System.Windows;
using System.Windows.Input;

namespace SwiftPack.Services;

/// <summary>
/// Wait cursor for app-wide work that spans several steps. Begin/End calls nest; the cursor
/// returns to normal when the last tracked piece of work ends.
/// </summary>
public static class AppWorkingUiHelper
{
    private static int _depth;

    public static void BeginTrackedAppWork()
    {
        if (_depth++ == 0) Mouse.OverrideCursor = Cursors.Wait;
    }

    public static void EndTrackedAppWork()
    {
        if (_depth > 0 && --_depth == 0) Mouse.OverrideCursor = null;
    }

    /// <summary>Drops any wait cursor, app-wide and on <paramref name="window"/>.</summary>
    public static void RestoreNormalCursor(Window? window)
    {
        _depth = 0;
        Mouse.OverrideCursor = null;
        if (window != null) window.Cursor = null;
    }
}
