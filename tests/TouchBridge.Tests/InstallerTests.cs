/*
 * Runs a real install, checks the copied exe byte for byte against the running one, then
 * uninstalls and checks that the settings directory is gone.
 */
namespace TouchBridge.Tests;

[Collection("settings")]
public class InstallerTests
{
    [Fact]
    public void InstallCopiesTheRunningExeAndUninstallRemovesTheSettings()
    {
        var steps = Installer.Install(false, false);

        Assert.Contains("Installed to " + Installer.InstallDirectory, steps);
        Assert.Equal(File.ReadAllBytes(Application.ExecutablePath), File.ReadAllBytes(Installer.InstalledExe));

        Fresh.Clear();
        // Saving a fresh Config creates the settings directory, so Uninstall(true) has something
        // to remove.
        new Config().Save();
        Assert.Contains("Removed settings and zones", Installer.Uninstall(true));
        Assert.False(Directory.Exists(Path.GetDirectoryName(Config.Path)));
    }
}
