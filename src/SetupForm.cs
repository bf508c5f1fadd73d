/*
 * Builds the setup window in code with fixed positions and links its controls to the installer.
 * Every edit of the folder box reruns validation, which colors the message and recomputes whether
 * the install button is enabled. The button needs a valid folder, the license box checked and no
 * install already running. The install itself runs on a worker task while the window shows a wait
 * cursor, and the outcome is reported through the status label and a message box.
 */
using System.Reflection;

namespace DradaLor;

internal sealed class SetupForm : System.Windows.Forms.Form
{
    private readonly System.Windows.Forms.TextBox _path = new();
    private readonly System.Windows.Forms.Label _validation = new();
    private readonly System.Windows.Forms.Label _status = new();
    private readonly System.Windows.Forms.CheckBox _licenseConfirmation = new();
    private readonly System.Windows.Forms.Button _install = new();
    /// <summary>
    /// True while an install runs. UpdateInstallEnabled checks it, so toggling the license box
    /// cannot re-enable the button mid-install.
    /// </summary>
    private bool _installing;

    public SetupForm()
    {
        Text = "PelneNo Companion Server Setup 2.0.18";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(720, 550);
        MinimumSize = new System.Drawing.Size(736, 589);
        BackColor = System.Drawing.Color.FromArgb(245, 247, 250);
        Font = new System.Drawing.Font("Segoe UI", 9F);
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);

        var banner = new System.Windows.Forms.PictureBox
        {
            Location = new System.Drawing.Point(24, 18),
            Size = new System.Drawing.Size(672, 92),
            BackColor = System.Drawing.Color.Black,
            SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage,
            Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right
        };
        // Null when the banner resource is missing, which leaves a black box.
        banner.Image = LoadBrandImage();
        Controls.Add(banner);

        var title = NewLabel("Server Installation", 24, 130, 672, 35, new System.Drawing.Font("Segoe UI Semibold", 18F));
        Controls.Add(title);

        var subtitle = NewLabel("Installs PelneNo Companion Version 2.0 display scripts into an existing licensed Auburn Electronics ProScore server installation.", 24, 168, 672, 48, new System.Drawing.Font("Segoe UI", 10F));
        Controls.Add(subtitle);

        var pathLabel = NewLabel("ProScore installation folder", 24, 228, 300, 24);
        Controls.Add(pathLabel);

        _path.Location = new System.Drawing.Point(24, 254);
        _path.Size = new System.Drawing.Size(552, 28);
        _path.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        // Wired before the path is filled in at the end of the constructor, so that assignment
        // triggers the first validation.
        _path.TextChanged += (_, _) => ValidateSelection();
        Controls.Add(_path);

        var browse = new System.Windows.Forms.Button
        {
            Text = "Browse…",
            Location = new System.Drawing.Point(586, 252),
            Size = new System.Drawing.Size(110, 32),
            Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right
        };
        browse.Click += (_, _) => BrowseForProScore();
        Controls.Add(browse);

        _validation.Location = new System.Drawing.Point(24, 289);
        _validation.Size = new System.Drawing.Size(672, 42);
        _validation.ForeColor = System.Drawing.Color.FromArgb(160, 45, 45);
        Controls.Add(_validation);

        var panel = new System.Windows.Forms.Panel
        {
            Location = new System.Drawing.Point(24, 338),
            Size = new System.Drawing.Size(672, 75),
            BackColor = System.Drawing.Color.FromArgb(232, 240, 251),
            BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle,
            Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right
        };
        panel.Controls.Add(NewLabel("This installer contains only PelneNo-created scripts and image assets. It does not install or modify ProScore, PlasmaGen, or NexusDB executables. An existing Live folder is backed up before PelneNo files are installed.", 12, 10, 646, 54, new System.Drawing.Font("Segoe UI", 9F)));
        Controls.Add(panel);

        _licenseConfirmation.Text = "I confirm this computer has a properly licensed ProScore installation.";
        _licenseConfirmation.Location = new System.Drawing.Point(24, 426);
        _licenseConfirmation.Size = new System.Drawing.Size(672, 28);
        _licenseConfirmation.CheckedChanged += (_, _) => UpdateInstallEnabled();
        Controls.Add(_licenseConfirmation);

        _status.Location = new System.Drawing.Point(24, 462);
        _status.Size = new System.Drawing.Size(430, 52);
        _status.Text = "Ready.";
        Controls.Add(_status);

