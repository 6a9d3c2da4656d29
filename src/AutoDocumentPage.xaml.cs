using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views;

/// <summary>
/// Wizard step for auto-populating the package Document: two read-only
/// tables, Package Details and Intune Details, which are filled in from the
/// coordinator's model and from the log paths Execute tracks, never by hand.
/// Once a log path is known and the template's <c>Yes</c>/<c>No</c> flags
/// (<c>CopytxtToDocuments</c>/<c>CopydocxToDocuments</c>) allow it, the
/// .txt and/or .docx document is written into the package's Documents folder.
/// </summary>
public partial class AutoDocumentPage : Page
{
    /// <summary>
    /// Null until the first Populate; every later sync writes log paths back into this same
    /// instance.
    /// </summary>
    private DocumentModel? _model;

    /// <summary>Plain data the coordinator hands this page, so the two tables
    /// can be filled by name.</summary>
    public class DocumentModel
    {
        public string PackageName = "";
        public string DisplayName = "";
        public string Publisher = "";
        public string Version = "";
        public string SourceLocation = "";       // full path to the source installer/msix the package was built from
        public string PackageLocation = "";      // the generated package folder itself (folder holding Documents/)
        /// <summary>
        /// Not shown in either table and not written to any document.
        /// </summary>
        public string ShortcutPath = "";         // installed .lnk path if a shortcut is configured, empty otherwise
        public string InstallLocation = "";      // default/expected install folder per Execute
        public string InstallLogPath = "";       // full path Execute wrote (or will write) the install log to
        public string UninstallLogPath = "";     // full path Execute wrote (or will write) the uninstall log to

        public string IntuneName = "";
        public string IntunePublisher = "";
        public string IntuneDescription = "";
        public string IntuneCategory = "";
        public string InstallCommand = "";
        public string UninstallCommand = "";
        public string InstallBehavior = "";
        public string DetectionRule = "";
        public string Dependencies = "";
        public string Supersedence = "";
        public string Assignments = "";
        public string AppOwnerEmail = "";
        /// <summary>
        /// Not shown in either table and not written to any document.
        /// </summary>
        public string UatUsers = "";
        /// <summary>Rows beyond the two tables (the Document page's other fields), written as a third table when any.</summary>
        public List<(string label, string value)> MoreRows = new();
    }

    public AutoDocumentPage()
    {
        InitializeComponent();
        // This is a static event, so the subscription holds a reference to the page for as long as
        // the application runs.
        AutoExecutePage.DeployCompleted += OnAutoDeployCompleted;
    }

    /// <summary>
    /// Fills both tables from the coordinator-supplied model, then overlays
    /// anything Execute has already produced this session (AutoExecutePage's
    /// tracked log paths) which may post-date the model.
    /// </summary>
    public void Populate(DocumentModel m)
    {
        // A null model leaves both tables and the stored model exactly as they were.
        if (m == null) return;
        _model = m;

        SetText(DocPkgName, m.PackageName);
        SetText(DocDisplayName, m.DisplayName);
        SetText(DocPkgPublisher, m.Publisher);
        SetText(DocPkgVersion, m.Version);
        SetText(DocSourceLocation, m.SourceLocation);
        SetText(DocPackageLocation, m.PackageLocation);
        SetText(DocInstallLocation, m.InstallLocation);
        SetText(DocInstallLog, m.InstallLogPath);
        SetText(DocUninstallLog, m.UninstallLogPath);

        SetText(DocIntuneName, m.IntuneName);
        SetText(DocIntunePublisher, m.IntunePublisher);
        SetText(DocIntuneDescription, m.IntuneDescription);
        SetText(DocIntuneCategory, m.IntuneCategory);
        SetText(DocInstallCommand, m.InstallCommand);
        SetText(DocUninstallCommand, m.UninstallCommand);
        SetText(DocInstallBehavior, m.InstallBehavior);
        SetText(DocDetectionRule, m.DetectionRule);
        SetText(DocDependencies, m.Dependencies);
        SetText(DocSupersedence, m.Supersedence);
        SetText(DocAssignments, m.Assignments);
        SetText(DocAppOwnerEmail, m.AppOwnerEmail);

        if (TxtDocStatus != null)
            TxtDocStatus.Text = string.IsNullOrWhiteSpace(m.PackageName)
                ? ""
                : "Auto-populated";

        // This runs after the fields are filled, so a tracked log path shows at once and documents
        // may be written during Populate itself.
        TrySyncFromExecute(refreshUi: true);
    }

