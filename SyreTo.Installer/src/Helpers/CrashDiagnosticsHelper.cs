/*
 * Finds crash logs in the app folder that were written within a recent time window and, if there
 * are any, shows a modal WinForms dialog with a diagnostic report. CheckAndPrompt filters and
 * sorts the log files, then hands them to ShowCrashDialog. BuildDialog builds the report text once
 * with BuildCombinedReportText. That one string fills the text box, is copied to the clipboard and
 * is written into the zip by CreateDiagnosticZip, so all three always match. Errors in scanning,
 * zipping and opening the mail client are logged through InstallerLogger rather than passed back
 * to the installer.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using SyreTo.Installer.Core;

namespace SyreTo.Installer.Helpers;

/// <summary>
/// Checks for crash logs written by the app when it fails to start.
/// If crash logs are found (within a 30 second window of the launch), a dialog
/// is shown with a pre-formatted diagnostic report the user can copy/paste
/// into an email to support.
/// </summary>
internal static class CrashDiagnosticsHelper
{
    /// <summary>
    /// Shown in the dialog text and used as the mailto recipient.
    /// </summary>
    private const string SupportEmail   = "support@vendor.example";
    /// <summary>
    /// Inserted into the mailto query exactly as written, with no URL encoding, so it must not
    /// contain spaces or URI-reserved characters.
    /// </summary>
    private const string SupportSubject = "error-on-first-launch";

    /// <summary>
    /// Scans the app folder for crash logs written within the last
    /// <paramref name="windowSeconds"/> seconds and shows the diagnostic
    /// dialog if any are found.  Returns immediately if none are found.
    /// </summary>
    public static void CheckAndPrompt(string appFolderPath, int windowSeconds = 30)
    {
        // Any IO or UI failure anywhere in the scan and dialog ends in the catch below and is only
        // logged, so a broken crash check cannot stop the installer.
        try
        {
            if (!Directory.Exists(appFolderPath))
                return;

            // For example, a call at 12:00:30 UTC with windowSeconds 30 gives a cutoff of
            // 12:00:00, so a log last written at 11:59:59 is ignored. A window of zero only
            // matches files stamped at or after now.
            var cutoff = DateTime.UtcNow.AddSeconds(-windowSeconds);

            var crashLogs = Directory.GetFiles(appFolderPath, "Crash_*.log")
                .Where(f =>
                {
                    // Each file is checked in its own try, so a file that disappears between
                    // listing and stat counts as not recent instead of aborting the whole scan.
                    try { return File.GetLastWriteTimeUtc(f) >= cutoff; }
                    catch { return false; }
                })
                .OrderBy(f => f)
                .ToArray();

            // No recent logs means no dialog and nothing is logged.
            if (crashLogs.Length == 0)
                return;

            InstallerLogger.Info($"CrashDiagnosticsHelper: {crashLogs.Length} crash log(s) detected after first launch.");
            ShowCrashDialog(crashLogs, appFolderPath);
        }
        catch (Exception ex)
        {
            InstallerLogger.Error("CrashDiagnosticsHelper.CheckAndPrompt failed", ex);
        }
    }

    // -------------------------------------------------------------------------
    // Dialog
    // -------------------------------------------------------------------------

    private static void ShowCrashDialog(string[] crashLogs, string appFolderPath)
    {
        // ShowDialog blocks until the user closes the form. The using then disposes the form and
        // every child control.
        using var form = BuildDialog(crashLogs, appFolderPath);
        form.ShowDialog();
    }

    /// <summary>
    /// The caller owns and disposes the returned form. reportText is captured by the copy and zip
    /// handlers, so they use exactly the text shown in the box.
    /// </summary>
    private static System.Windows.Forms.Form BuildDialog(string[] crashLogs, string appFolderPath)
    {
        // Read the text content to populate the selectable TextBox
        var reportText = BuildCombinedReportText(crashLogs, appFolderPath);

        var form = new System.Windows.Forms.Form
        {
            Text            = "SyreTo — Launch Error Detected",
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
            StartPosition   = System.Windows.Forms.FormStartPosition.CenterScreen,
            ClientSize      = new System.Drawing.Size(660, 600),
            MinimumSize     = new System.Drawing.Size(560, 460),
            MaximizeBox     = true,
            MinimizeBox     = false,
            ShowInTaskbar   = true,
        };

        try
        {
            // Uses the running executable's associated icon; if extraction fails, the form keeps
            // its default icon.
            form.Icon = System.Drawing.Icon.ExtractAssociatedIcon(
                System.Windows.Forms.Application.ExecutablePath);
        }
        catch { }

        // ── Root layout ──────────────────────────────────────────────────────
        var root = new System.Windows.Forms.TableLayoutPanel
        {
            Dock    = System.Windows.Forms.DockStyle.Fill,
            ColumnCount = 1,
            RowCount    = 5,
            Padding     = new System.Windows.Forms.Padding(16),
        };
        // The RowStyles order must match the row indices used in root.Controls.Add further down:
        // heading 0, label 1, report box 2, button rows 3 and 4.
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize)); // heading
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize)); // instruction
        // The only Percent row, so the report box takes all height left after the auto-sized rows
        // and grows when the dialog is resized.
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f)); // report box
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize)); // buttons
        // Row 4 holds actionsRow, which contains the zip, email and close buttons.
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize)); // close button

        // ── Heading ──────────────────────────────────────────────────────────
        var headerPanel = new System.Windows.Forms.Panel
        {
            Dock     = System.Windows.Forms.DockStyle.Fill,
            AutoSize = true,
            Margin   = new System.Windows.Forms.Padding(0, 0, 0, 10),
        };

        // App icon (logo6.png) next to the warning title
        var headerLogo = new System.Windows.Forms.PictureBox
        {
            Image    = System.Drawing.SystemIcons.Warning.ToBitmap(),
            SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage,
            Size     = new System.Drawing.Size(40, 40),
            Location = new System.Drawing.Point(0, 4),
        };
        // The warning bitmap stays unless AssetHelper returns a non-empty path to a file that
        // exists; any load error keeps the warning icon.
        try
        {
            var logoPath = AssetHelper.FindAsset("logo6.png", "logo_text.png", "logo_with_text.png");
            if (!string.IsNullOrEmpty(logoPath) && File.Exists(logoPath))
                headerLogo.Image = System.Drawing.Image.FromFile(logoPath);
        }
        catch { }

        // X offset 52 leaves room for the 40 px logo at x 0 plus a 12 px gap.
        var heading = new System.Windows.Forms.Label
        {
            Text      = "SyreTo could not start correctly",
            Font      = new System.Drawing.Font("Segoe UI", 11f, System.Drawing.FontStyle.Bold),
            AutoSize  = true,
            Location  = new System.Drawing.Point(52, 0),
        };

        // The wording follows the count: 1 log gives "1 crash report was", and 3 logs give "3
        // crash reports were". Y 28 places it below the heading.
        var subHeading = new System.Windows.Forms.Label
        {
            Text = $"{crashLogs.Length} crash report{(crashLogs.Length > 1 ? "s were" : " was")} recorded when the app launched.\r\n" +
                   $"This is usually caused by a missing system component or a configuration issue.\r\n\r\n" +
                   $"Please email the report below to {SupportEmail} — attach the diagnostic zip or\r\n" +
                   $"paste the text directly. We'll get back to you as soon as possible.",
            AutoSize = true,
            Location = new System.Drawing.Point(52, 28),
        };

        headerPanel.Controls.Add(headerLogo);
        headerPanel.Controls.Add(heading);
        headerPanel.Controls.Add(subHeading);
        // The children are placed at fixed coordinates, so the panel height is set by hand:
        // heading height plus sub-heading height plus 40 px for the top offset and spacing.
        headerPanel.Height = heading.PreferredHeight + subHeading.PreferredHeight + 40;

        // ── Report label ─────────────────────────────────────────────────────
        var reportLabel = new System.Windows.Forms.Label
        {
            Text     = "Crash report (copy and paste this into your email):",
            Font     = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold),
            AutoSize = true,
            Margin   = new System.Windows.Forms.Padding(0, 0, 0, 4),
        };

        // ── Selectable report TextBox ─────────────────────────────────────────
        var reportBox = new System.Windows.Forms.TextBox
        {
            Multiline  = true,
            ReadOnly   = true,
            ScrollBars = System.Windows.Forms.ScrollBars.Both,
            WordWrap   = false,
            Dock       = System.Windows.Forms.DockStyle.Fill,
            Font       = new System.Drawing.Font("Consolas", 8.5f),
            BackColor  = System.Drawing.SystemColors.Window,
            Text       = reportText,
        };

        // ── Copy + buttons row ────────────────────────────────────────────────
        var buttonsRow = new System.Windows.Forms.FlowLayoutPanel
        {
            FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
            AutoSize      = true,
            Margin        = new System.Windows.Forms.Padding(0, 6, 0, 0),
            WrapContents  = false,
        };

        var btnCopyReport = new System.Windows.Forms.Button
        {
            Text     = "Copy report to clipboard",
            AutoSize = true,
        };
        // Copies the same reportText shown in the box; a clipboard failure is swallowed and the
        // button text does not change.
        btnCopyReport.Click += (_, _) =>
        {
            try
            {
                System.Windows.Forms.Clipboard.SetText(reportText);
                // Briefly reflect success in the button label.
                btnCopyReport.Text = "✓ Copied!";
                // The continuation runs on a thread-pool thread, so the label reset goes through
                // form.Invoke back to the UI thread. The inner catch absorbs the error thrown if
                // the dialog was already closed and disposed within the 2 seconds.
                System.Threading.Tasks.Task.Delay(2000)
                    .ContinueWith(_ => { try { form.Invoke(() => btnCopyReport.Text = "Copy report to clipboard"); } catch { } });
            }
            catch { }
        };

        var hintLabel = new System.Windows.Forms.Label
        {
            Text      = $"  Send to: {SupportEmail}",
            ForeColor = System.Drawing.SystemColors.GrayText,
            Font      = new System.Drawing.Font("Segoe UI", 8.5f),
            AutoSize  = true,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
        };

        buttonsRow.Controls.Add(btnCopyReport);
        buttonsRow.Controls.Add(hintLabel);

        // ── Diagnostic zip + actions row ──────────────────────────────────────
        var actionsRow = new System.Windows.Forms.FlowLayoutPanel
        {
            FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
            AutoSize      = true,
            Margin        = new System.Windows.Forms.Padding(0, 10, 0, 0),
            WrapContents  = false,
        };

        var btnZip = new System.Windows.Forms.Button
        {
            Text     = "Save diagnostic zip to Desktop",
            AutoSize = true,
            Margin   = new System.Windows.Forms.Padding(0, 0, 8, 0),
        };
        // CreateDiagnosticZip returns null on any failure, which selects the warning branch;
        // success offers to open the mail client through a Yes/No box.
        btnZip.Click += (_, _) =>
        {
            var zipPath = CreateDiagnosticZip(crashLogs, appFolderPath, reportText);
            if (!string.IsNullOrEmpty(zipPath))
            {
                var msg = $"Diagnostic zip saved to:\r\n{zipPath}\r\n\r\n" +
                          "Would you like to open the email client now?";
                var result = System.Windows.Forms.MessageBox.Show(
                    form, msg, "Zip saved",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Information);
                if (result == System.Windows.Forms.DialogResult.Yes)
                    OpenSupportEmail();
            }
            else
            {
                System.Windows.Forms.MessageBox.Show(
                    form,
                    "Could not create the diagnostic zip.\r\nPlease copy the report text and paste it into your email instead.",
                    "Error",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
            }
        };

        var btnEmail = new System.Windows.Forms.Button
        {
            Text     = "Open email client",
            AutoSize = true,
            Margin   = new System.Windows.Forms.Padding(0, 0, 8, 0),
        };
        // Opens the mail client with only the address and subject filled in; the zip is not
        // attached by this call.
        btnEmail.Click += (_, _) => OpenSupportEmail();

        var btnClose = new System.Windows.Forms.Button
        {
            Text     = "Close",
            AutoSize = true,
        };
        // Close only — do NOT launch the app again.
        btnClose.Click += (_, _) => form.Close();
        // Setting CancelButton makes Escape trigger the Close button.
        form.CancelButton = btnClose;

        actionsRow.Controls.Add(btnZip);
        actionsRow.Controls.Add(btnEmail);
        actionsRow.Controls.Add(btnClose);

        // ── Assemble ──────────────────────────────────────────────────────────
        root.Controls.Add(headerPanel, 0, 0);
        // Each control goes into column 0 at the row index whose RowStyle was added above in the
        // same order.
        root.Controls.Add(reportLabel, 0, 1);
        root.Controls.Add(reportBox,   0, 2);
        root.Controls.Add(buttonsRow,  0, 3);
        root.Controls.Add(actionsRow,  0, 4);

        form.Controls.Add(root);
        return form;
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    /// <summary>
    /// Builds a single string of all crash logs and recent app logs,
    /// suitable for copying into a clipboard.
    /// </summary>
    private static string BuildCombinedReportText(string[] crashLogs, string appFolderPath)
    {
        // The report is built in this order: a header with UTC time and runtime info, each crash
        // log in full, up to 3 newest app logs (last 100 lines each), the installer log (last 60
        // lines), then a footer. An unreadable crash or app log becomes an inline marker instead
        // of dropping its section.
        var sb = new System.Text.StringBuilder();

        sb.AppendLine("════════════════════════════════════════════════════════════");
        sb.AppendLine("  SyreTo — Crash Diagnostic Report");
        // The report uses UTC here, while the zip file name uses local time.
        sb.AppendLine($"  Generated : {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
        sb.AppendLine($"  OS        : {System.Runtime.InteropServices.RuntimeInformation.OSDescription}");
        sb.AppendLine($"  .NET      : {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}");
        sb.AppendLine($"  Arch      : {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}");
        sb.AppendLine($"  AppFolder : {appFolderPath}");
        sb.AppendLine("════════════════════════════════════════════════════════════");
        sb.AppendLine();

        // Crash logs
        foreach (var crashLog in crashLogs)
        {
            sb.AppendLine($"── {Path.GetFileName(crashLog)} ──────────────────────────────────────");
            // The whole crash log is included, not cut down; a read error writes the exception
            // message in its place so the other logs still appear.
            try { sb.AppendLine(File.ReadAllText(crashLog)); }
            catch (Exception ex) { sb.AppendLine($"[could not read file: {ex.Message}]"); }
            sb.AppendLine();
        }

        // Most recent app log(s)
        var logDir = Path.Combine("C:\\SyreTo", "Logs");
        // App logs are read from a fixed absolute folder, not from appFolderPath.
        if (Directory.Exists(logDir))
        {
            // Newest first by UTC last-write time, keeping at most 3; CreateDiagnosticZip picks
            // files the same way.
            var recentLogs = Directory.GetFiles(logDir, "SyreTo_App_*.log")
                .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
                .Take(3)
                .ToArray();

            foreach (var appLog in recentLogs)
            {
                sb.AppendLine($"── app log: {Path.GetFileName(appLog)} (last 100 lines) ──────────");
                try
                {
                    var lines = File.ReadAllLines(appLog);
                    int start = Math.Max(0, lines.Length - 100);
                    if (start > 0) sb.AppendLine($"[... {start} earlier lines omitted ...]");
                    foreach (var line in lines.Skip(start))
                        sb.AppendLine(line);
                }
                catch (Exception ex) { sb.AppendLine($"[could not read file: {ex.Message}]"); }
                sb.AppendLine();
            }
        }

        // Installer log
        try
        {
            // Unlike the sections above, a failure here drops the installer section silently
            // through the empty catch, with no inline marker.
            var installerLog = InstallerLogger.LogFilePath;
            if (File.Exists(installerLog))
            {
                sb.AppendLine("── installer log (last 60 lines) ───────────────────────────");
                var lines = File.ReadAllLines(installerLog);
                // Same trimming as the app logs but keeps 60 lines: 45 lines are kept whole, and
                // 200 lines give start 140 with a marker.
                int start = Math.Max(0, lines.Length - 60);
                if (start > 0) sb.AppendLine($"[... {start} earlier lines omitted ...]");
                foreach (var line in lines.Skip(start))
                    sb.AppendLine(line);
                sb.AppendLine();
            }
        }
        catch { }

        sb.AppendLine("════════════════════════════════════════════════════════════");
        sb.AppendLine("  End of report");
        sb.AppendLine("════════════════════════════════════════════════════════════");

        return sb.ToString();
    }

    /// <summary>
    /// Creates a ZIP file on the Desktop containing all crash logs,
    /// recent app logs, installer logs, and a combined_report.txt.
    /// The filename is SyreTo_Diagnostics_{timestamp}.zip.
    /// Returns the zip path on success, or null on failure.
    /// </summary>
    private static string? CreateDiagnosticZip(string[] crashLogs, string appFolderPath, string reportText)
    {
        try
        {
            // The name has one-second resolution. A second save within the same second targets an
            // existing file, which ZipFile.Open in Create mode refuses; that exception leads to
            // the null return and the "could not create" message.
            var timestamp  = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var zipName    = $"SyreTo_Diagnostics_{timestamp}.zip";
            var desktop    = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var zipPath    = Path.Combine(desktop, zipName);

            // Disposing the archive when the method exits writes the zip's central directory; the
            // file is incomplete until then.
            using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);

            // 1. combined_report.txt  (same text the user sees in the dialog)
            var reportEntry = archive.CreateEntry("combined_report.txt");
            // The writer, and with it the entry stream, is closed before the next entry is added,
            // because a zip in Create mode allows only one open entry at a time.
            using (var writer = new StreamWriter(reportEntry.Open(), System.Text.Encoding.UTF8))
                writer.Write(reportText);

            // 2. All crash logs
            foreach (var cl in crashLogs)
            {
                // If any crash log can no longer be read, CreateEntryFromFile throws, the whole
                // zip attempt fails, and the method returns null.
                ZipFileExtensions.CreateEntryFromFile(archive, cl, $"crash_logs/{Path.GetFileName(cl)}");
            }

            // 3. Installer log
            var installerLog = InstallerLogger.LogFilePath;
            // The installer log goes at the zip root, with an installer_ prefix on its file name.
            if (File.Exists(installerLog))
                ZipFileExtensions.CreateEntryFromFile(archive, installerLog, $"installer_{Path.GetFileName(installerLog)}");

            // 4. Recent app logs (up to 3)
            var logDir = Path.Combine("C:\\SyreTo", "Logs");
            // Uses the same selection as the report: up to the 3 most recently written app logs
            // from the fixed log folder.
            if (Directory.Exists(logDir))
            {
                var recentLogs = Directory.GetFiles(logDir, "SyreTo_App_*.log")
                    .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
                    .Take(3);
                foreach (var al in recentLogs)
                    ZipFileExtensions.CreateEntryFromFile(archive, al, $"app_logs/{Path.GetFileName(al)}");
            }

            InstallerLogger.Info($"CrashDiagnosticsHelper: created diagnostic zip at {zipPath}");
            return zipPath;
        }
        catch (Exception ex)
        {
            InstallerLogger.Error("CrashDiagnosticsHelper.CreateDiagnosticZip failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Opens the user's default email client pre-filled with the support address
    /// and an informative subject line.
    /// </summary>
    private static void OpenSupportEmail()
    {
        try
        {
            var mailtoUri = $"mailto:{SupportEmail}?subject={SupportSubject}";
            // UseShellExecute must be true because a mailto URI is not an executable; the shell
            // passes it to whichever handler is registered for mailto.
            Process.Start(new ProcessStartInfo(mailtoUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            InstallerLogger.Error("CrashDiagnosticsHelper: failed to open email client", ex);
        }
    }
}
