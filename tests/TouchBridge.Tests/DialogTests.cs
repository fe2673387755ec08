/*
 * Drives the zone and settings dialogs in code by finding their controls by type in layout order,
 * setting values and clicking the accept or cancel button. The zone test shows that Cancel leaves
 * a zone untouched and OK writes every field. The settings test shows that the saved ports reach
 * the OSC sender and the heartbeat server after the reloads.
 */
using System.Windows.Forms;

namespace TouchBridge.Tests;

[Collection("settings")]
public class DialogTests
{
    [Fact]
    public void ZoneDialogWritesEveryFieldBackOnOkAndNoneOnCancel()
    {
        var zone = new Zone { Id = 3, Name = "Old", Address = "/old", ArgValue = 1, ReleaseAddress = "/r" };

        // Cancel runs first on the same zone, so the OK pass that follows starts from the
        // unchanged values.
        Edit(DialogResult.Cancel);
        // The zone never set ArgType or ReleaseArgType, so Int here is the enum's default value.
        Assert.Equal(("Old", "/old", OscArgType.Int, 1f, 0, false, false, "/r", OscArgType.Int, 0f), Fields());

        Edit(DialogResult.OK);
        Assert.Equal(("New", "/new", OscArgType.Float, 0.5f, 200, true, true, "/off", OscArgType.None, 2f), Fields());

        (string, string, OscArgType, float, int, bool, bool, string, OscArgType, float) Fields() =>
            (zone.Name, zone.Address, zone.ArgType, zone.ArgValue, zone.DebounceMs, zone.RequireLivePlugin,
             zone.SendOnRelease, zone.ReleaseAddress, zone.ReleaseArgType, zone.ReleaseArgValue);

        void Edit(DialogResult result)
        {
            using var dialog = new ZoneDialog(zone);
            // The dialog is shown modelessly so the test can reach its controls and click its
            // buttons without blocking.
            dialog.Show();
            // In the dialog's order: name, address, release address; argument type, release type;
            // argument value, debounce, release value; only while connected, send on release.
            var texts = dialog.Controls.OfType<TextBox>().ToArray();
            var types = dialog.Controls.OfType<ComboBox>().ToArray();
            var numbers = dialog.Controls.OfType<NumericUpDown>().ToArray();
            var checks = dialog.Controls.OfType<CheckBox>().ToArray();
            texts[0].Text = "New"; texts[1].Text = "/new"; texts[2].Text = "/off";
            types[0].SelectedItem = OscArgType.Float; types[1].SelectedItem = OscArgType.None;
            numbers[0].Value = 0.5m; numbers[1].Value = 200; numbers[2].Value = 2;
            checks[0].Checked = true; checks[1].Checked = true;
            (result == DialogResult.OK ? dialog.AcceptButton : dialog.CancelButton).PerformClick();
            dialog.Close();
        }
    }

    [Fact]
    public void SettingsDialogSavesTheNewPortsAndTheReloadsUseThem()
    {
        using var resolume = Fresh.Udp();
        int oldBeat, newBeat;
        // Two sockets are bound and then released, which gives two ports the system just handed
        // out and that are free again.
        using (var a = Fresh.Udp())
        using (var b = Fresh.Udp())
        {
            oldBeat = Fresh.PortOf(a);
            newBeat = Fresh.PortOf(b);
        }
        using var app = Fresh.App(c => { c.HeartbeatPort = oldBeat; c.Zones.Add(new Zone { Id = 1, Address = "/x" }); });

        using (var dialog = new SettingsDialog(app.Config))
        {
            dialog.Show();
            // In the dialog's order: OSC port, heartbeat port, API port, min render width.
            var numbers = dialog.Controls.OfType<NumericUpDown>().ToArray();
            numbers[0].Value = Fresh.PortOf(resolume);
            numbers[1].Value = newBeat;
            // Only the OSC and heartbeat ports change; the API and width fields keep their values.
            dialog.AcceptButton.PerformClick();
            dialog.Close();
        }
        app.ReloadOscTarget();
        app.ReloadHeartbeat();
        app.ReloadResolumeApi();

        var saved = Config.Load();
        Assert.Equal((Fresh.PortOf(resolume), newBeat), (saved.Port, saved.HeartbeatPort));
        // A press that reaches the receiving socket shows that ReloadOscTarget picked up the new
        // port.
        Assert.True(app.Press(app.Config.Zones[0]));
        Assert.NotNull(Fresh.Receive(resolume));
        // The heartbeat server restarted on the new port, not the old one.
        Assert.Equal(newBeat, app.Heartbeat.Port);
    }
}
