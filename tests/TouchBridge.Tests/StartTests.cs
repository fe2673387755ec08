/*
 * Checks that the first start from empty settings writes the trial start time and logs the trial
 * licence status.
 */
namespace TouchBridge.Tests;

[Collection("settings")]
public class StartTests
{
    [Fact]
    public void FirstStartSavesTheTrialClockAndLogsTheTrialStatus()
    {
        Fresh.Clear();
        FileLog.Start();
        // Creating and disposing AppState is enough to save FirstRunUtc and write the licence log
        // line.
        using (new AppState()) { }

        Assert.Contains("\"FirstRunUtc\": \"", File.ReadAllText(Config.Path));
        Assert.NotNull(Config.Load().FirstRunUtc);
        Assert.Contains(File.ReadAllLines(FileLog.Path), line => line.Contains("licence: Trial - "));
    }
}
