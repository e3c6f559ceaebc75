using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace VelleTix.utils
{
    /// <summary>Settings kept in config.json under Storage.Root; unset names fall back to defaults.</summary>
    internal static class InitConfig
    {
        private static readonly object gate = new object();

        private static string ConfigPath { get { return Path.Combine(Storage.Root, "config.json"); } }

        private static string Default(string name)
        {
            switch (name)
            {
                case "notesPath": return Path.Combine(Storage.Root, "notes");
                case "updateUrl": return UpdateNotice.VersionUrl;
                case "cloudUrl": return "https://app.example";
                case "ocrEngine": return "tesseract";
                case "incognito": return "false";
                case "showTaskbarIcons": return "true";
                default: return null;
            }
        }

        private static Dictionary<string, string> values;
        private static string loadedFrom;

        /// <summary>
        /// The settings, read once per data folder: the list asks for notesPath once per note, so
        /// the file is not read again on every lookup.
        /// </summary>
        private static Dictionary<string, string> Read()
        {
            if (values != null && loadedFrom == ConfigPath) return values;
            loadedFrom = ConfigPath;
            // A missing or unreadable file means every setting takes its default.
            try { values = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(ConfigPath)); }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException) { values = null; }
            return values = values ?? new Dictionary<string, string>();
        }

        internal static string GetConfigValue(string name)
        {
            lock (gate)
            {
                string value;
                return Read().TryGetValue(name, out value) && !string.IsNullOrEmpty(value) ? value : Default(name);
            }
        }

        /// <summary>Stores a value; null removes it so the default applies again.</summary>
        internal static void SetConfigValue(string name, string value)
        {
            lock (gate)
            {
                var changed = new Dictionary<string, string>(Read());
                if (value == null) changed.Remove(name); else changed[name] = value;
                Storage.WriteText(ConfigPath, JsonConvert.SerializeObject(changed, Formatting.Indented));
                // Kept only once written, so a failed write leaves the stored settings in force.
                values = changed;
            }
        }

        internal static bool ShowTaskbarIcons { get { return GetConfigValue("showTaskbarIcons") != "false"; } }
    }
}
