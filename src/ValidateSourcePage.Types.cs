using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace SwiftPack.Views
{
    /// <summary>One Application-log event raised during the capture (Events tab).</summary>
    public class EventLogRow
    {
        public string Level   { get; set; } = "";
        public string Logged  { get; set; } = "";
        public string Source  { get; set; } = "";
        public string EventId { get; set; } = "";
        public string Message { get; set; } = "";
    }

    /// <summary>Win32 SHFILEINFO, as SnapItem's private copy lays it out.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct SHFILEINFO_VS
    {
        public IntPtr hIcon; public int iIcon; public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]  public string szTypeName;
    }

    /// <summary>The shell's IShellLinkW, declared up to the slot the page calls (GetIconLocation).</summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    internal interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
    }

    /// <summary>The shell's ShellLink coclass (CLSID_ShellLink).</summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    internal class ShellLink { }

    /// <summary>Resource lookup for the code-built Source Validation dialogs; null when the key is absent.</summary>
    internal static class SourceValidationResources
    {
        internal static T Find<T>(string key) where T : class
            => Application.Current?.TryFindResource(key) as T;
    }

    public partial class ValidateSourcePage
    {
        // ThemedMsg.Warning in the code-built dialogs is the page's VsStyledMessage with the warning icon.
        private ThemedMsgBox ThemedMsg => new(this);

        private readonly struct ThemedMsgBox
        {
            private readonly ValidateSourcePage _page;
            internal ThemedMsgBox(ValidateSourcePage page) => _page = page;
            internal void Warning(string message, string title, Window owner)
                => _page.VsStyledMessage(owner, title, message, "⚠️");
        }
    }
}

namespace SwiftPack.CoreLib
{
    internal static class MsiSanitizeCore
    {
        /// <summary>
        /// True for a registry path under the product's own Uninstall key (the installed MSI writes
        /// its own Add/Remove entry). Both names are compared as lowercase letters and digits;
        /// either containing the other counts, and an empty name never matches.
        /// </summary>
        internal static bool SkipOwnArpRegistry(string path, string ownAppNorm)
        {
            int idx = (path ?? "").IndexOf("\\Uninstall\\", StringComparison.OrdinalIgnoreCase);
            if (idx < 0 || string.IsNullOrEmpty(ownAppNorm))
                return false;
            string keyName = new string(path.Substring(idx + "\\Uninstall\\".Length)
                .Split('\\')[0].ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            return keyName.Length > 0 && (keyName.Contains(ownAppNorm) || ownAppNorm.Contains(keyName));
        }
    }
}
