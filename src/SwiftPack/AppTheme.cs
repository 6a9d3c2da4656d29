/*
 * Defines the two selectable application themes, Light and Dark.
 */
namespace SwiftPack
{
    public enum AppTheme { Light, Dark }
}
