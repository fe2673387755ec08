/*
 * A fixed, read-only dialog that lists the bundled third-party components and the full text of
 * their licence. The text lives in a single constant and goes into a scrolling read-only text box,
 * and one Close button serves as both the accept and the cancel button.
 */
namespace TouchBridge;

// The third-party components that the build puts inside TouchBridge.exe, with their licences.
public sealed class NoticesDialog : Form
{
    /// <summary>
    /// Lines are joined with \r\n because a multiline Windows Forms text box only breaks lines on
    /// that pair.
    /// </summary>
    private const string Notices =
        "TouchBridge carries these third-party components inside TouchBridge.exe:\r\n\r\n" +
        "System.Text.Json, System.Text.Encodings.Web, System.Memory, System.Buffers, " +
        "System.Numerics.Vectors, System.Runtime.CompilerServices.Unsafe, " +
        "System.Threading.Tasks.Extensions, System.ValueTuple, Microsoft.Bcl.AsyncInterfaces\r\n" +
        "    Copyright (c) .NET Foundation and Contributors. MIT License.\r\n\r\n" +
        "Polyfill\r\n" +
        "    Copyright (c) Simon Cropp. MIT License.\r\n\r\n" +
        "Costura\r\n" +
        "    Copyright (c) Simon Cropp and contributors. MIT License.\r\n\r\n" +
        "MIT License\r\n\r\n" +
        "Permission is hereby granted, free of charge, to any person obtaining a copy of this software " +
        "and associated documentation files (the \"Software\"), to deal in the Software without restriction, " +
        "including without limitation the rights to use, copy, modify, merge, publish, distribute, sublicense, " +
        "and/or sell copies of the Software, and to permit persons to whom the Software is furnished to do so, " +
        "subject to the following conditions:\r\n\r\n" +
        "The above copyright notice and this permission notice shall be included in all copies or substantial " +
        "portions of the Software.\r\n\r\n" +
        "THE SOFTWARE IS PROVIDED \"AS IS\", WITHOUT WARRANTY OF ANY KIND, EXPRESS OR IMPLIED, INCLUDING BUT NOT " +
        "LIMITED TO THE WARRANTIES OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE AND NONINFRINGEMENT. IN NO " +
        "EVENT SHALL THE AUTHORS OR COPYRIGHT HOLDERS BE LIABLE FOR ANY CLAIM, DAMAGES OR OTHER LIABILITY, WHETHER " +
        "IN AN ACTION OF CONTRACT, TORT OR OTHERWISE, ARISING FROM, OUT OF OR IN CONNECTION WITH THE SOFTWARE OR " +
        "THE USE OR OTHER DEALINGS IN THE SOFTWARE.";

    public NoticesDialog()
    {
        Text = "Third-party notices";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(520, 420);
        BackColor = Color.FromArgb(16, 18, 24);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 9f);
        // Staying topmost keeps the dialog from opening behind other topmost windows, such as the
        // overlay.
        TopMost = true;
        Icon = Branding.AppIcon;

        // Read-only with a vertical scroll bar, so the licence text can be read and copied but not
        // changed.
        var text = new TextBox
        {
            Text = Notices,
            ReadOnly = true,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Location = new Point(16, 16),
            Size = new Size(488, 340),
            BackColor = Color.FromArgb(24, 27, 35),
            ForeColor = Color.FromArgb(175, 185, 200),
            BorderStyle = BorderStyle.FixedSingle
        };

        // Setting DialogResult on the button closes the modal dialog with OK when it is clicked,
        // without any click handler.
        var close = new Button { Text = "Close", DialogResult = DialogResult.OK, Location = new Point(418, 374), Width = 86, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(38, 42, 52), ForeColor = Color.White };
        close.FlatAppearance.BorderColor = Color.FromArgb(70, 78, 92);

        Controls.AddRange(new Control[] { text, close });
        // Enter and Escape both close the dialog, because the same button is its accept and cancel
        // button.
        AcceptButton = close;
        CancelButton = close;
        // Focus starts on Close rather than in the text box.
        ActiveControl = close;
    }
}
