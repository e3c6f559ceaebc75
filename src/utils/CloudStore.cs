using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelleTix.utils
{
    /// <summary>The signed-in account and its tokens, kept in cloud/session.json.</summary>
    internal sealed class CloudSession
    {
        public string UserId { get; set; }
        public string SessionId { get; set; }
        public string DeviceId { get; set; }
        public string Email { get; set; }
        public string Nickname { get; set; }
        public string AvatarId { get; set; }
        public string Token { get; set; }
        public DateTime ExpiresUtc { get; set; }
        public string RefreshToken { get; set; }
        public DateTime RefreshExpiresUtc { get; set; }
        public string PendingRefreshToken { get; set; }
        public string PendingRefreshRequestId { get; set; }
        public string PendingUpgradeRequestId { get; set; }
        public bool ReauthenticationRequired { get; set; }

        internal CloudSession Copy() { return (CloudSession)MemberwiseClone(); }

        /// <summary>
        /// Reads a session answer of /auth/desktop/login, refresh or upgrade. Anything missing or
        /// malformed is refused, so a broken answer never replaces a working session.
        /// </summary>
        internal static CloudSession FromResponse(JObject response, string deviceId)
        {
            var user = response?["user"] as JObject;
            string userId = user?.Value<string>("id"), sessionId = response?.Value<string>("sessionId"), token = response?.Value<string>("accessToken"), refresh = response?.Value<string>("refreshToken");
            long expiresIn = response?.Value<long?>("expiresIn") ?? 0, refreshExpiresIn = response?.Value<long?>("refreshExpiresIn") ?? 0;
            if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(sessionId) || token?.Length != 43 || refresh?.Length != 43 || expiresIn <= 0 || refreshExpiresIn <= 0)
                throw new InvalidDataException("云端登录响应无效。");
            var now = DateTime.UtcNow;
            return new CloudSession
            {
                UserId = userId, SessionId = sessionId, DeviceId = deviceId,
                Email = user.Value<string>("email"), Nickname = user.Value<string>("nickname"), AvatarId = user.Value<string>("avatarId"),
                Token = token, ExpiresUtc = now.AddSeconds(expiresIn), RefreshToken = refresh, RefreshExpiresUtc = now.AddSeconds(refreshExpiresIn)
            };
        }
    }

    /// <summary>What one account's sync knows, kept in cloud/&lt;user id&gt;/state.json.</summary>
    internal sealed class CloudState
    {
        /// <summary>Note file name to its cloud record.</summary>
        public Dictionary<string, CloudRecord> Notes { get; set; } = new Dictionary<string, CloudRecord>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Remote versions that could not be installed yet, by remote id.</summary>
        public Dictionary<string, JObject> Deferred { get; set; } = new Dictionary<string, JObject>();
        public string Cursor { get; set; } = "0";
        public bool BootstrapComplete { get; set; }
        public string BootstrapCursor { get; set; }
        public string BootstrapAfter { get; set; }
    }

    internal sealed class CloudRecord
    {
        public string RemoteId { get; set; }
        public long Revision { get; set; }
        /// <summary>The upload id saved before an upload, so a repeated upload is answered, not applied twice.</summary>
        public string Pending { get; set; }
        public bool DeleteRequested { get; set; }
        public bool Deleted { get; set; }
        public string ConflictOf { get; set; }
        public string LocalHash { get; set; }
        public string LocalStamp { get; set; }
        public string IncomingHash { get; set; }
        public string IncomingFinalHash { get; set; }
        public string LastError { get; set; }
        public string ErrorStamp { get; set; }
        public bool RetryableError { get; set; }
        public bool LocalOnlyEmpty { get; set; }
    }

    /// <summary>
    /// The files of the cloud folder under Storage.Root: the session, each account's state, and
    /// which account each note file belongs to (owners.json).
    /// </summary>
    internal static class CloudStore
    {
        private static readonly object gate = new object();
        private static readonly Dictionary<string, KeyValuePair<string, string>> hashes = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, string> owners;
        private static string ownersPath;

        internal static string Root { get { return Path.Combine(Storage.Root, "cloud"); } }
        /// <summary>The signed-in account, whose notes CanShow lets through; null when signed out.</summary>
        internal static string UserId { get; set; }

        private static string SessionPath { get { return Path.Combine(Root, "session.json"); } }
        private static string StatePath(string userId)
        {
            // The id names a folder, so it must be a bare name.
            if (string.IsNullOrWhiteSpace(userId) || userId != Path.GetFileName(userId)) throw new InvalidDataException("云端账号编号无效。");
            return Path.Combine(Root, userId, "state.json");
        }

        private static T Read<T>(string path) where T : class
        {
            if (!File.Exists(path)) return null;
            try { return JsonConvert.DeserializeObject<T>(File.ReadAllText(path)); }
            catch (JsonException) { throw new InvalidDataException("云端同步记录已损坏，请重新登录。"); }
        }

        internal static CloudSession ReadSession() { return Read<CloudSession>(SessionPath); }
        internal static void SaveSession(CloudSession session) { Storage.WriteText(SessionPath, JsonConvert.SerializeObject(session, Formatting.Indented)); }
        internal static void ClearSession() { if (File.Exists(SessionPath)) File.Delete(SessionPath); }
        internal static CloudState ReadState(string userId) { return Read<CloudState>(StatePath(userId)) ?? new CloudState(); }
        internal static void SaveState(string userId, CloudState state) { Storage.WriteText(StatePath(userId), JsonConvert.SerializeObject(state)); }

        /// <summary>Size and write time, enough to tell that a file changed; null for a missing file.</summary>
        internal static string QuickStamp(string path)
        {
            var info = new FileInfo(path);
            return info.Exists ? info.Length + ":" + info.LastWriteTimeUtc.Ticks : null;
        }

        internal static string Hash(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                var hex = new StringBuilder(64);
                foreach (byte b in sha.ComputeHash(bytes)) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }

        /// <summary>The content hash and the theme, so a colour change also counts as an edit; reused while the stamp holds.</summary>
        internal static string FileHash(string path)
        {
            path = Path.GetFullPath(path);
            string stamp = QuickStamp(path);
            lock (gate) if (hashes.TryGetValue(path, out var cached) && cached.Key == stamp) return cached.Value;
            string hash = Hash(File.ReadAllBytes(path)) + ":" + Storage.Metadata(path).ThemeId;
            lock (gate) hashes[path] = new KeyValuePair<string, string>(stamp, hash);
            return hash;
        }

        /// <summary>Forgets a cached hash (the metadata may have changed without the .rtf); null forgets all.</summary>
        internal static void InvalidateHash(string path)
        {
            lock (gate) { if (path == null) hashes.Clear(); else hashes.Remove(Path.GetFullPath(path)); }
        }

        private static Dictionary<string, string> Owners
        {
            get
            {
                // Reloaded when the data folder changes, as the note index does.
                string path = Path.Combine(Root, "owners.json");
                if (owners == null || ownersPath != path) { owners = Read<Dictionary<string, string>>(path) ?? new Dictionary<string, string>(); ownersPath = path; }
                return owners;
            }
        }

        internal static void Claim(string name, string userId)
        {
            lock (gate)
            {
                if (Owners.TryGetValue(name, out var owner) && owner == userId) return;
                Owners[name] = userId;
                Storage.WriteText(ownersPath, JsonConvert.SerializeObject(owners));
            }
        }

        /// <summary>An unclaimed note belongs to whoever signs in; a claimed one only to its account.</summary>
        internal static bool BelongsTo(string name, string userId)
        {
            lock (gate) return !Owners.TryGetValue(name, out var owner) || owner == userId;
        }

        internal static bool CanShow(string path) { return BelongsTo(Path.GetFileName(path), UserId); }
    }
}
