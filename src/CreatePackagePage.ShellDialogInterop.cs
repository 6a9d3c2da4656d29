/*
 * Declares the result enums for the Builder Script menu prompts and the COM interop needed to
 * drive the Windows shell's common file open dialog from WPF. FileOpenDialogClass maps to the
 * shell's dialog object. A caller creates it, casts it to IFileDialog, and configures it through
 * methods such as SetOptions, SetTitle and SetFolder. It then calls Show with an owner window
 * handle and, on success, reads the chosen item with GetResult and turns that IShellItem into a
 * string with GetDisplayName. Both interfaces use the IUnknown layout, so their methods are called
 * by slot position rather than by name.
 */
using Microsoft.Win32;
using System;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    public partial class CreatePackagePage : System.Windows.Controls.Page
    {
        // ─────────────────────────────────────────────────────────────
        // Builder Script menu helpers
        // ─────────────────────────────────────────────────────────────

        public enum SaveChangesResult { Save, Discard, Cancel }

        private enum FileActionResult { Yes, No, Cancel }

        /// <summary>
        /// COM calls these methods by vtable slot, so they must stay in exactly this order. Show
        /// comes first because it is the only method IFileDialog inherits from IModalWindow.
        /// Inserting, removing or reordering a line would make every later call reach the wrong
        /// native method.
        /// </summary>
        [System.Runtime.InteropServices.ComImport]
        [System.Runtime.InteropServices.Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
        [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            /// <summary>
            /// PreserveSig returns the raw HRESULT instead of throwing, so a cancelled dialog comes
            /// back as a nonzero value to check rather than a COMException; the other methods,
            /// lacking it, throw on any failure HRESULT.
            /// </summary>
            [System.Runtime.InteropServices.PreserveSig] int Show(nint hwndOwner);
            void SetFileTypes(uint c, nint r); void SetFileTypeIndex(uint i); void GetFileTypeIndex(out uint p);
            void Advise(nint p, out uint c); void Unadvise(uint c);
            void SetOptions(uint f); void GetOptions(out uint f);
            void SetDefaultFolder([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] IShellItem p);
            void SetFolder([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] IShellItem p);
            void GetFolder([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] out IShellItem p);
            void GetCurrentSelection([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] out IShellItem p);
            void SetFileName([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string n);
            void GetFileName([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] out string n);
            void SetTitle([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string t);
            void SetOkButtonLabel([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string t);
            void SetFileNameLabel([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string t);
            void GetResult([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] out IShellItem p);
            void AddPlace([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] IShellItem p, int f);
            void SetDefaultExtension([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string e);
            void Close([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Error)] int hr);
            void SetClientGuid(ref Guid g); void ClearClientData(); void SetFilter(nint f);
        }

        [System.Runtime.InteropServices.ComImport]
        [System.Runtime.InteropServices.Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
        [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(nint p, ref Guid b, ref Guid r, out nint v);
            void GetParent(out IShellItem p);
            /// <summary>
            /// The uint selects which form of the name is returned, such as a parsing name or a
            /// file system path, and the result is marshalled back from a wide-character string.
            /// </summary>
            void GetDisplayName(uint s, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] out string n);
            void GetAttributes(uint m, out uint a); void Compare(IShellItem p, uint h, out int o);
        }

        /// <summary>The shell's file open dialog (CLSID_FileOpenDialog), created and cast to IFileDialog.</summary>
        [System.Runtime.InteropServices.ComImport]
        [System.Runtime.InteropServices.Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
        private class FileOpenDialogClass { }

    }
}
