/*
 * Builds a fixed-size, always-on-top About window entirely in the constructor, using absolute
 * pixel positions and pulling the icon, logo and version from Branding. Two helpers each add a
 * caption plus a link row at a given y. Contact rows hand their target to the shell, and path rows
 * launch Explorer to highlight the file or open its folder. Every click handler swallows
 * exceptions, so a failed launch leaves the dialog open and unchanged. OnPaint draws a separator
 * between the header block and the rest.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace TouchBridge;

// Small About window: logo, version, author/support contact, third-party notices and
// the two local files (settings + log) for support. Contact links open in the browser,
// file links in Explorer.
public sealed class AboutDialog : Form
{
    public AboutDialog()
    {
        Text = "About TouchBridge";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        // Link rows start at x=150 and are 288 wide, so they end at 438 inside this 460 width;
        // longer paths are cut with an ellipsis.
        ClientSize = new Size(460, 380);
        BackColor = Color.FromArgb(16, 18, 24);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 9f);
        TopMost = true;
        Icon = Branding.AppIcon;

        // Branding.Logo can be null if the resource fails to load, in which case the box simply
        // stays empty.
        var logo = new PictureBox { Image = Branding.Logo, SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(24, 24), Size = new Size(112, 112), BackColor = Color.Transparent };
        var name = new Label { Text = "TouchBridge", Font = new Font("Segoe UI", 20f, FontStyle.Bold), ForeColor = Color.FromArgb(140, 210, 255), Location = new Point(160, 28), AutoSize = true, BackColor = Color.Transparent };
        var version = new Label { Text = "Version " + Branding.Version, ForeColor = Color.FromArgb(150, 160, 175), Location = new Point(163, 70), AutoSize = true, BackColor = Color.Transparent };
        var author = new Label { Text = "Created by " + Branding.Author, Font = new Font("Segoe UI", 11f, FontStyle.Bold), Location = new Point(163, 96), AutoSize = true, BackColor = Color.Transparent };
        var blurb = new Label
        {
            Text = "Makes a Resolume Arena output touchable: press a button drawn on the\n" +
                   "output and it triggers a column over OSC. Pairs with the Touch Zone\n" +
                   "source and effect plugins by matching Zone ID.",
            ForeColor = Color.FromArgb(175, 185, 200),
            Location = new Point(26, 156),
            Size = new Size(412, 60),
            BackColor = Color.Transparent
        };

        Controls.AddRange(new Control[] { logo, name, version, author, blurb });

        // Rows sit 26 px apart, starting at 224 just below the blurb, which ends at 156 + 60 =
        // 216.
        AddPathLink("Settings and zones", Config.Path, 224);
        AddPathLink("Log file", FileLog.Path, 250);
        AddContactLink("Support", Branding.SupportEmail, "mailto:" + Branding.SupportEmail, 276);
        AddContactLink("Web", Branding.Website, Branding.Website, 302);

        var notices = new Button { Text = "Third-party notices", Location = new Point(26, 336), Width = 156, Height = 26, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(38, 42, 52), ForeColor = Color.White };
        notices.FlatAppearance.BorderColor = Color.FromArgb(70, 78, 92);
        // The notices dialog is owned by this window and is disposed as soon as ShowDialog
        // returns.
        notices.Click += (_, _) => { using var dlg = new NoticesDialog(); dlg.ShowDialog(this); };

        var close = new Button { Text = "Close", DialogResult = DialogResult.OK, Location = new Point(352, 336), Width = 86, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(38, 42, 52), ForeColor = Color.White };
        close.FlatAppearance.BorderColor = Color.FromArgb(70, 78, 92);

        Controls.AddRange(new Control[] { notices, close });
        // Both Enter and Esc go to Close, which returns DialogResult.OK either way.
        AcceptButton = close;
        CancelButton = close;
    }

    // Labelled row whose link opens in the browser (or mail client) on click.
    private void AddContactLink(string caption, string text, string target, int y)
    {
        Controls.Add(new Label { Text = caption, ForeColor = Color.FromArgb(130, 140, 155), Location = new Point(26, y), Width = 124, BackColor = Color.Transparent });
        var link = new LinkLabel
        {
            Text = text,
            Location = new Point(150, y),
            Width = 288,
            AutoEllipsis = true,
            LinkColor = Color.FromArgb(120, 195, 255),
            ActiveLinkColor = Color.FromArgb(180, 220, 255),
            BackColor = Color.Transparent
        };
        link.LinkClicked += (_, _) =>
        {
            // UseShellExecute must be true for a URL or a mailto target to go to the registered
            // handler; a missing handler is silently ignored.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch { }
        };
        Controls.Add(link);
    }

    // Labelled row showing a local file; clicking selects it in Explorer, or opens
    // its folder when the file does not exist yet.
    private void AddPathLink(string caption, string path, int y)
    {
        Controls.Add(new Label { Text = caption, ForeColor = Color.FromArgb(130, 140, 155), Location = new Point(26, y), Width = 124, BackColor = Color.Transparent });
        var link = new LinkLabel
        {
            Text = path,
            Location = new Point(150, y),
            Width = 288,
            AutoEllipsis = true,
            LinkColor = Color.FromArgb(120, 195, 255),
            ActiveLinkColor = Color.FromArgb(180, 220, 255),
            BackColor = Color.Transparent
        };
        link.LinkClicked += (_, _) =>
        {
            try
            {
                // An existing file becomes /select,"C:\dir\touchbridge.log" so Explorer opens its
                // folder with the file highlighted; a missing file opens just "C:\dir". The quotes
                // keep paths with spaces intact.
                string args = File.Exists(path)
                    ? "/select,\"" + path + "\""
                    : "\"" + Path.GetDirectoryName(path) + "\"";
                Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
            }
            catch { }
        };
        Controls.Add(link);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Color.FromArgb(48, 54, 66));
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Drawn at y=144, between the logo (which ends at 136) and the blurb (at 156), inset 26 px
        // on both sides.
        e.Graphics.DrawLine(pen, 26, 144, ClientSize.Width - 26, 144);
    }
}
