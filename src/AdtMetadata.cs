/*
 * Plain data holders that describe a function and its parameters, with string and list properties
 * initialized to empty values so that a newly constructed instance holds no null strings or lists.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Identity.Client;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.IO.Packaging;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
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
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Xps.Packaging;

namespace SwiftPack.Views;

// ── ADT metadata ──────────────────────────────────────────────────

public class AdtParam
{
    public string Name { get; set; } = "";
    public bool Mandatory { get; set; }
    public bool IsSwitch { get; set; }
    /// <summary>
    /// Allowed values are stored as plain strings, and the list starts empty rather than null.
    /// </summary>
    public List<string> ValidSet { get; set; } = new();
    public string Description { get; set; } = "";
    /// <summary>
    /// Type and Default are both kept as text, so any conversion of Default to the parameter's real
    /// type is left to the caller.
    /// </summary>
    public string Type { get; set; } = "";
    public string Default { get; set; } = "";
}

/// <summary>
/// Groups a name and synopsis with an ordered list of parameters, and records whether there is a
/// return value only as a flag, not as a type.
/// </summary>
public class AdtFunction
{
    public string Name { get; set; } = "";
    public string Synopsis { get; set; } = "";
    public List<AdtParam> Parameters { get; set; } = new();
    public bool HasReturnValue { get; set; }
}
