/*
 * A first-run form that ends in one of three ways. Install/Update runs Installer.Install with the
 * two checkbox choices, shows a summary, launches the installed executable and closes with OK.
 * "Run without installing" sets RunPortable and closes with Ignore. Quit closes with Cancel. The
 * caller tells these apart by DialogResult together with RunPortable. Installer state (plugins
 * present, Resolume running, already installed) is read once while the controls are built, so the
 * texts reflect the moment the dialog opened.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace TouchBridge;

/// <summary>
/// First-run installer screen. Runs before the main window, so it has to
/// stand on its own: it owns its message loop only until the user chooses.
/// </summary>
public sealed class SetupDialog : Form
{
    /// <summary>
    /// Set only by the portable button, which also sets DialogResult.Ignore.
    /// </summary>
    public bool RunPortable { get; private set; }

    private readonly CheckBox _plugins = new();
    private readonly CheckBox _startup = new();
    private readonly Label _status = new();
    private readonly Button _install = new();
    private readonly Button _cancel = new();

    private static readonly Color Background = Color.FromArgb(16, 18, 24);
    private static readonly Color Panel = Color.FromArgb(24, 27, 35);
    private static readonly Color Accent = Color.FromArgb(120, 195, 255);
    private static readonly Color Muted = Color.FromArgb(150, 160, 175);

    public SetupDialog()
    {
        Text = "TouchBridge Setup";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(560, 420);
        BackColor = Background;
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 9f);
        Icon = Branding.AppIcon;

        BuildHeader();
        BuildOptions();
        BuildButtons();
    }

    private void BuildHeader()
    {
        Controls.Add(new PictureBox
        {
            Image = Branding.Logo,
            SizeMode = PictureBoxSizeMode.Zoom,
            Location = new Point(28, 26),
            Size = new Size(96, 96),
            BackColor = Color.Transparent,
        });

        Controls.Add(new Label
        {
            Text = "Interactive Resolume",
            Font = new Font("Segoe UI", 19f, FontStyle.Bold),
            ForeColor = Accent,
            Location = new Point(146, 30),
            AutoSize = true,
            BackColor = Color.Transparent,
        });
        Controls.Add(new Label
        {
            Text = "TouchBridge " + Branding.Version + "  +  Touch Zone plugins",
            ForeColor = Muted,
            Location = new Point(149, 68),
            AutoSize = true,
            BackColor = Color.Transparent,
        });
        Controls.Add(new Label
        {
            Text = "by Alex Morgan",
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Location = new Point(149, 94),
            AutoSize = true,
            BackColor = Color.Transparent,
        });
    }

    private void BuildOptions()
    {
        // Child coordinates below are relative to this panel. BackColor here refers to the static
        // Panel colour field.
        var panel = new Panel { Location = new Point(28, 144), Size = new Size(504, 150), BackColor = Panel };
        Controls.Add(panel);

        panel.Controls.Add(new Label
        {
            Text = "Will install to",
            ForeColor = Muted,
            Location = new Point(18, 16),
            AutoSize = true,
        });
        panel.Controls.Add(new Label
        {
            Text = Installer.InstallDirectory,
            ForeColor = Color.White,
            Location = new Point(18, 36),
            Size = new Size(468, 20),
            AutoEllipsis = true,
        });

        _plugins.Text = "Install the Touch Zone plugins into Resolume";
        // The plugin option is both checked and enabled only when Installer.HasPlugins is true, so
        // it cannot be ticked when there is nothing to install.
        _plugins.Checked = Installer.HasPlugins();
        _plugins.Enabled = Installer.HasPlugins();
        _plugins.AutoSize = true;
        _plugins.Location = new Point(18, 72);
        _plugins.ForeColor = Color.White;
        panel.Controls.Add(_plugins);

        _startup.Text = "Start TouchBridge automatically when I log in";
        _startup.AutoSize = true;
        _startup.Location = new Point(18, 100);
        _startup.ForeColor = Color.White;
        panel.Controls.Add(_startup);

        _status.Location = new Point(28, 306);
        _status.Size = new Size(504, 56);
        _status.ForeColor = Muted;
        _status.BackColor = Color.Transparent;
        // Whether Resolume is running is checked here at build time only. Install later reports
        // plugins as skipped if Resolume is still open.
        _status.Text = Installer.ResolumeIsRunning()
            ? "Resolume is open. Close it before installing, or the plugin files cannot be replaced."
            : "No administrator rights needed. Nothing is downloaded.";
        if (Installer.ResolumeIsRunning()) _status.ForeColor = Color.FromArgb(255, 200, 110);
        Controls.Add(_status);
    }

    private void BuildButtons()
    {
        // The label reflects whether an installation already exists.
        _install.Text = Installer.IsInstalled() ? "Update" : "Install";
        _install.Location = new Point(396, 372);
        _install.Size = new Size(136, 32);
        Style(_install, primary: true);
        _install.Click += (_, _) => RunInstall();
        Controls.Add(_install);

        var portable = new Button { Text = "Run without installing", Location = new Point(216, 372), Size = new Size(164, 32) };
        Style(portable, primary: false);
        portable.Click += (_, _) =>
        {
            RunPortable = true;
            // Ignore separates this exit from the OK of a finished install and the Cancel of Quit.
            DialogResult = DialogResult.Ignore;
            Close();
        };
        Controls.Add(portable);

        _cancel.Text = "Quit";
        _cancel.Location = new Point(28, 372);
        _cancel.Size = new Size(96, 32);
        Style(_cancel, primary: false);
        // A button with a DialogResult closes the modal form on its own, so Quit needs no click
        // handler.
        _cancel.DialogResult = DialogResult.Cancel;
        Controls.Add(_cancel);
        CancelButton = _cancel;
        AcceptButton = _install;
    }

    private static void Style(Button button, bool primary)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = primary ? Color.FromArgb(28, 82, 128) : Color.FromArgb(38, 42, 52);
        button.ForeColor = Color.White;
        button.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(70, 78, 92);
        button.Cursor = Cursors.Hand;
    }

    private void RunInstall()
    {
        // The button is disabled to block a second click. DoEvents lets the "Installing..." text
        // paint before the synchronous Install call blocks the UI thread.
        _install.Enabled = false;
        _status.ForeColor = Muted;
        _status.Text = "Installing...";
        Application.DoEvents();

        List<string> results;
        try
        {
            results = Installer.Install(_plugins.Checked, _startup.Checked);
        }
        catch (Exception ex)
        {
            _status.ForeColor = Color.FromArgb(255, 140, 140);
            _status.Text = "Install failed: " + ex.Message;
            // On failure the button is re-enabled and the dialog stays open, so the user can
            // retry, for example after closing Resolume.
            _install.Enabled = true;
            return;
        }

        // Skipped plugins are detected by a case-insensitive search for "skipped" in any result
        // line. This picks both the summary text and the warning icon.
        var anySkipped = results.Any(s => s.Contains("skipped", StringComparison.OrdinalIgnoreCase));
        var summary = anySkipped
            ? "Installed, but the plugins were skipped because Resolume is open." + Environment.NewLine +
              "Close Resolume and run this setup again to finish."
            : "Installed.";

        var lines = new[]
        {
            summary,
            "",
            "Now enable two things in Resolume:",
            "    Preferences > OSC  -  input on port 7000",
            "    Preferences > Webserver  -  enabled on port 8080",
        };
        MessageBox.Show(this, string.Join(Environment.NewLine, lines), "TouchBridge Setup",
            MessageBoxButtons.OK, anySkipped ? MessageBoxIcon.Warning : MessageBoxIcon.Information);

        try
        {
            // UseShellExecute opens the executable through the shell. A launch failure only shows
            // a warning, because the install itself has already succeeded.
            Process.Start(new ProcessStartInfo(Installer.InstalledExe) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Installed, but could not launch it:\n" + ex.Message, "TouchBridge",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // OK tells the caller that installation finished and the installed copy was started, or
        // that starting it was attempted.
        DialogResult = DialogResult.OK;
        Close();
    }
}