    /// <summary>Empties both tables and the status text.</summary>
    public void Clear()
    {
        // Populate has already cleared the status for the blank name, but TrySyncFromExecute
        // returns early on an empty PackageLocation, so this only makes sure it stays blank.
        Populate(new DocumentModel());
        if (TxtDocStatus != null) TxtDocStatus.Text = "";
    }

    private void OnAutoDeployCompleted(string deployMode, bool success, string logInPackage, string psadtLog, string scriptDir)
    {
        // Event handlers may not arrive on the UI thread.
        Dispatcher.BeginInvoke(new Action(() => TrySyncFromExecute(refreshUi: true)));
    }

    /// <summary>
    /// Pulls whatever Execute has produced since the model was last filled -
    /// currently just the two real log paths, which do not exist at
    /// package-staging time. Only populates an empty field, so a path the
    /// coordinator already supplied wins over a possibly-stale tracked one.
    /// Afterwards writes the enabled document files into the package's
    /// Documents folder.
    /// </summary>
    private void TrySyncFromExecute(bool refreshUi)
    {
        try
        {
            var m = _model;
            if (m == null) return;

            // Trailing separators are trimmed so GetFileName yields the folder name; for example
            // "D:\Pkgs\App_1.0\" gives "App_1.0".
            var pkg = (m.PackageLocation ?? "").TrimEnd('\\', '/');
            // With no package folder there is no way to tell which tracked paths belong here and
            // nowhere to write.
            if (pkg.Length == 0) return;

            var pkgName = Path.GetFileName(pkg);
            bool changed = false;

            // The tracked log paths are session-wide statics, so a model for
            // one package must never be handed a path a different package's
            // Execute run generated. Only a path that demonstrably belongs to
            // this package counts: either it sits underneath this package
            // folder, or its filename starts with this package's name.
            string tracked = AutoExecutePage.LastAutoInstallLogPath;
            // Paths the coordinator supplied are never overwritten; only empty ones are filled
            // from the tracked values.
            if (string.IsNullOrWhiteSpace(m.InstallLogPath) && IsForThisPackage(tracked, pkg, pkgName))
            {
                m.InstallLogPath = tracked;
                changed = true;
            }
            tracked = AutoExecutePage.LastAutoUninstallLogPath;
            if (string.IsNullOrWhiteSpace(m.UninstallLogPath) && IsForThisPackage(tracked, pkg, pkgName))
            {
                m.UninstallLogPath = tracked;
                changed = true;
            }

            // Only the two log rows are refreshed; the other cells already match the model.
            if (changed && refreshUi)
            {
                if (DocInstallLog != null) DocInstallLog.Text = m.InstallLogPath;
                if (DocUninstallLog != null) DocUninstallLog.Text = m.UninstallLogPath;
            }

            // Only auto-write the documents once there is something real to
            // put in them.
            if (string.IsNullOrWhiteSpace(m.InstallLogPath) &&
                string.IsNullOrWhiteSpace(m.UninstallLogPath)) return;

            // The Documents folder is created on demand, but the package folder itself is never
            // created here.
            if (!Directory.Exists(pkg)) return;

            var (wantTxt, wantDocx) = ReadDocumentFlags();
            // Both flags default to off when no template is found, so by default nothing is
            // written.
            if (!wantTxt && !wantDocx) return;

            // The log sink is a no-op, so the status line is the only place a failure shows up.
            var created = GenerateDocuments(m, Path.Combine(pkg, "Documents"), wantTxt, wantDocx, s => { });

            if (TxtDocStatus != null)
                TxtDocStatus.Text = created.Count > 0
                    ? "Auto-populated · wrote " + string.Join(", ", created.Select(p => Path.GetFileName(p)))
                    : "Auto-populated · document write FAILED (see debug log)";
        }
        catch (Exception)
        {
            // A failed document step must never disturb the page or a
            // successful deploy.
        }
    }

