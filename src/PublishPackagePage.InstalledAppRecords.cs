/*
 * Declares two private positional records nested in the publish page, each only carrying values
 * set at construction, with no logic of their own.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using SwiftPack.Models;

namespace SwiftPack.Views
{
    public partial class PublishPackagePage : Page
    {
        /// <summary>
        /// Two instances compare equal only when all seven members match; Is32Bit is the only
        /// non-string member.
        /// </summary>
        private record InstalledAppInfo(
                    string RegKeyPath,
                    string InstallLocation,
                    string DisplayVersion,
                    string MainExePath,
                    string MainExeName,
                    string MainExeVersion,
                    bool Is32Bit);





        /// <summary>
        /// All seven members are strings set through the constructor, and nothing here checks them
        /// for null or empty values.
        /// </summary>
        private record IntunewinMeta(
          string Name, string Publisher, string Version,
          string MsiProductCode, string InstallFolder, string MainExe,
          string RegistryKeyPath);
    }
}
