using System;
using System.IO;
using System.Text.Json;

namespace Lyra.Desktop
{
    /// <summary>
    /// The desktop companion's preferences, one JSON file in its settings folder. Loading never throws: a missing or
    /// unreadable file gives the defaults. Save writes the file they were loaded from.
    /// </summary>
    public sealed class Settings
    {
        private string file = "";

        /// <summary>Lyra's home, chosen once at the first start.</summary>
        public string DataHome { get; set; } = global::Lyra.Core.DataHome.DefaultPath;
        /// <summary>The Sanctuary's address (web page, bridge, release feed), ending in '/'.</summary>
        public string Sanctuary { get; set; } = "https://sanctuary.example/";
        public string? LocalModel { get; set; }
        public string? Voice { get; set; }
        public bool ReadAloud { get; set; }
        public bool PullOnLaunch { get; set; }
        public bool PullConsentGiven { get; set; }
        public bool HardwareShareOn { get; set; }
        public bool HardwareShareConsent { get; set; }
        public int HardwareShareMinutes { get; set; } = 5;

        public static Settings Load(string path)
        {
            Settings? s = null;
            try
            {
                if (File.Exists(path)) s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path));
            }
            catch (Exception)
            {
                // unreadable: the defaults, and the next Save writes over it
            }
            s ??= new Settings();
            s.file = path;
            return s;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
