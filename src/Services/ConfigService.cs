/*
 * Reads and writes the whole AppConfig as indented UTF-8 JSON in a fixed file under the user's
 * application data folder, and falls back to the defaults whenever the file cannot be used.
 */
using Newtonsoft.Json;
using ServiceMonitorPro.Wpf.Models;
using System;
using System.IO;
using System.Text;

namespace ServiceMonitorPro.Wpf.Services
{
    public class ConfigService
    {
        public ConfigService()
        {
            ConfigFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ServiceMonitorPro",
                "config.json");
        }

        public string ConfigFilePath { get; private set; }

        /// <summary>
        /// A missing, empty or unreadable file gives the first-run values; this never throws,
        /// because MainWindow's constructor does not catch.
        /// </summary>
        public AppConfig Load()
        {
            try
            {
                if (!File.Exists(ConfigFilePath))
                    return new AppConfig();

                AppConfig config = JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(ConfigFilePath, Encoding.UTF8));
                // An empty file, or the JSON literal null, deserializes to null, which also gives
                // the defaults.
                return config ?? new AppConfig();
            }
            catch
            {
                return new AppConfig();
            }
        }

        public void Save(AppConfig config)
        {
            // The folder may not exist before the first save; unlike Load, any write error here is
            // thrown to the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, JsonConvert.SerializeObject(config, Formatting.Indented), Encoding.UTF8);
        }
    }
}
