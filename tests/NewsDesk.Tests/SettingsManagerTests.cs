/*
 * Checks that SettingsManager keeps its settings across restarts, fills in defaults when no file
 * exists, and resets only appearance fields. Each test points the local application data folder at
 * a fresh temporary folder, so it starts with no saved settings. A restart is a new
 * SettingsManager that loads from that same folder.
 */
using NewsDesk.Core;

namespace NewsDesk.Tests;

public class SettingsManagerTests
{
    [Fact]
    public async Task SavedSettings_AreThereAfterARestart()
    {
        using var home = new TempFolder().Use();
        var settings = new SettingsManager();
        await settings.LoadSettingsAsync();
        var s = settings.CurrentSettings;
        s.RefreshIntervalMinutes = 5; s.RetentionHours = 72; s.MinimizeToTrayOnClose = true;
        s.AppTheme = "Dark"; s.FontSizeList = 18; s.UseCustomColors = true; s.TextColor = "#00FF00";
        s.AdBlockUrls.Add("https://lists.example/hosts.txt");
        await settings.SaveSettingsAsync();

        // A new instance shares nothing with the first, so only what SaveSettingsAsync wrote can
        // bring these values back.
        var restarted = new SettingsManager();
        await restarted.LoadSettingsAsync();
        var r = restarted.CurrentSettings;
        // One tuple compares every field at once; FontSizeList is given as 18.0, so it is checked
        // as a double.
        Assert.Equal((5, 72, true, "Dark", 18.0, true, "#00FF00"), (r.RefreshIntervalMinutes, r.RetentionHours, r.MinimizeToTrayOnClose, r.AppTheme, r.FontSizeList, r.UseCustomColors, r.TextColor));
        Assert.Equal(new[] { "https://lists.example/hosts.txt" }, r.AdBlockUrls);
    }

    [Fact]
    public async Task WithoutAFile_DefaultsStand_AndDeviceIdIsMadeOnceAndKept()
    {
        using var home = new TempFolder().Use();
        var first = new SettingsManager();
        await first.LoadSettingsAsync();
        var d = first.CurrentSettings;
        Assert.True(d.RefreshIntervalMinutes > 0 && d.RetentionHours > 0);
        Assert.Equal(("Default", "#1A1A1A", "#E4E4E4", false), (d.AppTheme, d.BackgroundColor, d.TextColor, d.EnableCloudSync));
        Assert.False(string.IsNullOrEmpty(d.DeviceId));

        var again = new SettingsManager();
        await again.LoadSettingsAsync();
        // The id matches only if the first load stored it, since nothing was saved explicitly
        // here.
        Assert.Equal(d.DeviceId, again.CurrentSettings.DeviceId);

        // A second TempFolder moves the data folder to a new, empty one, which acts like another
        // install that gets its own id.
        using var otherInstall = new TempFolder().Use();
        var other = new SettingsManager();
        await other.LoadSettingsAsync();
        Assert.NotEqual(d.DeviceId, other.CurrentSettings.DeviceId);
    }

    [Fact]
    public async Task ResetAppearance_ResetsAppearanceAndKeepsTheRest()
    {
        using var home = new TempFolder().Use();
        var settings = new SettingsManager();
        await settings.LoadSettingsAsync();
        var s = settings.CurrentSettings;
        s.AppTheme = "Light"; s.FontSizeHeader = 40; s.FontSizeList = 20; s.FontSizeContent = 30;
        s.UseCustomColors = true; s.BackgroundColor = "#FFFFFF"; s.WindowColor = "#EEEEEE"; s.TextColor = "#000000";
        s.RetentionHours = 99; s.EnableAdBlocker = true;

        // The asserts read s, so they expect ResetAppearance to change the same object
        // CurrentSettings returned.
        settings.ResetAppearance();
        var d = new AppSettings();
        Assert.Equal((d.AppTheme, d.FontSizeHeader, d.FontSizeList, d.FontSizeContent, d.UseCustomColors, d.BackgroundColor, d.WindowColor, d.TextColor),
            (s.AppTheme, s.FontSizeHeader, s.FontSizeList, s.FontSizeContent, s.UseCustomColors, s.BackgroundColor, s.WindowColor, s.TextColor));
        Assert.Equal((99, true), (s.RetentionHours, s.EnableAdBlocker));
    }
}
