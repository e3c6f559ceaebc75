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

        private static Dictionary<string, string> Read()
        {
            // A missing or unreadable file means every setting takes its default.
            try { return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(ConfigPath)) ?? new Dictionary<string, string>(); }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException) { return new Dictionary<string, string>(); }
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
                var values = Read();
                if (value == null) values.Remove(name); else values[name] = value;
                Storage.WriteText(ConfigPath, JsonConvert.SerializeObject(values, Formatting.Indented));
            }
        }

        internal static bool ShowTaskbarIcons { get { return GetConfigValue("showTaskbarIcons") != "false"; } }
    }
}
