using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace VelleTix.utils
{
    /// <summary>The data folder and the safe-write path every file of the program goes through.</summary>
    internal static class Storage
    {
        internal static string Root { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelleTix");

        internal static bool Incognito { get { return InitConfig.GetConfigValue("incognito") == "true"; } }

        /// <summary>Raised after notes were added, removed or replaced outside an open list.</summary>
        internal static event Action NotesChanged;

        internal static void NotifyNotesChanged() { NotesChanged?.Invoke(); }

        /// <summary>
        /// Writes a temp file beside the target, then moves it over the target, so a failed write
        /// never leaves a half-written file in its place.
        /// </summary>
        internal static void Write(string path, Action<string> writeTemp)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                writeTemp(temp);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        internal static void WriteText(string path, string text)
        {
            Write(path, temp => File.WriteAllText(temp, text, new UTF8Encoding(false)));
        }

        /// <summary>The note's metadata from path + ".meta.json"; a missing or broken file gives the defaults.</summary>
        internal static NoteMetadata Metadata(string path)
        {
            try { return JsonConvert.DeserializeObject<NoteMetadata>(File.ReadAllText(path + ".meta.json")) ?? new NoteMetadata(); }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException) { return new NoteMetadata(); }
        }
    }

    internal sealed class NoteMetadata
    {
        public int ThemeId { get; set; }
    }
}
