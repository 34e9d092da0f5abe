/*
 * Keeps the user's settings in one JSON file beside the database, under the local application data
 * folder in ZenraRio/NewsDesk. Without a file the defaults of AppSettings stand. DeviceId is made
 * once, on the first load that finds it empty, and saved right away, so it stays the same after
 * every restart and differs between installations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace NewsDesk.Core
{
    public class AppSettings
    {
        public int RefreshIntervalMinutes { get; set; } = 30;
        public int RetentionHours { get; set; } = 24;
        public bool LoadFullArticleDirectly { get; set; }
        public bool MinimizeToTrayOnClose { get; set; }

        public string AppTheme { get; set; } = "Default";
        public double FontSizeHeader { get; set; } = 24;
        public double FontSizeList { get; set; } = 14;
        public double FontSizeContent { get; set; } = 16;
        public bool UseCustomColors { get; set; }
        public string BackgroundColor { get; set; } = "#1A1A1A";
        public string WindowColor { get; set; } = "#1A1A1A";
        public string TextColor { get; set; } = "#E4E4E4";

        public bool EnableCloudSync { get; set; }
        public string CloudSyncFolder { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;

        public bool EnableAdBlocker { get; set; }
        public List<string> AdBlockUrls { get; set; } = new();
        public List<string> AdBlockWhitelist { get; set; } = new();
    }

    public class SettingsManager
    {
        public AppSettings CurrentSettings { get; private set; } = new();

        private static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenraRio", "NewsDesk", "settings.json");

        public async Task LoadSettingsAsync()
        {
            if (File.Exists(SettingsPath))
            {
                CurrentSettings = JsonSerializer.Deserialize<AppSettings>(await File.ReadAllTextAsync(SettingsPath)) ?? new AppSettings();
            }
            if (string.IsNullOrEmpty(CurrentSettings.DeviceId))
            {
                CurrentSettings.DeviceId = Guid.NewGuid().ToString("N");
                await SaveSettingsAsync();
            }
        }

        public async Task SaveSettingsAsync()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            await File.WriteAllTextAsync(SettingsPath, JsonSerializer.Serialize(CurrentSettings, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// Puts theme, font sizes and colours back to their defaults and leaves every other setting;
        /// nothing is saved until SaveSettingsAsync runs.
        /// </summary>
        public void ResetAppearance()
        {
            var d = new AppSettings();
            var s = CurrentSettings;
            s.AppTheme = d.AppTheme;
            s.FontSizeHeader = d.FontSizeHeader; s.FontSizeList = d.FontSizeList; s.FontSizeContent = d.FontSizeContent;
            s.UseCustomColors = d.UseCustomColors;
            s.BackgroundColor = d.BackgroundColor; s.WindowColor = d.WindowColor; s.TextColor = d.TextColor;
        }
    }
}