    /// <summary>
    /// Reads the two <c>Yes</c>/<c>No</c> gates from the shipped
    /// AutoPackage.json template: first next to the application, then in the
    /// default install folder.
    /// </summary>
    private static (bool wantTxt, bool wantDocx) ReadDocumentFlags()
    {
        // The first existing file that parses wins; a later candidate is read only if an earlier
        // one is missing or throws.
        string[] candidates =
        {
            Path.Combine(AppContext.BaseDirectory, "Templates", "AutoPackage.json"),
            @"C:\Program Files\Solvelix\SwiftPack Studio\Templates\AutoPackage.json",
        };
        foreach (var path in candidates)
        {
            try
            {
                if (!File.Exists(path)) continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(path),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                // A flag is on only when it is the string "Yes" in any case; true, 1 or "Y" count
                // as off.
                bool GetYes(string key) =>
                    doc.RootElement.TryGetProperty(key, out var e) &&
                    e.ValueKind == JsonValueKind.String &&
                    string.Equals(e.GetString(), "Yes", StringComparison.OrdinalIgnoreCase);
                return (GetYes("CopytxtToDocuments"), GetYes("CopydocxToDocuments"));
            }
            catch (Exception)
            {
                // Unreadable template - try the next path.
            }
        }
        return (false, false);
    }

    /// <summary>Field name/value rows for the Package Details table.</summary>
    private static List<(string label, string value)> PackageRows(DocumentModel m) => new()
    {
        ("Package Name", m.PackageName),
        ("Display Name", m.DisplayName),
        ("Publisher", m.Publisher),
        ("Version", m.Version),
        ("Source Location", m.SourceLocation),
        ("Package Location", m.PackageLocation),
        ("Install Location", m.InstallLocation),
        ("Install log path", m.InstallLogPath),
        ("Uninstall log path", m.UninstallLogPath),
    };

    /// <summary>Field name/value rows for the Intune Details table.</summary>
    private static List<(string label, string value)> IntuneRows(DocumentModel m) => new()
    {
        ("Name", m.IntuneName),
        ("Publisher", m.IntunePublisher),
        ("Description", m.IntuneDescription),
        ("Category", m.IntuneCategory),
        ("Install command", m.InstallCommand),
        ("Uninstall command", m.UninstallCommand),
        ("Install Behaviour", m.InstallBehavior),
        ("Detection Rule", m.DetectionRule),
        ("Dependencies", m.Dependencies),
        ("Supersedence", m.Supersedence),
        ("Assignments", m.Assignments),
        ("App Owner email", m.AppOwnerEmail),
    };

    #region Disk writers

