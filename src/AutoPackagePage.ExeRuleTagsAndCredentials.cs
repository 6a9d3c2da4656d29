/*
 * Works out a packaging rule's name comment and uninstall command for an executable, and also
 * reads a stored Windows credential and looks up theme brushes. BuildRuleTags first tries
 * LookupInstalledByExe with the exe path and a fallback name. If that lookup gives no usable
 * entry, it falls back to the exe's version resource and then to the values typed in the UI.
 * MailCredentialManager reads a generic credential through advapi32 and frees the native buffer
 * once its fields are copied.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Path = System.IO.Path;

namespace SwiftPack.Views
{
    public partial class AutoPackagePage : Page
    {
        // Builds the "# vendor name version" comment line and the registry uninstall command
        // on the fly based on actual installed info
        internal static (string NameComment, string UninstallCommand) BuildRuleTags(string exePath, string uiName, string uiVendor, string uiVer)
        {
            // The fallback name is taken from the UI name, then the vendor, then the file name.
            // For example, "C:\tools\setup.exe" with a blank name and vendor gives "setup".
            string fallbackName = !string.IsNullOrWhiteSpace(uiName) ? uiName
                                : !string.IsNullOrWhiteSpace(uiVendor) ? uiVendor
                                : Path.GetFileNameWithoutExtension(exePath);

            var installed = LookupInstalledByExe(exePath, fallbackName);

            // An installed entry is used only when it has a display name. Otherwise the code falls
            // through to file metadata, and the uninstall command comes back empty.
            if (installed is not null && !string.IsNullOrWhiteSpace(installed.DisplayName))
            {
                // Blank parts are dropped so the tag has no doubled spaces. For example, publisher
                // "P", name "N" and a null version give "    # P N".
                var nameParts = new[] { installed.Publisher, installed.DisplayName, installed.DisplayVersion }
                    .Where(p => !string.IsNullOrWhiteSpace(p));
                var nameTag = "    # " + string.Join(" ", nameParts);

                // The quiet uninstall string is preferred. When it is blank, UninstallString is
                // returned as is, even if that is also blank.
                string uninstallCommand = !string.IsNullOrWhiteSpace(installed.QuietUninstallString)
                    ? installed.QuietUninstallString
                    : installed.UninstallString;

                return (nameTag, uninstallCommand);
            }

            string publisher = "", product = "", version = "";
            // If the file is missing, metadata reading is skipped and only the UI values feed the
            // tag.
            if (File.Exists(exePath))
            {
                try
                {
                    var fvi = FileVersionInfo.GetVersionInfo(exePath);
                    publisher = fvi.CompanyName?.Trim() ?? "";
                    product = fvi.ProductName?.Trim() ?? "";
                    // FileVersion is used only when ProductVersion is null, not when it is an
                    // empty string.
                    version = (fvi.ProductVersion ?? fvi.FileVersion)?.Trim() ?? "";
                }
                catch { }
            }

            // File metadata wins over the UI values, one field at a time.
            string uiVendorFinal = !string.IsNullOrWhiteSpace(publisher) ? publisher : uiVendor;
            string uiNameFinal = !string.IsNullOrWhiteSpace(product) ? product : uiName;
            string uiVerFinal = !string.IsNullOrWhiteSpace(version) ? version : uiVer;

            var parts = new[] { uiVendorFinal, uiNameFinal, uiVerFinal }
                        .Where(p => !string.IsNullOrWhiteSpace(p));

            // If all three values are blank, the tag falls back to the file name with its
            // extension.
            var nameTag2 = parts.Any()
                ? "    # " + string.Join(" ", parts)
                : "    # " + Path.GetFileName(exePath);

            return (nameTag2, "");
        }


        private record ExeInstalledInfo(
            string DisplayName,
            string Publisher,
            string DisplayVersion,
            string InstallLocation,
            string MainExePath,
            string MainExeVersion,
            string UninstallString,
            string QuietUninstallString,
            string RegKeyPath,
            bool Is32Bit);
        private static class MailCredentialManager
        {
            /// <summary>
            /// The sequential Unicode layout lets PtrToStructure map the native record that
            /// CredReadW returns.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private struct CREDENTIAL
            {
                public uint Flags;
                public uint Type;
                public string TargetName;
                public string Comment;
                public FILETIME LastWritten;
                public uint CredentialBlobSize;
                public IntPtr CredentialBlob;
                public uint Persist;
                public uint AttributeCount;
                public IntPtr Attributes;
                public string TargetAlias;
                public string UserName;
            }

            [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

            [DllImport("advapi32.dll", EntryPoint = "CredFree")]
            private static extern void CredFree(IntPtr buffer);

            public static Credential? ReadCredential(string target)
            {
                try
                {
                    // Type 1 asks for a generic credential. A false return, meaning not found or
                    // an error, gives null.
                    if (!CredRead(target, 1, 0, out IntPtr ptr))
                        return null;

                    try
                    {
                        var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
                        // CredentialBlobSize counts bytes, so halving it gives UTF-16 characters.
                        // For example, 16 bytes gives an 8-character password.
                        var password = cred.CredentialBlobSize > 0
                            ? Marshal.PtrToStringUni(cred.CredentialBlob, (int)(cred.CredentialBlobSize / 2)) ?? ""
                            : "";
                        return new Credential(cred.UserName ?? "", password);
                    }
                    finally
                    {
                        // The native buffer is freed only after the user name and password have
                        // been copied into managed strings.
                        CredFree(ptr);
                    }
                }
                catch
                {
                    // Any exception gives null, so a caller cannot tell a failure from a missing
                    // credential.
                    return null;
                }
            }
            public record Credential(string UserName, string Password);
        }

        internal static Brush GetBrush(string key)
        {
            // TryFindResource returns null for an unknown key, and gray is used instead.
            return (Brush)Application.Current.TryFindResource(key) ?? Brushes.Gray;
        }

        internal static Brush GetDisabledBrush(string key)
        {
            // This looks up the key the same way as GetBrush, with gray as the fallback.
            return (Brush)Application.Current.TryFindResource(key) ?? Brushes.Gray;
        }
    }
}
