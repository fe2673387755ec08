/*
 * Shows the licence state, helps the user get this machine's ID to whoever issues keys, and takes
 * a pasted key, all in one fixed-size dark dialog. The constructor adds the controls and then
 * calls RefreshStatus once. Activate and Remove go through the LicenseManager on _app, which
 * reloads its own state, and then RefreshStatus reads StatusLine and Status again. Every action
 * reports its outcome through Report into the single _result label. The request text, mailto link
 * and file name all come from LicenseRequest, so each one carries the current machine ID.
 */
using System.Diagnostics;
using TouchBridge;

namespace TouchBridge;

/// <summary>Where you enter a licence, see its state and copy your machine ID.</summary>
public sealed class LicenseDialog : Form
{
    /// <summary>
    /// Gives access to the LicenseManager; the dialog keeps no licence state of its own and reads
    /// it again on each refresh.
    /// </summary>
    private readonly AppState _app;
    private readonly Label _status = new();
    private readonly TextBox _key = new();
    /// <summary>
    /// Shows the outcome of the last action only; each Report call replaces both its text and its
    /// colour.
    /// </summary>
    private readonly Label _result = new();

    public LicenseDialog(AppState app)
    {
        _app = app;

        Text = "Licence";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(580, 566);
        BackColor = Background;
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 9F);
        TopMost = true;
        Icon = Branding.AppIcon;