        _install.Text = "Install PelneNo Server Files";
        _install.Location = new System.Drawing.Point(468, 462);
        _install.Size = new System.Drawing.Size(228, 40);
        // Starts disabled and is only turned on by UpdateInstallEnabled.
        _install.Enabled = false;
        _install.Anchor = System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Bottom;
        // InstallAsync catches its own exceptions, so none escape this handler.
        _install.Click += async (_, _) => await InstallAsync();
        Controls.Add(_install);

        // Detection validates candidate folders on the UI thread during construction. When nothing
        // is found, the default path is filled in and its validation message says what is missing.
        var detected = InstallerEngine.DetectProScoreRoot();
        _path.Text = detected ?? "C:\\ProScore5";
    }

    /// <summary>
    /// AutoEllipsis shortens text that overflows the fixed size with an ellipsis instead of
    /// clipping it.
    /// </summary>
    private static System.Windows.Forms.Label NewLabel(string text, int x, int y, int width, int height, System.Drawing.Font? font = null) => new()
    {
        Text = text,
        Location = new System.Drawing.Point(x, y),
        Size = new System.Drawing.Size(width, height),
        Font = font ?? new System.Drawing.Font("Segoe UI", 9F),
        AutoEllipsis = true
    };

    /// <summary>
    /// Takes the first resource whose name ends with the banner file name, case-insensitively. The
    /// decoded image is copied into a new Bitmap so the stream and the original image can be
    /// disposed here, because an image from Image.FromStream needs its stream kept open.
    /// </summary>
    private static System.Drawing.Image? LoadBrandImage()
    {
        var assembly = typeof(SetupForm).Assembly;
        var resource = assembly.GetManifestResourceNames()
            .FirstOrDefault(value => value.EndsWith("PelneNoCompanionBrandBanner.png", StringComparison.OrdinalIgnoreCase));
        if (resource is null)
        {
            return null;
        }

        using var stream = assembly.GetManifestResourceStream(resource);
        if (stream is null)
        {
            return null;
        }

        using var image = System.Drawing.Image.FromStream(stream);
        return new System.Drawing.Bitmap(image);
    }

    /// <summary>
    /// Opens at the typed folder if it exists and at the C: root otherwise. Choosing OK sets the
    /// text box, which triggers validation.
    /// </summary>
    private void BrowseForProScore()
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select the folder containing ProScore.exe",
            SelectedPath = System.IO.Directory.Exists(_path.Text) ? _path.Text : "C:\\"
        };

        if (dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
        {
            _path.Text = dialog.SelectedPath;
        }
    }

    private void ValidateSelection()
    {
        var result = InstallerEngine.ValidateProScore(_path.Text);
        _validation.Text = result.Message;
        _validation.ForeColor = result.IsValid
            ? System.Drawing.Color.FromArgb(20, 125, 65)
            : System.Drawing.Color.FromArgb(160, 45, 45);
        UpdateInstallEnabled();
    }

    private void UpdateInstallEnabled() =>
        _install.Enabled = !_installing && _licenseConfirmation.Checked
            && InstallerEngine.ValidateProScore(_path.Text).IsValid;

    /// <summary>
    /// Validates again at click time, since the folder may have changed after the button was
    /// enabled. If it no longer passes, this only refreshes the message and returns.
    /// </summary>
    private async Task InstallAsync()
    {
        var validation = InstallerEngine.ValidateProScore(_path.Text);
        if (!validation.IsValid || validation.ProScoreRoot is null)
        {
            ValidateSelection();
            return;
        }

        // The flag is set before the button is disabled, so license-box events during the run keep
        // the button off.
        _installing = true;
        _install.Enabled = false;
        _status.Text = "Installing PelneNo Companion server files…";
        UseWaitCursor = true;
        try
        {
            // Runs on a thread-pool thread to keep the window responsive. After the await the code
            // resumes on the UI thread, so the controls below can be updated directly.
            var result = await Task.Run(() => InstallerEngine.Install(validation.ProScoreRoot));
            _status.Text = result.Message;
            _status.ForeColor = System.Drawing.Color.FromArgb(20, 125, 65);
            System.Windows.Forms.MessageBox.Show(this, result.Message + Environment.NewLine + Environment.NewLine + "Next: open pelneNo Companion, select the correct server and meet, then open Control Panel from Companion.", "Installation complete", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            _status.Text = "Installation failed. No ProScore executable was modified.";
            _status.ForeColor = System.Drawing.Color.FromArgb(160, 45, 45);
            System.Windows.Forms.MessageBox.Show(this, exception.Message, "Installation failed", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
        finally
        {
            // Clears the flag before recomputing, so the button comes back if the folder and the
            // license box still qualify.
            UseWaitCursor = false;
            _installing = false;
            UpdateInstallEnabled();
        }
    }
}
