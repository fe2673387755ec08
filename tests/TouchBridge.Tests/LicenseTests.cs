/*
 * Covers licence state as the app sees it at start-up: an open trial, a lapsed trial, a licence
 * file with bad text, and installing and removing keys. It also checks the two TryParse messages
 * and the machine id and request text that a licence is issued against.
 */
namespace TouchBridge.Tests;

[Collection("settings")]
public class LicenseTests
{
    [Fact]
    public void TheTrialHasNoCapAndEndsADayAfterTheFirstRun()
    {
        using (var app = Fresh.App())
        {
            Assert.Equal(LicenseStatus.Trial, app.License.Status);
            Assert.True(app.License.ShowWatermark);
            // During the trial MaxZones is int.MaxValue, so no zone is capped.
            Assert.Equal(int.MaxValue, app.License.MaxZones);
        }
        // A first run one day and one minute ago is just past the one-day trial, which drops the
        // cap to FreeZones.
        using (var app = Fresh.App(c => c.FirstRunUtc = DateTime.UtcNow.AddDays(-1).AddMinutes(-1)))
        {
            Assert.Equal(LicenseStatus.TrialExpired, app.License.Status);
            Assert.Equal(LicenseManager.FreeZones, app.License.MaxZones);
        }
    }

    [Fact]
    public void ALicenceFileWithoutAKeyIsInvalidAndCapped()
    {
        using var app = Fresh.App(c => File.WriteAllText(LicenseManager.LicensePath, "my licence"));

        Assert.Equal(LicenseStatus.Invalid, app.License.Status);
        Assert.Equal("That does not look like a licence key.", app.License.Problem);
        Assert.Equal(LicenseManager.FreeZones, app.License.MaxZones);
    }

    [Fact]
    public void InstallRefusesAMalformedKeyAndRemoveGoesBackToTheTrial()
    {
        using var app = Fresh.App(c => File.WriteAllText(LicenseManager.LicensePath, "earlier"));

        // A failed Install leaves the licence file that was already there unchanged.
        Assert.False(app.License.Install("TZ1-abc", out var error));
        Assert.Equal("That does not look like a licence key.", error);
        Assert.Equal("earlier", File.ReadAllText(LicenseManager.LicensePath));

        // Remove deletes the file, and with a fresh first-run time the status falls back to Trial.
        app.License.Remove();
        Assert.False(File.Exists(LicenseManager.LicensePath));
        Assert.Equal(LicenseStatus.Trial, app.License.Status);
    }

    [Fact]
    public void TryParseTellsTextFromADamagedKey()
    {
        Assert.False(LicenseKey.TryParse("hello", out _, out var notAKey));
        Assert.Equal("That does not look like a licence key.", notAKey);
        // Input shaped like a key but with bad characters gets the "damaged" message rather than
        // "not a key".
        Assert.False(LicenseKey.TryParse("TZ1-ab$c-d*ef", out _, out var damaged));
        Assert.Equal("The licence key is damaged - check it was copied in full.", damaged);
    }

    [Fact]
    public void MachineIdMatchesItselfInAnySpellingAndTheRequestCarriesIt()
    {
        // The id is four groups of four upper-case hex digits.
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", MachineId.Current);
        // Matches ignores a leading space, letter case and the dashes.
        Assert.True(MachineId.Matches(" " + MachineId.Current.Replace("-", "").ToLowerInvariant()));
        // The probe id is chosen so it can never equal the current id.
        Assert.False(MachineId.Matches(MachineId.Current.StartsWith("0") ? "1111-1111-1111-1111" : "0000-0000-0000-0000"));

        var request = LicenseRequest.BuildText();
        Assert.Contains(MachineId.Current, request);
        Assert.Contains("TouchBridge", request);
    }
}
