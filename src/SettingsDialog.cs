/*
 * A fixed-size, always-on-top form edits a shared Config object in place. On Load it copies the
 * current settings into its controls and centres itself on the bounds of the configured target
 * screen. When it closes with OK, it writes the controls back to Config and saves. Any other way
 * of closing leaves Config untouched. Rows are stacked top to bottom by a running y offset that
 * each row advances.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TouchBridge;

public sealed class SettingsDialog : Form
{
    private readonly Config _config;
    private readonly TextBox _host = new();
    private readonly NumericUpDown _port = new();
    private readonly ComboBox _screen = new();
    private readonly NumericUpDown _heartbeat = new();
    private readonly NumericUpDown _minRender = new();
    private readonly CheckBox _verbose = new();
    private readonly CheckBox _useApi = new();
    private readonly NumericUpDown _apiPort = new();

    /// <summary>
    /// Config is held by reference and Apply changes it directly, so the caller sees the new values
    /// as soon as the dialog closes with OK.
    /// </summary>
    public SettingsDialog(Config config)
    {
        _config = config;
        Text = "TouchBridge Settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        TopMost = true;
        // The position is set by hand because the Load handler places the form with
        // DialogPlacement.CentreOn against the target screen's bounds.
        StartPosition = FormStartPosition.Manual;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(480, 400);
        Font = new Font("Segoe UI", 9f);
        Icon = Branding.AppIcon;

        var y = 16;
        AddRow("Resolume host", _host, ref y);
        _port.Minimum = 1; _port.Maximum = 65535;
        AddRow("OSC input port", _port, ref y);

        _screen.DropDownStyle = ComboBoxStyle.DropDownList;
        AddRow("Output display", _screen, ref y);

        _heartbeat.Minimum = 1; _heartbeat.Maximum = 65535;
        AddRow("Plugin heartbeat port", _heartbeat, ref y);

        _useApi.Text = "Read clip connection state from Resolume's REST API";
        _useApi.AutoSize = true;
        // The checkbox has no label, so it sits at the row-control column (x 130) and advances y
        // by 26 instead of AddRow's 30.
        _useApi.Location = new Point(130, y);
        Controls.Add(_useApi); y += 26;

        _apiPort.Minimum = 1; _apiPort.Maximum = 65535;
        AddRow("Resolume API port", _apiPort, ref y);

        _minRender.Minimum = 0; _minRender.Maximum = 16384; _minRender.Increment = 64;
        AddRow("Min render width (px)", _minRender, ref y);

        _verbose.Text = "Log every render instance and its size";
        _verbose.AutoSize = true;
        _verbose.Location = new Point(130, y);
        Controls.Add(_verbose); y += 28;

        Controls.Add(new Label
        {
            Text = "The REST API is the reliable way to know a clip is connected rather than just selected. Enable it in Resolume Preferences > Webserver. Min render width is only a fallback for when it is off.",
            Location = new Point(130, y), Width = 314, Height = 60,
            ForeColor = Color.DimGray,
        });

        // The buttons go below the note's 60 px height.
        y += 68;
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(268, y), Width = 84 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(360, y), Width = 84 };
        Controls.Add(ok); Controls.Add(cancel);
        AcceptButton = ok; CancelButton = cancel;

        // Filling the controls and centring happen on Load, so the screen list reflects the
        // displays present when the dialog is shown.
        Load += (_, _) => { Populate(); DialogPlacement.CentreOn(this, _config.TargetScreenBounds()); };
        // FormClosing fires for OK, Cancel and the close box alike. Only an OK result copies
        // values back and saves.
        FormClosing += (_, _) => { if (DialogResult == DialogResult.OK) Apply(); };
    }

    /// <summary>
    /// Places a label at x 16 (108 px wide) and the control at x 130 (314 px wide), then advances y
    /// by 30. For example, the first row at y 16 leaves y at 46 for the next row.
    /// </summary>
    private void AddRow(string label, Control control, ref int y)
    {
        Controls.Add(new Label
        {
            Text = label,
            Location = new Point(16, y + 3),
            Width = 108,
            TextAlign = ContentAlignment.MiddleLeft,
        });
        control.Location = new Point(130, y);
        control.Width = 314;
        Controls.Add(control);
        y += 30;
    }

    private void Populate()
    {
        _host.Text = _config.Host;
        _port.Value = _config.Port;
        _heartbeat.Value = _config.HeartbeatPort;
        _useApi.Checked = _config.UseResolumeApi;
        _apiPort.Value = _config.ApiPort;
        // The clamp matches the 0..16384 range set on _minRender.
        _minRender.Value = Math.Clamp(_config.MinRenderWidth, 0, 16384);
        _verbose.Checked = _config.VerboseRenders;

        var screens = Screen.AllScreens;
        for (var i = 0; i < screens.Length; i++)
        {
            var b = screens[i].Bounds;
            var tag = screens[i].Primary ? " (primary)" : "";
            _screen.Items.Add($"{i}: {b.Width}x{b.Height} at {b.X},{b.Y}{tag}");
        }
        // The clamp keeps a saved index valid if a display has gone. For example, ScreenIndex 2
        // with only two screens selects index 1.
        _screen.SelectedIndex = Math.Clamp(_config.ScreenIndex, 0, screens.Length - 1);
    }

    private void Apply()
    {
        // A blank host falls back to the loopback address. Anything else is stored trimmed.
        _config.Host = string.IsNullOrWhiteSpace(_host.Text) ? "127.0.0.1" : _host.Text.Trim();
        _config.Port = (int)_port.Value;
        // Max turns the -1 that means "no selection" into screen 0.
        _config.ScreenIndex = Math.Max(0, _screen.SelectedIndex);
        _config.HeartbeatPort = (int)_heartbeat.Value;
        _config.UseResolumeApi = _useApi.Checked;
        _config.ApiPort = (int)_apiPort.Value;
        _config.MinRenderWidth = (int)_minRender.Value;
        _config.VerboseRenders = _verbose.Checked;
        _config.Save();
    }
}
