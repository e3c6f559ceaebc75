/*
 * Keeps a per-note cache of title, summary and lowercased searchable text, keyed by file path and
 * persisted as index.json under Storage.Root, so a note's RTF is only re-read when its recorded
 * mtime (and, when known, size) no longer matches. Load returns one shared in-memory instance per
 * index path. TryGet, Set, Remove and PruneTo work on the map under a lock and bump a version
 * counter. Save writes a snapshot and clears the dirty flag only if nothing changed meanwhile.
 * FromText builds entries from plain text, and ReadPreview gets that text by loading the RTF into
 * a RichTextBox after embedded picture and object groups are swapped for a small placeholder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Linq;
using System.Text;

namespace VelleTix.utils
{
    // 便签元数据索引（启动加速核心）。
    // 用 index.json 缓存每个文件的 mtime → (标题, 摘要, 可搜索全文)。
    // 启动时只要文件 mtime 没变，就直接用缓存, 不必逐个打开 RTF 解析。
    internal class NoteIndex
    {
        /// <summary>
        /// One cached note; Mtime holds DateTime ticks so matching is exact.
        /// </summary>
        public class Entry
        {
            public long Mtime { get; set; }
            public string Title { get; set; }
            public string Summary { get; set; }
            public string SearchText { get; set; }
            // 预览器解析出的该文档「确无文本」。旧索引没有这个字段(默认 false)。
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public bool VerifiedEmpty { get; set; }
            /// <summary>
            /// An entry loaded from JSON without a Length keeps -1, which only matches lookups that
            /// also pass a negative length.
            /// </summary>
            public long Length { get; set; } = -1;
        }

        /// <summary>
        /// Shared instance handed out by Load; it is replaced only when Storage.Root yields a
        /// different index path.
        /// </summary>
        private static NoteIndex current;
        private static readonly object cacheLock = new object();
        private readonly string indexPath;
        private bool dirty;
        /// <summary>
        /// Counts every mutation so Save can tell whether edits landed while it was writing.
        /// </summary>
        private long version;
        private readonly object gate = new object();
        /// <summary>
        /// gate guards map, dirty and version and is held only briefly; saveGate serializes whole
        /// saves so two writes to index.json never overlap.
        /// </summary>
        private readonly object saveGate = new object();
        private readonly Dictionary<string, Entry> map = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        private NoteIndex(string path) { indexPath = path; }

        public static NoteIndex Load()
        {
            // 内存常驻：保存方持续改写同一对象，列表界面别再反复 JSON 反序列化一遍。
            string path = Path.Combine(Storage.Root, "index.json");
            lock (cacheLock)
            {
                if (current != null && string.Equals(current.indexPath, path, StringComparison.OrdinalIgnoreCase))
                    return current;
                var ni = new NoteIndex(path);
                try
                {
                    if (File.Exists(path))
                    {
                        // A missing, unparsable or null-deserializing file leaves the map empty,
                        // and the catch swallows errors so callers simply miss and reread notes
                        // from disk.
                        var dict = JsonConvert.DeserializeObject<Dictionary<string, Entry>>(File.ReadAllText(path));
                        if (dict != null)
                            foreach (var kv in dict) ni.map[kv.Key] = kv.Value;
                    }
                }
                catch { }
                // The new instance becomes current even when reading failed, so later calls don't
                // retry the file.
                return current = ni;
            }
        }

        // 若文件 mtime 没变, 拿到缓存；否则调用方需要重新读盘。
        public bool TryGet(string fileName, DateTime mtime, out string title, out string summary, out string searchText)
        {
            // Passing -1 skips the size check; on a miss all three outputs are null.
            var ok = TryGet(fileName, mtime, -1, out var e);
            title = e?.Title; summary = e?.Summary; searchText = e?.SearchText;
            return ok;
        }

        // 条目的 mtime 和大小都必须一致。大小未给出(负数)时不参与判定，兼容存量索引。
        internal bool TryGet(string fileName, DateTime mtime, long length, out Entry entry)
        {
            lock (gate)
            {
                // A hit also needs non-null SearchText that is either non-blank or marked
                // VerifiedEmpty, so an entry whose text is, say, "  " with VerifiedEmpty false
                // counts as stale and forces a reread.
                if (map.TryGetValue(fileName, out entry) && entry != null && entry.Mtime == mtime.Ticks
                    && (length < 0 || entry.Length == length) && entry.SearchText != null
                    && (entry.VerifiedEmpty || !string.IsNullOrWhiteSpace(entry.SearchText)))
                    return true;
                entry = null;
                return false;
            }
        }

        public void Set(string fileName, DateTime mtime, string title, string summary, string searchText)
        {
            long length;
            // The size is read through fileName as a path; if that fails, -1 is stored, which then
            // matches only size-less lookups.
            try { length = new FileInfo(fileName).Length; }
            catch { length = -1; }
            Set(fileName, new Entry { Mtime = mtime.Ticks, Length = length, Title = title, Summary = summary, SearchText = searchText });
        }

        internal void Set(string fileName, Entry entry)
        {
            // Replaces any entry under the same case-insensitive name and only marks the index for
            // the next Save; nothing is written here.
            lock (gate) { map[fileName] = entry; dirty = true; version++; }
        }

        // 保存链路已经持有正文；不要再让单文件保存重新读取刚写盘的 RTF。
        internal static void UpdateFromText(string path, string plainText)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists) return;
                // Uses the file's current LastWriteTime and size so the entry matches the next
                // TryGet for this file; on any error the previous entry stays.
                Load().Set(path, FromText(plainText, fi.LastWriteTime, fi.Length));
            }
            catch { }
        }

        internal static Entry FromText(string text, DateTime modified, long length)
        {
            text = text ?? "";
            var sample = new List<string>();
            using (var sr = new StringReader(text))
            {
                string ln;
                // Takes up to five non-blank lines, trimmed at the end; the first becomes the
                // title and the rest the summary.
                while (sample.Count < 5 && (ln = sr.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(ln)) continue;
                    ln = ln.TrimEnd();
                    if (ln.Length > 256)
                    {
                        // Cuts to 256 chars, or 255 when char 255 is a high surrogate so a
                        // surrogate pair isn't split; a 300-char line becomes 256 chars plus an
                        // ellipsis.
                        int cut = char.IsHighSurrogate(ln[255]) ? 255 : 256;
                        ln = ln.Substring(0, cut) + "…";
                    }
                    sample.Add(ln);
                }
            }
            return new Entry
            {
                Mtime = modified.Ticks,
                Length = length,
                Title = sample.Count > 0 ? sample[0] : "（空便签）",
                Summary = string.Join("\n", sample.Skip(1)),
                SearchText = text.ToLowerInvariant()
            };
        }

        internal static Entry ReadPreview(RichTextBox reader, string path, DateTime modified, long length)
        {
            // Clears the reused control so text from a previous note can't end up in this result.
            reader.Clear();
            var iso = Encoding.GetEncoding(28591);
            // The bytes go to a string and back with the same encoding so the RTF scanner works on
            // chars; embedded groups are replaced before loading, so only text reaches the
            // control.
            using (var stream = new MemoryStream(iso.GetBytes(TextOnlyRtf(iso.GetString(File.ReadAllBytes(path))))))
                reader.LoadFile(stream, RichTextBoxStreamType.RichText);
            var entry = FromText(reader.Text, modified, length);
            // Only this path marks blank text as verified, letting TryGet accept a truly empty
            // note instead of rereading it on every start.
            entry.VerifiedEmpty = string.IsNullOrWhiteSpace(entry.SearchText);
            return entry;
        }

        /// <summary>
        /// Control words are skipped whole, so an escaped brace or \bin data is never taken as a
        /// group start.
        /// </summary>
        internal static bool HasEmbeddedContent(string rtf)
        {
            if (string.IsNullOrEmpty(rtf)) return false;
            int i = 0;
            while (i < rtf.Length)
            {
                if (rtf[i] == '{' && IsEmbeddedContentGroup(rtf, i)) return true;
                if (rtf[i] == '\\') SkipControl(rtf, ref i);
                else i++;
            }
            return false;
        }

        /// <summary>
        /// Every embedded group becomes the same small fixed text group, leaving a marker where a
        /// picture or object was.
        /// </summary>
        internal static string TextOnlyRtf(string rtf) { return ReplaceEmbeddedContent(rtf, group => @"{\uc1 [\u22270?\u29255?]}"); }

        /// <summary>Hands each embedded group (picture or object), braces included, to replace and keeps what it returns.</summary>
        internal static string ReplaceEmbeddedContent(string rtf, Func<string, string> replace)
        {
            // Initial capacity is capped at 64K chars; the builder still grows as needed.
            var sb = new StringBuilder(Math.Min(rtf.Length, 64 * 1024));
            int i = 0;
            while (i < rtf.Length)
            {
                if (rtf[i] == '{' && IsEmbeddedContentGroup(rtf, i))
                {
                    // Depth starts at 1 for the opening brace, and skipped controls don't change
                    // it; an unclosed group runs to the end of the input and is still passed to
                    // replace.
                    int depth = 1, groupStart = i; i++;
                    while (i < rtf.Length && depth > 0)
                    {
                        if (rtf[i] == '\\') SkipControl(rtf, ref i);
                        else { if (rtf[i] == '{') depth++; else if (rtf[i] == '}') depth--; i++; }
                    }
                    sb.Append(replace(rtf.Substring(groupStart, i - groupStart)));
                }
                else if (rtf[i] == '\\') { int start = i; SkipControl(rtf, ref i); sb.Append(rtf, start, i - start); }
                else sb.Append(rtf[i++]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Matches a group whose first control word, optionally after \* and whitespace, is pict,
        /// object, shppict or nonshppict: "{\*\shppict" and "{ \pict" match, "{\rtf1" does not.
        /// </summary>
        private static bool IsEmbeddedContentGroup(string text, int start)
        {
            int pos = start + 1;
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
            if (pos + 1 < text.Length && text[pos] == '\\' && text[pos + 1] == '*')
            {
                pos += 2;
                while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
            }
            if (pos >= text.Length || text[pos++] != '\\') return false;
            int nameStart = pos;
            while (pos < text.Length && char.IsLetter(text[pos])) pos++;
            string keyword = text.Substring(nameStart, pos - nameStart);
            return keyword == "pict" || keyword == "object" || keyword == "shppict" || keyword == "nonshppict";
        }

        /// <summary>
        /// Advances from the backslash past one control: a symbol is one char, and \'hh is four
        /// chars in all. A word takes letters, an optional minus, digits and one delimiting space.
        /// For \binN, N raw chars follow too, clamped to the text end, so "\bin3 abc" ends after
        /// "abc".
        /// </summary>
        private static void SkipControl(string text, ref int position)
        {
            position++;
            if (position >= text.Length) return;
            if (!char.IsLetter(text[position])) { if (text[position] == '\'' && position + 2 < text.Length) position += 3; else position++; return; }
            int start = position;
            while (position < text.Length && char.IsLetter(text[position])) position++;
            bool binary = position - start == 3 && string.CompareOrdinal(text, start, "bin", 0, 3) == 0;
            if (position < text.Length && text[position] == '-') position++;
            int digits = position;
            while (position < text.Length && char.IsDigit(text[position])) position++;
            int count = 0;
            // A failed parse, such as an overflowing count, leaves count at 0, so no data is
            // skipped.
            if (binary) int.TryParse(text.Substring(digits, position - digits), out count);
            if (position < text.Length && text[position] == ' ') position++;
            if (binary && count > 0) position += Math.Min(count, text.Length - position);
        }

        /// <summary>
        /// Marks the index dirty only when an entry actually existed.
        /// </summary>
        public void Remove(string fileName)
        { lock (gate) { if (map.Remove(fileName)) { dirty = true; version++; } } }

        // 把索引收紧到「磁盘上现存文件」的交集。
        // GetFiles 之后调用一次本剔除, 让本地缓存与磁盘一致。
        public void PruneTo(IEnumerable<string> existingFiles)
        {
            // Matching is case-insensitive like the map, so names differing only in case count as
            // present.
            var alive = new HashSet<string>(existingFiles, StringComparer.OrdinalIgnoreCase);
            lock (gate)
            {
                // Iterates over a copy of the keys because removing from map while enumerating it
                // would throw.
                foreach (var k in new List<string>(map.Keys))
                    if (!alive.Contains(k)) { map.Remove(k); dirty = true; version++; }
            }
        }

        public void Save()
        {
            lock (saveGate)
            {
                // In incognito mode nothing is written and dirty stays set.
                if (Storage.Incognito) return; // 无痕：不落检索索引
                Dictionary<string, Entry> snapshot;
                long snapshotVersion;
                lock (gate)
                {
                    if (!dirty) return;
                    // Copying under gate lets serialization and the write run without blocking
                    // TryGet or Set; the Entry objects themselves are shared, not copied.
                    snapshot = new Dictionary<string, Entry>(map, StringComparer.OrdinalIgnoreCase);
                    snapshotVersion = version;
                }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(indexPath));
                    Storage.WriteText(indexPath, JsonConvert.SerializeObject(snapshot));
                    // If a change arrived during the write, dirty stays true so the next Save
                    // writes it; a failed write leaves dirty set as well.
                    lock (gate) { if (version == snapshotVersion) dirty = false; }
                }
                catch { }
            }
        }
    }
}
