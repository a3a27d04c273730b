using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using SyreTo.Installer.Core;
using Forms = System.Windows.Forms;

namespace SyreTo.Installer.Pages;

/// <summary>
/// Wizard page that lets the user choose where SyreTo should store its
/// database, thumbnails, and face data. The chosen path is saved into
/// <see cref="InstallerSession"/>.
/// </summary>
public sealed class StorageLocationPage : WizardPageBase, IWizardPage
{
    private readonly TextBox textboxGalleryRoot;
    private readonly Label   validationLabel;

    public StorageLocationPage()
    {
         this.Dock    = DockStyle.Fill;
        
        // The padding leaves a margin around the flow panel so the heading and text do not touch
        // the wizard's frame.
        Padding = new Padding(32, 24, 32, 16);

        // ── Page heading ──────────────────────────────────────────────────────
        var heading = new Label
        {
            AutoSize = true,
            Font     = new Font("Segoe UI", 14f, FontStyle.Bold),
            Text     = "Choose a storage location",
            Margin   = new Padding(0, 0, 0, 4),
        };
        var subheading = new Label
        {
            Dock      = DockStyle.Top,
            MaximumSize = new Size(760, 0),
            AutoSize  = true,
            Text      = "SyreTo will store its database, thumbnails, and face data in the folder you choose. A location with several gigabytes of free space is recommended.",
            Font      = new Font("Segoe UI", 9.5f),
            ForeColor = SystemColors.GrayText,
            Margin    = new Padding(0, 0, 0, 20),
        };

        // ── Path row (label + textbox + Browse button) ────────────────────────
        var pathLabel = new Label
        {
            AutoSize = true,
            Font     = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Text     = "Gallery storage folder",
            Margin   = new Padding(0, 0, 0, 4),
        };

        textboxGalleryRoot = new TextBox
        {
            Font     = new Font("Segoe UI", 9.5f),
            Text     = InstallerSession.GalleryRootPath,
            Dock     = DockStyle.Fill,
            TabIndex = 0,
        };
        // Typing clears any earlier error straight away, so a stale message never sits beside a
        // path the user has since changed.
        textboxGalleryRoot.TextChanged += (s, e) => ClearValidation();

        var buttonBrowse = new Button
        {
            Text      = "Browse…",
            Font      = new Font("Segoe UI", 9.5f),
            AutoSize  = true,
            MinimumSize = new Size(80, 0),
            Padding   = new Padding(6, 0, 6, 0),
            FlatStyle = FlatStyle.System,
            TabIndex  = 1,
        };
        buttonBrowse.Click += ButtonBrowse_Click;

        var pathRow = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount    = 1,
            AutoSize    = true,
            Dock        = DockStyle.Top,
            Margin      = new Padding(0, 0, 0, 4),
        };
        // The textbox column takes all the spare width and the button column only what the button
        // needs, so a long path widens the textbox, not the button.
        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        pathRow.Controls.Add(textboxGalleryRoot, 0, 0);
        pathRow.Controls.Add(buttonBrowse,       1, 0);

        // ── Inline validation message (hidden until needed) ───────────────────
        validationLabel = new Label
        {
            AutoSize   = true,
            ForeColor  = Color.Firebrick,
            Font       = new Font("Segoe UI", 9f),
            Text       = string.Empty,
            Visible    = false,
            Margin     = new Padding(0, 2, 0, 0),
        };

        // ── Helper note ───────────────────────────────────────────────────────
        var helpNote = new Label
        {
            AutoSize  = true,
            Font      = new Font("Segoe UI", 9f),
            ForeColor = SystemColors.GrayText,
            Text      = "The installer will create this folder if it does not already exist.",
            Margin    = new Padding(0, 12, 0, 0),
        };

        // ── Layout panel ──────────────────────────────────────────────────────
        var panel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock          = DockStyle.Top,
            WrapContents  = false,
            Padding       = new Padding(0),
        };

        // The flow panel is top-down, so this order of adds is the order on screen; the validation
        // label sits just under the path row.
        panel.Controls.Add(heading);
        panel.Controls.Add(subheading);
        panel.Controls.Add(pathLabel);
        panel.Controls.Add(pathRow);
        panel.Controls.Add(validationLabel);
        panel.Controls.Add(helpNote);

        Controls.Add(panel);
    }

    // ── IWizardPage ───────────────────────────────────────────────────────────

    public Forms.UserControl Control => this;

    /// <summary>
    /// Next is only allowed to advance through OnNextAsync, which may still return false and keep
    /// the user on this page.
    /// </summary>
    public PageButtonConfig ButtonConfig => new PageButtonConfig(true, true, false, "Next");

    public Task OnEnterAsync()
    {
        InstallerLogger.Info("Entered StorageLocationPage.");
        // The textbox is reloaded from the session on each entry, so an edit that was never
        // validated is dropped when the user leaves and comes back.
        textboxGalleryRoot.Text = InstallerSession.GalleryRootPath;
        ClearValidation();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Validates the entered path and saves it to the session.
    /// Returns true to advance; false to stay and show an error.
    /// </summary>
    public Task<bool> OnNextAsync()
    {
        // Leading and trailing spaces are cut before any check, so the stored path never starts or
        // ends with whitespace.
        string? raw = textboxGalleryRoot.Text.Trim();

        if (string.IsNullOrWhiteSpace(raw))
        {
            ShowValidation("Please enter or choose a gallery storage folder.");
            return Task.FromResult(false);
        }

        try
        {
            // A relative path is refused because it would resolve against the installer's working
            // directory rather than a fixed place.
            if (!Path.IsPathRooted(raw))
            {
                ShowValidation("Please enter a full path, e.g. C:\\SyreTo.");
                return Task.FromResult(false);
            }

            // Reject paths containing invalid characters.
            var invalidChars = Path.GetInvalidPathChars();
            // Only characters illegal anywhere in a path are checked here; the folder is neither
            // created nor tested for write access at this point.
            if (raw.IndexOfAny(invalidChars) >= 0)
            {
                ShowValidation("The path contains invalid characters. Please choose a different location.");
                return Task.FromResult(false);
            }
        }
        catch
        {
            // Any exception from the path checks is shown as a general message rather than allowed
            // to escape the wizard.
            ShowValidation("The path you entered is not valid.");
            return Task.FromResult(false);
        }

        // The session is updated only after every check passes, so a rejected value never replaces
        // the last good path.
        InstallerSession.GalleryRootPath = raw;
        InstallerLogger.Info($"Gallery root selected: {raw}");
        ClearValidation();
        return Task.FromResult(true);
    }

    // ── Event handlers ────────────────────────────────────────────────────────

    private void ButtonBrowse_Click(object? sender, EventArgs e)
    {
        try
        {
            using var dialog = new FolderBrowserDialog
            {
                Description             = "Select the gallery storage folder",
#if NET
                UseDescriptionForTitle  = true,
#endif
                SelectedPath            = Directory.Exists(textboxGalleryRoot.Text.Trim())
                                            ? textboxGalleryRoot.Text.Trim()
                                            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };

            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                textboxGalleryRoot.Text = dialog.SelectedPath;
                ClearValidation();
            }
        }
        catch (Exception ex)
        {
            // A failed dialog is logged and the page stays as it was, so the typed path is not
            // lost.
            InstallerLogger.Error("StorageLocationPage: Browse dialog failed", ex);
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private void ShowValidation(string message)
    {
        validationLabel.Text    = message;
        validationLabel.Visible = true;
    }

    private void ClearValidation()
    {
        validationLabel.Text    = string.Empty;
        validationLabel.Visible = false;
    }
}
