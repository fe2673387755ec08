/*
 * A main window that shows licence status, overlay state and a running feed of log lines, with a
 * row of buttons that each call into AppState. Every button click and every logged line ends in
 * RefreshStatus, so the labels and tray icon follow whatever the call changed. Log lines can come
 * from any thread, so the window creates its handle before it subscribes to Logged, marshals each
 * line with BeginInvoke, and unsubscribes when it closes.
 */
namespace TouchBridge;

// The main window: status, the activity feed and the buttons. It only calls into AppState.
public sealed class MainForm : Form
{
    private readonly AppState _app;
    private readonly Label _license = new();
    private readonly Label _state = new();
    private readonly ListBox _feed = new();
    /// <summary>
    /// The tray icon's image is set by RefreshStatus, and the icon is disposed in the FormClosed
    /// handler.
    /// </summary>
    private readonly NotifyIcon _tray = new();

    public MainForm(AppState app)
    {
        _app = app;
        Text = "TouchBridge";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(720, 460);
        Font = new Font("Segoe UI", 9f);
        Icon = Branding.AppIcon;

        _license.Location = new Point(16, 12);
        _license.Size = new Size(688, 20);
        _license.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        _state.Location = new Point(16, 34);
        _state.Size = new Size(688, 20);
        Controls.Add(_license);
        Controls.Add(_state);

        // Each button moves x on by 98 (92 wide plus a 6 pixel gap), so the seventh starts at 16 +
        // 6 * 98 = 604 and ends at 696, inside the 720 pixel client width.
        var x = 16;
        AddButton("Run", () => _app.ShowOverlay(true), ref x);
        AddButton("Edit zones", () => _app.ShowOverlay(false), ref x);
        AddButton("Stop", _app.CloseOverlay, ref x);
        AddButton("Settings...", OpenSettings, ref x);
        // Both dialogs are modal and are disposed as soon as they close.
        AddButton("Licence...", () => { using var dialog = new LicenseDialog(_app); dialog.ShowDialog(this); }, ref x);
        AddButton("About...", () => { using var dialog = new AboutDialog(); dialog.ShowDialog(this); }, ref x);
        AddButton("Uninstall...", Uninstall, ref x);

        _feed.Location = new Point(16, 100);
        _feed.Size = new Size(688, 344);
        _feed.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _feed.IntegralHeight = false;
        Controls.Add(_feed);

        _tray.Text = "TouchBridge";
        // Double-clicking the tray icon brings back a hidden or minimised window: Show, then
        // Normal, then Activate.
        _tray.DoubleClick += (_, _) =>
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        };
        _tray.Visible = true;

        // Lines arrive from background threads too; the handle must exist to hand them over.
        CreateHandle();
        _app.Logged += OnLogged;
        FormClosed += (_, _) =>
        {
            // Unsubscribing stops AppState from posting lines to a form that is closing; the catch
            // in OnLogged covers a line that is already on its way.
            _app.Logged -= OnLogged;
            _tray.Dispose();
        };
        RefreshStatus();
    }

    private void AddButton(string text, Action click, ref int x)
    {
        var button = new Button { Text = text, Location = new Point(x, 62), Size = new Size(92, 28) };
        // Every button can open or close the overlay or change the licence, so the status follows.
        button.Click += (_, _) => { click(); RefreshStatus(); };
        Controls.Add(button);
        x += 98;
    }

    private void OnLogged(string line)
    {
        try
        {
            BeginInvoke(new Action(() =>
            {
                _feed.Items.Add(line);
                _feed.TopIndex = _feed.Items.Count - 1;
                // The overlay opening and closing and the clip-state source changing are all
                // logged, so each line refreshes the status and the tray icon.
                RefreshStatus();
            }));
        }
        catch (InvalidOperationException)
        {
            // The window is gone; the line is still in the log file.
        }
    }

    private void RefreshStatus()
    {
        var license = _app.License;
        _license.Text = license.StatusLine;
        // The licence line turns orange only while the licence says to warn.
        _license.ForeColor = license.ShouldWarn ? Color.FromArgb(200, 90, 0) : SystemColors.ControlText;
        _state.Text = (_app.IsRunning ? "Overlay running" : "Overlay stopped") + " - clip state from " + _app.ArmingSource;
        _tray.Icon = Branding.TrayIcon(_app.IsRunning);
    }

    private void OpenSettings()
    {
        using var dialog = new SettingsDialog(_app.Config);
        // Nothing reloads unless the user presses OK; the three reloads then read the same Config
        // object the dialog was given.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _app.ReloadOscTarget();
        _app.ReloadHeartbeat();
        _app.ReloadResolumeApi();
    }

    private void Uninstall()
    {
        var answer = MessageBox.Show(this,
            "Remove TouchBridge from this PC?" + Environment.NewLine + Environment.NewLine +
            "Yes also removes the settings and zones; No keeps them.",
            "Uninstall", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // Yes and No both uninstall, and the answer only decides whether settings and zones are
        // removed too.
        if (answer == DialogResult.Cancel) return;

        var steps = Installer.Uninstall(answer == DialogResult.Yes);
        MessageBox.Show(this, steps.Count == 0 ? "Nothing to remove." : string.Join(Environment.NewLine, steps),
            "Uninstall", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Closing the main form ends Application.Run in Program.
        Close();
    }
}
