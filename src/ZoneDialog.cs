/*
 * Edits one zone through a form whose controls are built and laid out in the constructor. When the
 * form loads, Populate copies the zone's values into the controls and sets the release fields'
 * enabled state. Closing with OK runs Apply, which checks the OSC addresses and only then writes
 * the controls back into the same Zone object. If the check fails, the close is cancelled. Closing
 * any other way writes nothing.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TouchBridge;

/// <summary>
/// Add / edit one zone: its OSC address and the value it sends, plus whether it should
/// only fire while a matching TouchZone clip is connected.
/// </summary>
public sealed class ZoneDialog : Form
{
    /// <summary>
    /// The zone is edited in place, and nothing is written to it until Apply passes, so a cancelled
    /// dialog leaves it unchanged.
    /// </summary>
    private readonly Zone _zone;

    private readonly TextBox _name = new();
    private readonly TextBox _address = new();
    private readonly ComboBox _argType = new();
    private readonly NumericUpDown _argValue = new();
    private readonly NumericUpDown _debounce = new();
    private readonly CheckBox _requireLive = new();
    private readonly CheckBox _onRelease = new();
    private readonly TextBox _releaseAddress = new();
    private readonly ComboBox _releaseArgType = new();
    private readonly NumericUpDown _releaseArgValue = new();

    public ZoneDialog(Zone zone)
    {
        _zone = zone;

        Text = $"Zone #{zone.Id}";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(470, 360);
        Font = new Font("Segoe UI", 9F);
        Icon = Branding.AppIcon;

        // y is the top of the next row. The rows land at 16, 46, 76, 106 and 136, the checkboxes
        // at 166 and 192, and the release rows at 222, 252 and 282, which puts the buttons at 320,
        // inside the 360-pixel client height.
        var y = 16;
        AddRow("Name", _name, ref y);
        AddRow("OSC address", _address, ref y);

        _argType.DropDownStyle = ComboBoxStyle.DropDownList;
        _argType.Items.AddRange(new object[] { OscArgType.Int, OscArgType.Float, OscArgType.None });
        AddRow("Argument type", _argType, ref y);

        _argValue.DecimalPlaces = 3;
        _argValue.Minimum = -100000;
        _argValue.Maximum = 100000;
        AddRow("Argument value", _argValue, ref y);

        _debounce.Minimum = 0;
        _debounce.Maximum = 10000;
        _debounce.Increment = 50;
        AddRow("Debounce (ms)", _debounce, ref y);

        _requireLive.Text = "Only fire while a TouchZone clip with this id is connected";
        _requireLive.AutoSize = true;
        _requireLive.Location = new Point(16 + 114, y);
        Controls.Add(_requireLive);
        y += 26;

        // A second message, sent on release, so a zone can carry two.
        _onRelease.Text = "Also send a message on release";
        _onRelease.AutoSize = true;
        _onRelease.Location = new Point(16 + 114, y);
        _onRelease.CheckedChanged += (_, _) => SyncReleaseEnabled();
        Controls.Add(_onRelease);
        y += 30;

        AddRow("Release address", _releaseAddress, ref y);

        _releaseArgType.DropDownStyle = ComboBoxStyle.DropDownList;
        _releaseArgType.Items.AddRange(new object[] { OscArgType.Int, OscArgType.Float, OscArgType.None });
        AddRow("Release arg type", _releaseArgType, ref y);

        _releaseArgValue.DecimalPlaces = 3;
        _releaseArgValue.Minimum = -100000;
        _releaseArgValue.Maximum = 100000;
        AddRow("Release arg value", _releaseArgValue, ref y);

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(268, y + 8), Width = 84 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(360, y + 8), Width = 84 };
        Controls.Add(ok);
        Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;

        Load += (_, _) => { Populate(); DialogPlacement.CentreOnOwner(this); };
        // Clicking OK sets DialogResult and starts closing the form. A failed Apply cancels that
        // close so the address can be corrected, while Cancel never runs Apply.
        FormClosing += (_, e) =>
        {
            if (DialogResult == DialogResult.OK && !Apply())
                e.Cancel = true;
        };
    }

    /// <summary>
    /// The label sits 3 pixels lower so it lines up with the control's text. The control is placed
    /// 114 pixels in at a width of 314, and y moves down one 30-pixel row.
    /// </summary>
    private void AddRow(string label, Control control, ref int y)
    {
        Controls.Add(new Label
        {
            Text = label,
            Location = new Point(16, y + 3),
            Width = 108,
            TextAlign = ContentAlignment.MiddleLeft
        });
        control.Location = new Point(16 + 114, y);
        control.Width = 314;
        Controls.Add(control);
        y += 30;
    }

    private void Populate()
    {
        _name.Text = _zone.Name;
        _address.Text = _zone.Address;
        _argType.SelectedItem = _zone.ArgType;
        // The zone's values must lie inside each NumericUpDown's Minimum and Maximum, since
        // setting Value outside them throws.
        _argValue.Value = (decimal)_zone.ArgValue;
        _debounce.Value = _zone.DebounceMs;
        _requireLive.Checked = _zone.RequireLivePlugin;

        _onRelease.Checked = _zone.SendOnRelease;
        _releaseAddress.Text = _zone.ReleaseAddress;
        _releaseArgType.SelectedItem = _zone.ReleaseArgType;
        _releaseArgValue.Value = (decimal)_zone.ReleaseArgValue;
        // This is called directly because setting Checked raises CheckedChanged only when the
        // value changes. With SendOnRelease false, no event fires, and without this call the
        // release fields would stay enabled.
        SyncReleaseEnabled();
    }

    /// <summary>The release message's fields are inert until you switch the send on.</summary>
    private void SyncReleaseEnabled()
    {
        _releaseAddress.Enabled = _onRelease.Checked;
        _releaseArgType.Enabled = _onRelease.Checked;
        _releaseArgValue.Enabled = _onRelease.Checked;
    }

    /// <summary>
    /// Both addresses are validated before any field is written, so either every field is copied or
    /// none is. With the release send off, the release address is not checked (an empty one
    /// passes), but its trimmed text is still stored.
    /// </summary>
    private bool Apply()
    {
        var address = _address.Text.Trim();
        var releaseAddress = _releaseAddress.Text.Trim();
        // The release address is checked too while the release message is switched on.
        if (!address.StartsWith('/') || (_onRelease.Checked && !releaseAddress.StartsWith('/')))
        {
            MessageBox.Show(this,
                "An OSC address must start with a forward slash, e.g. /composition/columns/1/connect",
                "TouchBridge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        _zone.Name = _name.Text.Trim();
        _zone.Address = address;
        _zone.ArgType = (OscArgType)_argType.SelectedItem!;
        _zone.ArgValue = (float)_argValue.Value;
        _zone.DebounceMs = (int)_debounce.Value;
        _zone.RequireLivePlugin = _requireLive.Checked;

        _zone.SendOnRelease = _onRelease.Checked;
        _zone.ReleaseAddress = releaseAddress;
        _zone.ReleaseArgType = (OscArgType)_releaseArgType.SelectedItem!;
        _zone.ReleaseArgValue = (float)_releaseArgValue.Value;
        return true;
    }
}
