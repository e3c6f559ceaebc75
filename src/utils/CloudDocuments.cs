using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace VelleTix.utils
{
    /// <summary>
    /// Turns a note file into the cloud's document and back. Each embedded group (a picture or
    /// object, as NoteIndex detects them) goes up on its own to /images/{sha256} and the text
    /// keeps only a reference group, {\*\cloudimage sha256}, which RTF readers skip.
    /// </summary>
    internal static class CloudDocuments
    {
        // Code page 28591 maps every byte to one char and back, so the raw RTF survives as a string.
        private static readonly Encoding Raw = Encoding.GetEncoding(28591);
        private static readonly Regex Reference = new Regex(@"\{\\\*\\cloudimage ([0-9a-f]{64})\}");

        internal static async Task<JObject> Export(byte[] rtf, int themeId, CloudApi api, string token, CancellationToken cancel)
        {
            var groups = new Dictionary<string, byte[]>();
            string text = NoteIndex.ReplaceEmbeddedContent(Raw.GetString(rtf), group =>
            {
                byte[] bytes = Raw.GetBytes(group);
                string hash = CloudStore.Hash(bytes);
                groups[hash] = bytes;
                return @"{\*\cloudimage " + hash + "}";
            });
            foreach (var pair in groups) await api.Bytes("/images/" + pair.Key, pair.Value, token, HttpMethod.Put, cancel);
            return new JObject { ["themeId"] = themeId, ["rtf"] = text, ["images"] = new JArray(groups.Keys.ToArray()) };
        }

        /// <summary>The document's RTF with every listed picture fetched (and checked against its hash) and put back in place.</summary>
        internal static async Task<string> Import(JObject document, CloudApi api, string token, CancellationToken cancel)
        {
            string rtf = document?.Value<string>("rtf") ?? throw new InvalidDataException("云端便签内容无效。");
            var groups = new Dictionary<string, string>();
            foreach (var hash in (document["images"] as JArray ?? new JArray()).Select(item => ((string)item ?? "").ToLowerInvariant()).Distinct())
            {
                byte[] bytes = await api.Bytes("/images/" + hash, null, token, HttpMethod.Get, cancel);
                if (CloudStore.Hash(bytes) != hash) throw new InvalidDataException("云端图片校验失败。");
                groups[hash] = Raw.GetString(bytes);
            }
            // A reference the document does not list is left as it is, an ignored destination.
            return Reference.Replace(rtf, match => groups.TryGetValue(match.Groups[1].Value, out var group) ? group : match.Value);
        }

        internal static Task<byte[]> NativeBytes(string imported, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            if (!imported.StartsWith(@"{\rtf", StringComparison.Ordinal)) throw new InvalidDataException("云端便签不是有效的 RTF 文档。");
            return Task.FromResult(Raw.GetBytes(imported));
        }
    }

    /// <summary>
    /// When the timer starts a pass: an upload shortly after the last save, a pull every minute,
    /// and no pass while one runs. The first pass after a start or a sign-in also uploads.
    /// </summary>
    internal sealed class SyncSchedule
    {
        private static readonly TimeSpan UploadDelay = TimeSpan.FromSeconds(2), PullInterval = TimeSpan.FromMinutes(1), RetryDelay = TimeSpan.FromSeconds(30);
        private DateTime? uploadAt = DateTime.MinValue;
        private DateTime nextPull = DateTime.MinValue, lastSave = DateTime.MinValue;
        private bool active;

        internal bool IsDue(DateTime now) { return !active && (now >= nextPull || UploadDue(now)); }
        internal bool UploadDue(DateTime now) { return uploadAt <= now; }
        internal void Saved(DateTime now) { lastSave = now; uploadAt = now + UploadDelay; }
        internal void Reset() { uploadAt = nextPull = lastSave = DateTime.MinValue; active = false; }
        internal void Started() { active = true; }

        /// <summary>
        /// A pass that began at started ended. A save made during the pass keeps its upload due;
        /// a failed upload is tried again after a while rather than every second.
        /// </summary>
        internal void Ended(DateTime started, DateTime now, bool uploaded, bool failed)
        {
            active = false;
            nextPull = now + (failed ? RetryDelay : PullInterval);
            if (uploaded && lastSave < started) uploadAt = failed ? now + RetryDelay : (DateTime?)null;
        }
    }
}