    /// <summary>Renders the document as plain text, with the same rows the
    /// .docx gets.</summary>
    public static string BuildPlainText(DocumentModel m)
    {
        var sb = new StringBuilder();
        string rule = new string('=', 80);
        string dash = new string('-', 72);
        sb.AppendLine(rule);
        sb.AppendLine("              PACKAGE DELIVERY DOCUMENT");
        sb.AppendLine($"     {m.DisplayName} {m.Version}  |  {m.Publisher}");
        sb.AppendLine($"     Generated: {DateTime.Now:yyyy-MM-dd HH:mm}  |  Created by: N/A");
        sb.AppendLine(rule);
        sb.AppendLine();

        void Table(string hdr, List<(string label, string value)> rows)
        {
            sb.AppendLine(dash);
            sb.AppendLine(hdr);
            sb.AppendLine(dash);
            foreach (var (label, value) in rows)
            {
                // Multi-line values keep a line per row: CRLF and bare CR become LF, and
                // continuation lines are indented 32 spaces so they line up under the value after
                // the 30-wide label and ": ".
                var lines = (value ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                sb.AppendLine($"{label,-30}: {lines[0]}");
                for (int i = 1; i < lines.Length; i++)
                    sb.AppendLine(new string(' ', 32) + lines[i]);
            }
            sb.AppendLine();
        }

        Table("PACKAGE DETAILS", PackageRows(m));
        Table("INTUNE DETAILS", IntuneRows(m));
        if (m.MoreRows.Count > 0) Table("OTHER DETAILS", m.MoreRows);
        return sb.ToString();
    }

    /// <summary>
    /// Writes &lt;package name&gt;.txt and/or &lt;package name&gt;.docx into
    /// <paramref name="documentsFolder"/>, creating it if needed, and returns
    /// the paths written. Failures are reported through <paramref name="log"/>
    /// and never thrown.
    /// </summary>
    public static List<string> GenerateDocuments(DocumentModel m, string documentsFolder, bool wantTxt, bool wantDocx, Action<string>? log = null)
    {
        void Log(string s)
        {
            try { log?.Invoke(s); } catch { }
        }

        var created = new List<string>();
        // A null model yields an empty list rather than an exception, which keeps the no-throw
        // promise.
        if (m == null) return created;

        try
        {
            if (!Directory.Exists(documentsFolder)) Directory.CreateDirectory(documentsFolder);
        }
        catch (Exception ex)
        {
            Log($"[Document] Could not create folder '{documentsFolder}': {ex.Message}");
            return created;
        }

        // Without a configured package name, the file is named after the
        // package folder that holds the Documents folder.
        if (string.IsNullOrWhiteSpace(m.PackageName))
        {
            try
            {
                // The trailing separator is trimmed first so GetDirectoryName returns the package
                // folder; for example "D:\Pkgs\App\Documents\" gives "App".
                var folderName = Path.GetFileName(Path.GetDirectoryName(documentsFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? "");
                // This writes the derived name back into the caller's model, so later renders and
                // the .docx title use it too.
                if (!string.IsNullOrWhiteSpace(folderName)) m.PackageName = folderName;
            }
            catch { }
        }

        // The name goes into the file name without any cleanup, so characters that are invalid in
        // a file name make the write throw and only that file is skipped.
        string pkgName = string.IsNullOrWhiteSpace(m.PackageName) ? "Package" : m.PackageName;

        if (wantTxt)
        {
            try
            {
                var txtPath = Path.Combine(documentsFolder, pkgName + ".txt");
                // Written as UTF-8 without a byte-order mark; an existing file of the same name is
                // replaced.
                File.WriteAllText(txtPath, BuildPlainText(m), new UTF8Encoding(false));
                created.Add(txtPath);
                Log($"[Document] Wrote {txtPath}");
            }
            catch (Exception ex) { Log($"[Document] .txt failed: {ex.Message}"); }
        }
        if (wantDocx)
        {
            try
            {
                var docxPath = Path.Combine(documentsFolder, pkgName + ".docx");
                WriteDocx(m, docxPath);
                created.Add(docxPath);
                Log($"[Document] Wrote {docxPath}");
            }
            catch (Exception ex) { Log($"[Document] .docx failed: {ex.Message}"); }
        }
        return created;
    }

    /// <summary>Writes a minimal WordprocessingML package: a title, the
    /// generation time and the detail tables.</summary>
    private static void WriteDocx(DocumentModel m, string path)
    {
        // If the delete fails, Package.Open with FileMode.Create still tries to truncate the file
        // and throws if it is locked, and the caller logs that.
        if (File.Exists(path))
        {
            try { File.Delete(path); } catch { }
        }

        using var package = Package.Open(path, FileMode.Create, FileAccess.ReadWrite);
        var partUri = new Uri("/word/document.xml", UriKind.Relative);
        var part = package.CreatePart(partUri, "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml");
        package.CreateRelationship(partUri, TargetMode.Internal,
            "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument", "rId1");

        var body = new StringBuilder();
        body.Append(DocxParagraph("Package Document - " + m.PackageName, true, 30));
        body.Append(DocxParagraph($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}", false, 18));
        body.Append(DocxParagraph("", false, 22));
        body.Append(DocxParagraph("Package Details", true, 26));
        body.Append(DocxTable(PackageRows(m)));
        body.Append(DocxParagraph("", false, 22));
        body.Append(DocxParagraph("Intune Details", true, 26));
        body.Append(DocxTable(IntuneRows(m)));
        if (m.MoreRows.Count > 0)
        {
            body.Append(DocxParagraph("", false, 22));
            body.Append(DocxParagraph("Other Details", true, 26));
            body.Append(DocxTable(m.MoreRows));
        }

        // The closing w:sectPr gives the document default section settings after the last table.
        string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                     "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" +
                     body +
                     "<w:sectPr/></w:body></w:document>";

        // Both usings dispose in reverse order, so the part stream is flushed before the package
        // is closed and saved.
        using var stream = part.GetStream(FileMode.Create, FileAccess.Write);
        byte[] bytes = new UTF8Encoding(false).GetBytes(xml);
        stream.Write(bytes, 0, bytes.Length);
    }
    #endregion

    /// <summary>Sets a table cell's text, treating a null value as empty.</summary>
    internal static void SetText(TextBox? textBox, string? value)
    {
        if (textBox != null) textBox.Text = value ?? "";
    }

    #region Small text helpers

    private static bool IsForThisPackage(string? p, string pkg, string pkgName)
    {
        // The path prefix is checked with a trailing backslash, so "D:\Pkgs\App" does not match
        // "D:\Pkgs\App2\…"; a file name prefix needs the "_" separator for the same reason.
        return !string.IsNullOrWhiteSpace(p) && (
            p.StartsWith(pkg + "\\", StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileName(p)!.StartsWith(pkgName + "_", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Drops characters XML cannot carry (keeping valid surrogate
    /// pairs) and escapes the rest for element text.</summary>
    internal static string XmlEscape(string? s)
    {
        s ??= "";
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // Only a complete surrogate pair is kept; a lone high or low surrogate is dropped
            // because it falls outside both allowed ranges.
            if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                sb.Append(c);
                sb.Append(s[i + 1]);
                i++;
            }
            else if (c == '\t' || c == '\n' || c == '\r' ||
                     (c >= ' ' && c <= '\uD7FF') || (c >= '\uE000' && c <= '\uFFFD'))
            {
                sb.Append(c);
            }
        }
        // Escaping comes after filtering, so the escape step only ever sees characters that are
        // legal in XML.
        return System.Security.SecurityElement.Escape(sb.ToString()) ?? "";
    }

    internal static string DocxParagraph(string text, bool bold = false, int sizeHalfPt = 22)
    {
        // Font size is given in half-points, so 22 means 11 pt and 30 means 15 pt; the same run
        // properties also go on the paragraph mark.
        string runProps = $"<w:rPr>{(bold ? "<w:b/>" : "")}<w:sz w:val=\"{sizeHalfPt}\"/></w:rPr>";
        return $"<w:p><w:pPr>{runProps}</w:pPr><w:r>{runProps}<w:t xml:space=\"preserve\">{XmlEscape(text)}</w:t></w:r></w:p>";
    }

    internal static string DocxRow(string label, string value)
    {
        // Widths are in twentieths of a point: 3200 + 6300 = 9500, which matches the table width
        // set in DocxTable.
        return "<w:tr>" + DocxCell(label, true, "3200") + DocxCell(value, false, "6300") + "</w:tr>";
    }

    internal static string DocxCell(string t, bool bold, string width)
    {
        // Every line becomes its own w:t, joined by w:br, because a newline inside w:t does not
        // show as a line break in Word.
        var lines = (t ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var text = new StringBuilder();
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0) text.Append("<w:br/>");
            text.Append($"<w:t xml:space=\"preserve\">{XmlEscape(lines[i])}</w:t>");
        }
        return $"<w:tc><w:tcPr><w:tcW w:w=\"{width}\" w:type=\"dxa\"/></w:tcPr>" +
               $"<w:p><w:r><w:rPr>{(bold ? "<w:b/>" : "")}<w:sz w:val=\"20\"/></w:rPr>{text}</w:r></w:p></w:tc>";
    }

    internal static string DocxTable(IEnumerable<(string label, string value)> rows)
    {
        var sb = new StringBuilder();
        sb.Append("<w:tbl><w:tblPr><w:tblW w:w=\"9500\" w:type=\"dxa\"/><w:tblBorders>" +
                  "<w:top w:val=\"single\" w:sz=\"4\" w:color=\"CCCCCC\"/>" +
                  "<w:left w:val=\"single\" w:sz=\"4\" w:color=\"CCCCCC\"/>" +
                  "<w:bottom w:val=\"single\" w:sz=\"4\" w:color=\"CCCCCC\"/>" +
                  "<w:right w:val=\"single\" w:sz=\"4\" w:color=\"CCCCCC\"/>" +
                  "<w:insideH w:val=\"single\" w:sz=\"4\" w:color=\"CCCCCC\"/>" +
                  "<w:insideV w:val=\"single\" w:sz=\"4\" w:color=\"CCCCCC\"/>" +
                  "</w:tblBorders></w:tblPr>");
        foreach (var (label, value) in rows)
            sb.Append(DocxRow(label, value));
        sb.Append("</w:tbl>");
        return sb.ToString();
    }
    #endregion
}