        BuildStatus();
        BuildRequestPanel();
        BuildKeyEntry();
        BuildButtons();
        // Runs last because it fills _status, which BuildStatus has to create and place first.
        RefreshStatus();
    }

    private void BuildStatus()
    {
        Controls.Add(new Label { Text = "Status", ForeColor = Muted, Location = new Point(28, 22), AutoSize = true });
        _status.Location = new Point(28, 44);
        _status.Size = new Size(524, 26);
        _status.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        Controls.Add(_status);
    }

    private void BuildRequestPanel()
    {
        var panel = new Panel
        {
            Location = new Point(28, 82),
            Size = new Size(524, 196),
            BackColor = Panel
        };
        Controls.Add(panel);

        panel.Controls.Add(new Label
        {
            Text = "1.  Send this machine's ID to get a licence issued",
            ForeColor = Muted,
            Location = new Point(18, 14),
            AutoSize = true
        });

        var id = new TextBox
        {
            Text = MachineId.Current,
            ReadOnly = true,
            Location = new Point(18, 38),
            Size = new Size(370, 30),
            Font = new Font("Consolas", 13F, FontStyle.Bold),
            BackColor = Color.FromArgb(12, 14, 18),
            ForeColor = Accent,
            BorderStyle = BorderStyle.FixedSingle,
            TextAlign = HorizontalAlignment.Center
        };
        // Selects the whole read-only ID on click, so a manual copy always takes all of it.
        id.Click += (_, _) => id.SelectAll();
        panel.Controls.Add(id);

        var copy = new Button { Text = "Copy ID", Location = new Point(400, 38), Size = new Size(106, 30) };
        Style(copy, primary: false);
        // Copies only the ID, while the Copy request button copies the full text from BuildText,
        // which also contains the ID.
        copy.Click += (_, _) => CopyToClipboard(MachineId.Current, copy, "Copy ID");
        panel.Controls.Add(copy);

        var email = new Button { Text = "Request by email", Location = new Point(18, 82), Size = new Size(160, 32) };
        Style(email, primary: true);
        email.Click += (_, _) => SendByEmail();
        panel.Controls.Add(email);

        var save = new Button { Text = "Save request to file...", Location = new Point(190, 82), Size = new Size(180, 32) };
        Style(save, primary: false);
        save.Click += (_, _) => SaveToFile();
        panel.Controls.Add(save);

        var copyAll = new Button { Text = "Copy request", Location = new Point(382, 82), Size = new Size(124, 32) };
        Style(copyAll, primary: false);
        copyAll.Click += (_, _) => CopyToClipboard(LicenseRequest.BuildText(), copyAll, "Copy request");
        panel.Controls.Add(copyAll);

        panel.Controls.Add(new Label
        {
            Text = "No email on this PC? Save the request to a USB stick, or just photograph the ID above.",
            ForeColor = Muted,
            Location = new Point(18, 124),
            Size = new Size(488, 20)
        });

        panel.Controls.Add(new Label { Text = "Email", ForeColor = Muted, Location = new Point(18, 152), AutoSize = true });
        // The link shows the bare address, but a click opens the mailto link, which already has
        // the subject and the request body filled in.
        panel.Controls.Add(LinkTo(Branding.SupportEmail, LicenseRequest.BuildMailto(), new Point(64, 152)));

        panel.Controls.Add(new Label { Text = "Web", ForeColor = Muted, Location = new Point(258, 152), AutoSize = true });
        panel.Controls.Add(LinkTo(Branding.Website, Branding.Website, new Point(296, 152)));
    }

    private void BuildKeyEntry()
    {
        Controls.Add(new Label
        {
            Text = "2.  Paste the licence key you receive",
            ForeColor = Muted,
            Location = new Point(28, 292),
            AutoSize = true
        });

        _key.Location = new Point(28, 316);
        _key.Size = new Size(524, 84);
        _key.Multiline = true;
        _key.ScrollBars = ScrollBars.Vertical;
        _key.Font = new Font("Consolas", 9F);
        _key.BackColor = Color.FromArgb(12, 14, 18);
        _key.ForeColor = Color.White;
        _key.BorderStyle = BorderStyle.FixedSingle;
        Controls.Add(_key);

        _result.Location = new Point(28, 408);
        _result.Size = new Size(524, 40);
        _result.ForeColor = Muted;
        Controls.Add(_result);
    }

    private void BuildButtons()
    {
        var apply = new Button { Text = "Activate", Location = new Point(416, 462), Size = new Size(136, 34) };
        Style(apply, primary: true);
        apply.Click += (_, _) => ActivateLicense();
        Controls.Add(apply);

        var remove = new Button { Text = "Remove licence", Location = new Point(252, 462), Size = new Size(148, 34) };
        Style(remove, primary: false);
        remove.Click += (_, _) => RemoveLicense();
        Controls.Add(remove);

        // DialogResult.OK closes the form without a handler. As CancelButton, this button also
        // answers Escape, and AcceptButton makes Enter run Activate, even inside the multiline key
        // box, because that box does not accept returns.
        var close = new Button { Text = "Close", Location = new Point(28, 462), Size = new Size(96, 34), DialogResult = DialogResult.OK };
        Style(close, primary: false);
        Controls.Add(close);
        CancelButton = close;
        AcceptButton = apply;
    }

    private void SendByEmail()
    {
        try
        {
            // UseShellExecute hands the mailto URI to the default handler rather than starting it
            // as a program; with no handler registered this throws, and the catch points the user
            // to the file option.
            Process.Start(new ProcessStartInfo(LicenseRequest.BuildMailto()) { UseShellExecute = true });
            Report($"Opened your email app, addressed to {Branding.SupportEmail}.", ok: true);
        }
        catch (Exception ex)
        {
            Report($"No email app available ({ex.Message}). Use Save request to file instead.", ok: false);
        }
    }

    private void SaveToFile()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Save licence request",
            FileName = LicenseRequest.SuggestedFileName,
            Filter = "Text file (*.txt)|*.txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        };
        // A cancelled save dialog returns without calling Report, so the previous message stays.
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            File.WriteAllText(dialog.FileName, LicenseRequest.BuildText());
            Report($"Saved. Send that file to {Branding.SupportEmail}.", ok: true);
        }
        catch (Exception ex)
        {
            Report($"Could not save: {ex.Message}", ok: false);
        }
    }

    /// <summary>
    /// Writes the text, then shows "Copied" or "Copy failed" on the button for 1.5 s. The caption
    /// is passed in because the button's own text has already been overwritten by then.
    /// </summary>
    private void CopyToClipboard(string text, Button button, string originalCaption)
    {
        try
        {
            Clipboard.SetText(text);
            button.Text = "Copied";
        }
        catch
        {
            button.Text = "Copy failed";
        }

        // A WinForms timer ticks on the UI thread, so the handler can set button.Text directly; it
        // stops and disposes itself after the first tick.
        var reset = new System.Windows.Forms.Timer { Interval = 1500 };
        reset.Tick += (_, _) =>
        {
            button.Text = originalCaption;
            reset.Stop();
            reset.Dispose();
        };
        reset.Start();
    }

    /// <summary>
    /// Passes the instance Report, so the static CreateLink can still show a failure to open the
    /// link in _result.
    /// </summary>
    private LinkLabel LinkTo(string text, string target, Point location) => CreateLink(text, target, location, Report);

    private static LinkLabel CreateLink(string text, string target, Point location, Action<string, bool> report)
    {
        var link = new LinkLabel
        {
            Text = text,
            Location = location,
            AutoSize = true,
            LinkColor = Accent,
            ActiveLinkColor = Color.FromArgb(180, 220, 255),
            BackColor = Color.Transparent
        };
        link.LinkClicked += (_, _) =>
        {
            try
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                report($"Could not open that link: {ex.Message}", false);
            }
        };
        return link;
    }

    private void ActivateLicense()
    {
        // Blank input never reaches Install. Internal whitespace and quotes are stripped later,
        // inside TryParse.
        var key = _key.Text.Trim();
        if (key.Length == 0)
        {
            Report("Paste a licence key first.", false);
            return;
        }

        // Install checks the signature and the machine, writes the key file and then reloads. If
        // it returns false, error says which step failed, and in most of those cases nothing was
        // written.
        if (_app.License.Install(key, out var error))
        {
            Report("Activated. Thank you.", true);
        }
        else
        {
            Report(error, false);
        }

        // Runs on failure too, so the status line always matches the manager even after a rejected
        // key.
        RefreshStatus();
    }

    private void RemoveLicense()
    {
        if (MessageBox.Show(this,
                "Remove the licence from this machine?" + Environment.NewLine + Environment.NewLine +
                "You will need the key again to reactivate. Keep a copy of it first.",
                "Remove licence", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
        {
            return;
        }

        // Deletes the key file and reloads. With no file the manager falls back to the trial
        // check, so the status becomes Trial or TrialExpired according to FirstRunUtc.
        _app.License.Remove();
        // Clears the old key so a stray Enter cannot activate it again straight away.
        _key.Clear();
        Report("Licence removed.", false);
        RefreshStatus();
    }

    private void Report(string message, bool ok)
    {
        // Green marks success and amber marks failure; only the text and colour change, the label
        // stays where it is.
        _result.ForeColor = ok ? Color.FromArgb(140, 230, 170) : Color.FromArgb(255, 190, 120);
        _result.Text = message;
    }

    private void RefreshStatus()
    {
        var license = _app.License;
        _status.Text = license.StatusLine;
        // Licensed is green, Trial uses the accent colour and Grace is amber. Every other status,
        // including None, Expired, TrialExpired and Invalid, shows in red.
        _status.ForeColor = license.Status switch
        {
            LicenseStatus.Licensed => Color.FromArgb(140, 230, 170),
            LicenseStatus.Trial => Accent,
            LicenseStatus.Grace => Color.FromArgb(255, 200, 110),
            _ => Color.FromArgb(255, 150, 150)
        };
    }

    private static void Style(Button button, bool primary)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = primary ? Color.FromArgb(28, 82, 128) : Color.FromArgb(38, 42, 52);
        button.ForeColor = Color.White;
        button.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(70, 78, 92);
        button.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Shared palette for all the builders and for Style. As static readonly fields they are set
    /// before the first dialog is constructed.
    /// </summary>
    private static readonly Color Background = Color.FromArgb(16, 18, 24);
    private static readonly Color Panel = Color.FromArgb(24, 27, 35);
    private static readonly Color Accent = Color.FromArgb(120, 195, 255);
    private static readonly Color Muted = Color.FromArgb(150, 160, 175);
}
