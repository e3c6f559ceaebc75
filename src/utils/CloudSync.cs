using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace VelleTix.utils
{
    internal sealed partial class CloudSync : IDisposable
    {
        /// <summary>
        /// Points to the most recently constructed instance; Dispose clears it only if it still
        /// refers to this one.
        /// </summary>
        internal static CloudSync Current { get; private set; }
        /// <summary>
        /// Per-user sync index from CloudStore: Notes keyed by bare file name, Deferred remote
        /// payloads keyed by remote id, and cursors. It is null while signed out.
        /// </summary>
        CloudState state;
        readonly CloudApi api;
        internal CloudSession Session { get; private set; }
        internal bool NeedsLogin { get; private set; }
        /// <summary>
        /// Cancelled by SignIn, SignOut and Dispose so that an in-flight run stops before they take
        /// over.
        /// </summary>
        CancellationTokenSource running;
        /// <summary>
        /// SignIn and SignOut take gate first and authGate second, always in that order.
        /// </summary>
        readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        readonly SemaphoreSlim authGate = new SemaphoreSlim(1, 1);
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
        readonly SyncSchedule schedule = new SyncSchedule();
        /// <summary>
        /// After the upgrade endpoint answers 404, the legacy token is reused without another
        /// upgrade request until this moment.
        /// </summary>
        DateTime legacyUpgradeRetryUtc = DateTime.MinValue;
        /// <summary>
        /// Counts finished network attempts in EnsureAccess. A caller that queued behind an attempt
        /// can see that it finished and rethrow lastAuthFailure instead of repeating the request.
        /// </summary>
        int authAttempt;
        Exception lastAuthFailure;
        /// <summary>
        /// Name of the note currently being synced; NoteStatus reports it as in progress.
        /// </summary>
        string activeFile;
        bool retryTodos;
        string todoStatus;
        internal bool Busy { get; private set; }
        internal DateTime? LastSyncUtc { get; private set; }
        internal string Status { get; private set; } = "未登录";
        internal event Action Changed;
        bool disposed;
        /// <summary>
        /// Returns null for files outside the signed-in user's set. Otherwise the checks run in
        /// priority order: login required, then no record, then in progress, then a failure, then
        /// local-only, then synced or pending. A failure or local-only flag counts only while the
        /// file's quick stamp still equals the stamp recorded with it, so editing the file drops
        /// that label. For example, a record with Revision 3, no Pending, no delete request and a
        /// matching LocalStamp is synced, while Revision 0 stays pending.
        /// </summary>
        internal string NoteStatus(string name)
        {
            if (Session == null) return null;
            name = Path.GetFileName(name);
            if (!CloudStore.BelongsTo(name, Session.UserId)) return null;
            if (NeedsLogin) return "需重新登录";
            CloudRecord record;
            if (state == null || !state.Notes.TryGetValue(name, out record)) return "待同步";
            var stamp = CloudStore.QuickStamp(PathOf(name));
            if (activeFile == name) return "同步中";
            if (record.LastError != null && record.ErrorStamp == stamp) return "同步失败";
            if (record.LocalOnlyEmpty && record.LocalStamp == stamp) return "仅本地";
            return record.Revision > 0 && record.Pending == null && !record.DeleteRequested && record.LocalStamp == stamp ? "已同步" : "待同步";
        }
        internal string NoteError(string name)
        {
            name = Path.GetFileName(name);
            CloudRecord record;
            // The failed status can only be returned when state is non-null, so the lookup here
            // cannot dereference null.
            return NoteStatus(name) == "同步失败" && state.Notes.TryGetValue(name, out record) ? record.LastError : null;
        }
        /// <summary>
        /// Pass start false to leave the timer stopped. The token callbacks are wired before the
        /// session is read. If reading the stored session or state throws, the error text becomes
        /// Status and login is required.
        /// </summary>
        internal CloudSync(CloudApi api = null, bool start = true)
        {
            this.api = api ?? new CloudApi(null);
            Current = this;
            this.api.AccessToken = token => EnsureAccess(null, token);
            // The second callback receives the token the server just rejected, so EnsureAccess
            // will not hand that same token back.
            this.api.RenewAccessToken = (rejected, token) => EnsureAccess(rejected, token);
            try { Session = CloudStore.ReadSession(); CloudStore.UserId = Session?.UserId; if (Session != null) { state = CloudStore.ReadState(Session.UserId); NeedsLogin = Session.ReauthenticationRequired; Status = NeedsLogin ? "登录已失效，本机内容已保留，请重新登录" : "已登录，等待连接云端"; } }
            catch (Exception error) { Status = error.Message; NeedsLogin = true; }
            TodoStore.Changed += TodoChanged;
            // A tick starts a run only when the schedule says one is due. The schedule also
            // supplies the first RunSync argument, which SyncNow always passes as true.
            timer.Tick += async (s, e) => { var now = DateTime.UtcNow; if (schedule.IsDue(now)) await RunSync(schedule.UploadDue(now), false); };
            if (start) timer.Start();
        }
        /// <summary>
        /// Status is still updated after Dispose; only the Changed event is suppressed.
        /// </summary>
        void Update(string status) { Status = status; if (!disposed) Changed?.Invoke(); }
        /// <summary>
        /// Server error codes that mean the stored credentials can never work again. Each one makes
        /// EnsureAccess switch to login-required.
        /// </summary>
        static bool InvalidCredential(CloudApiException error) { return error.Code == "session_revoked" || error.Code == "refresh_expired" || error.Code == "refresh_revoked" || error.Code == "refresh_reused" || error.Code == "account_disabled" || error.Code == "invalid_credentials" || error.Code == "session_expired" || error.Code == "legacy_expired"; }
        /// <summary>
        /// Replaces Session with a copy that has all tokens and pending request ids cleared, and
        /// saves that copy. Local notes are kept. Because the session object changes, an in-flight
        /// EnsureAccess fails its ReferenceEquals check and discards its result.
        /// </summary>
        void RequireLogin()
        {
            if (Session == null) return;
            var marked = Session.Copy();
            marked.Token = marked.RefreshToken = marked.PendingRefreshToken = null;
            marked.PendingUpgradeRequestId = marked.PendingRefreshRequestId = null;
            marked.ReauthenticationRequired = true;
            Session = marked;
            NeedsLogin = true;
            CloudStore.SaveSession(marked);
            Update("登录已失效，本机内容已保留，请重新登录");
        }
        /// <summary>
        /// Reads the attempt counter before waiting on authGate. If another caller finished an
        /// attempt in the meantime and that attempt failed, this call rethrows the same failure
        /// instead of sending a new request.
        /// </summary>
        async Task<string> EnsureAccess(string rejectedToken, CancellationToken cancel)
        {
            var observedAttempt = Volatile.Read(ref authAttempt);
            await authGate.WaitAsync(cancel);
            var attempted = false;
            try
            {
                var session = Session;
                if (disposed) throw new OperationCanceledException();
                if (session == null || NeedsLogin || session.ReauthenticationRequired) throw new CloudApiException(401, "请重新登录，本机内容已保留。", "session_revoked");
                bool refresh = !string.IsNullOrEmpty(session.RefreshToken), upgrading = !string.IsNullOrEmpty(session.PendingRefreshRequestId);
                // Reuses the current token only if all of these hold: the session has a refresh
                // token, no refresh is pending, the token has 43 characters, it expires more than
                // 45 seconds from now, and it is not the token the server just rejected.
                if (refresh && !upgrading && session.Token?.Length == 43 && session.ExpiresUtc > DateTime.UtcNow.AddSeconds(45) && (rejectedToken == null || rejectedToken != session.Token)) return session.Token;
                if (!refresh && session.ExpiresUtc <= DateTime.UtcNow) { RequireLogin(); throw new CloudApiException(401, "原有登录已过期，请重新登录。", "legacy_expired"); }
                // This expiry check is skipped while a refresh is pending, so an interrupted
                // refresh is always resent.
                if (refresh && !upgrading && session.RefreshExpiresUtc <= DateTime.UtcNow) { RequireLogin(); throw new CloudApiException(401, "长期未连接云端，请重新登录。", "refresh_expired"); }
                // During the back-off that follows a 404, the legacy token is returned unchanged
                // unless the server has rejected it.
                if (!refresh && legacyUpgradeRetryUtc > DateTime.UtcNow && rejectedToken == null) return session.Token;
                if (observedAttempt != authAttempt && lastAuthFailure != null) ExceptionDispatchInfo.Capture(lastAuthFailure).Throw();
                // Set only once this call is about to contact the server. Only then is a failure
                // recorded and the attempt counter incremented.
                attempted = true;
                lastAuthFailure = null;
                var requested = session.Copy();
                JObject response;
                if (refresh)
                {
                    // The new request id and the refresh token are saved before the request goes
                    // out. If the call is interrupted, the next call finds PendingRefreshRequestId
                    // set and resends the same token and id.
                    if (!upgrading)
                    {
                        requested.PendingRefreshRequestId = Guid.NewGuid().ToString();
                        requested.PendingRefreshToken = requested.RefreshToken;
                        CloudStore.SaveSession(requested);
                        Session = requested;
                    }
                    Session = requested;
                    // The refresh request carries no bearer token; the refresh token travels in
                    // the body.
                    response = await api.Json("/auth/desktop/refresh", new { refreshToken = requested.PendingRefreshToken, requestId = requested.PendingRefreshRequestId }, null, null, cancel);
                }
                else
                {
                    // Upgrades a session that has no refresh token. As with refresh, the request
                    // id and device id are persisted before the call, so a retry reuses them.
                    if (string.IsNullOrEmpty(requested.PendingUpgradeRequestId))
                    {
                        requested.PendingUpgradeRequestId = Guid.NewGuid().ToString();
                        requested.DeviceId = requested.DeviceId ?? Guid.NewGuid().ToString();
                        CloudStore.SaveSession(requested);
                        Session = requested;
                    }
                    Session = requested;
                    try
                    {
                        response = await api.Json("/auth/desktop/upgrade", new { requestId = requested.PendingUpgradeRequestId, deviceName = Environment.MachineName, deviceId = requested.DeviceId }, requested.Token, null, cancel);
                    }
                    catch (CloudApiException error) when (error.Status == 404)
                    {
                        // A 404 starts a five-minute back-off. The legacy token keeps working,
                        // unless the caller reported that token as rejected, in which case the
                        // error propagates.
                        legacyUpgradeRetryUtc = DateTime.UtcNow.AddMinutes(5);
                        if (rejectedToken != null) throw;
                        return requested.Token;
                    }
                }
                var renewed = CloudSession.FromResponse(response, requested.DeviceId);
                // The renewed session must belong to the same user, and a refresh must also keep
                // the same session id. A mismatch forces login.
                if (renewed.UserId != requested.UserId || refresh && renewed.SessionId != requested.SessionId) { RequireLogin(); throw new InvalidDataException("续期账号校验不一致，已停止同步。"); }
                cancel.ThrowIfCancellationRequested();
                // If SignIn, SignOut or RequireLogin replaced Session while the request was
                // running, the renewed session is dropped.
                if (disposed || !ReferenceEquals(Session, requested)) throw new OperationCanceledException();
                CloudStore.SaveSession(renewed);
                Session = renewed;
                return renewed.Token;
            }
            catch (CloudApiException error)
            {
                // The failure is recorded for callers queued behind this attempt. Codes such as
                // refresh_reused also force login.
                if (attempted) lastAuthFailure = error;
                if (InvalidCredential(error)) RequireLogin();
                throw;
            }
            catch (Exception error)
            {
                // Cancellations are not recorded, so queued callers make their own attempt rather
                // than inheriting another caller's cancel.
                if (attempted && !(error is OperationCanceledException)) lastAuthFailure = error;
                throw;
            }
            finally { if (attempted) Interlocked.Increment(ref authAttempt); authGate.Release(); }
        }
        string DirectoryPath { get { return InitConfig.GetConfigValue("notesPath"); } }
        /// <summary>
        /// Index names come from persisted data, so they must be bare .rtf names. For example,
        /// "..\x.rtf" differs from its GetFileName result "x.rtf" and is rejected.
        /// </summary>
        string PathOf(string name)
        {
            if (name != Path.GetFileName(name) || !name.EndsWith(".rtf", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("同步索引中的文件名无效。");
            return Path.Combine(DirectoryPath, name);
        }
        /// <summary>
        /// Needs a non-null Session; callers run only while signed in.
        /// </summary>
        void Persist() { CloudStore.SaveState(Session.UserId, state); }
        internal string DisplayTitle(string filename, string title)
        {
            return state != null && state.Notes.TryGetValue(filename, out var record) && record.ConflictOf != null ? title + "（冲突副本）" : title;
        }
        /// <summary>
        /// The cached hash is invalidated even in incognito mode or when signed out. While a run is
        /// busy, only Changed is raised, so the run's own status text is not overwritten.
        /// </summary>
        internal void Saved(string path = null)
        {
            CloudStore.InvalidateHash(path);
            if (Session == null || Storage.Incognito || NeedsLogin) return;
            schedule.Saved(DateTime.UtcNow);
            if (!Busy) Update("本机已保存，等待同步"); else if (!disposed) Changed?.Invoke();
        }
        void TodoChanged() { Saved(); }
        /// <summary>
        /// Saves every open note window from a snapshot; All stops at the first window that fails
        /// to save.
        /// </summary>
        internal static bool FlushOpen() { return Application.OpenForms.OfType<note>().ToArray().All(form => form.SaveCurrentNoteSafe()); }
        /// <summary>
        /// Cancels any running sync, then takes both locks. Open notes are flushed first so that
        /// nothing unsaved is switched away.
        /// </summary>
        internal async Task SignIn(CloudSession session)
        {
            if (Storage.Incognito) throw new InvalidOperationException("无痕模式下不启用账号同步。");
            running?.Cancel();
            await gate.WaitAsync();
            await authGate.WaitAsync();
            try
            {
                if (!FlushOpen()) throw new IOException("便签尚未保存，请先处理保存失败提示。");
                // The new account's state is read before the session is saved. If the read throws,
                // neither the stored session nor the current account changes.
                var loadedState = CloudStore.ReadState(session.UserId);
                CloudStore.SaveSession(session);
                Session = session;
                state = loadedState;
                CloudStore.UserId = session.UserId;
                NeedsLogin = false;
                retryTodos = false;
                todoStatus = null;
                legacyUpgradeRetryUtc = DateTime.MinValue;
                lastAuthFailure = null;
                // Closes note windows whose files CloudStore no longer shows for the new account.
                CloseOtherAccountNotes();
                Storage.NotifyNotesChanged();
                schedule.Reset();
                Update("已登录，等待同步");
            }
            finally { authGate.Release(); gate.Release(); }
            // Runs only after both locks are released.
            await SyncNow();
        }
        static void CloseOtherAccountNotes() { foreach (var form in Application.OpenForms.OfType<note>().ToArray()) if (form.FilePath != null && !CloudStore.CanShow(form.FilePath)) form.Close(); }
        /// <summary>
        /// Local sign-out happens first and does not depend on the network. The server logout is
        /// best effort, bounded to three seconds, and uses the old session's tokens.
        /// </summary>
        internal async Task SignOut()
        {
            running?.Cancel(); await gate.WaitAsync(); await authGate.WaitAsync();
            try
            {
                if (!FlushOpen()) throw new IOException("便签尚未保存，暂不能退出账号。");
                var old = Session;
                CloudStore.ClearSession(); Session = null; state = null; CloudStore.UserId = null; NeedsLogin = false; retryTodos = false; todoStatus = null; schedule.Reset(); CloseOtherAccountNotes(); Storage.NotifyNotesChanged();
                Update("已退出，本地副本仍保留在原目录");
                if (old != null)
                {
                using (var bounded = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
                    try {
                        // Prefers PendingRefreshToken when one is set. Only tokens of 43
                        // characters are sent; a network failure changes nothing except the status
                        // text.
                        if (old.RefreshToken?.Length == 43) await api.Json("/auth/desktop/logout", new { refreshToken = old.PendingRefreshToken ?? old.RefreshToken }, null, null, bounded.Token);
                        else if (old.Token?.Length == 43) await api.Json("/auth/logout", new { }, old.Token, null, bounded.Token);
                    } catch (Exception) { Update("已在本机退出；网络未连接，云端设备可在官网撤销"); }
                }
            }
            finally { authGate.Release(); gate.Release(); }
        }
        /// <summary>
        /// Acts only on files already in the index. The delete request is persisted and scheduled
        /// even while login is required, so it syncs after the next sign-in.
        /// </summary>
        internal void Deleted(string path)
        {
            if (Session == null || state == null || !state.Notes.TryGetValue(Path.GetFileName(path), out var record)) return;
            record.DeleteRequested = true; Persist(); schedule.Saved(DateTime.UtcNow);
            Update(NeedsLogin ? "本机删除已保存，重新登录后继续同步" : "删除操作等待同步");
        }
        internal Task SyncNow(bool retryFailures = false) { return RunSync(true, retryFailures); }
        async Task<string> PushTodos(CancellationToken cancel)
        {
            var owner = Session.UserId;
            if (!TodoStore.TryFlush()) throw new IOException("待办尚未保存，暂缓同步。");
            if (!TodoStore.HasPendingCloudChanges(owner)) return null;
            if (!await api.SupportsTodoSync(cancel)) return "当前服务暂不支持待办同步";
            cancel.ThrowIfCancellationRequested();
            var batch = new JArray();
            var sent = new List<TodoItem>();
            var bytes = 0;
            var skipped = 0;
            foreach (var item in TodoStore.PrepareCloudChanges(owner))
            {
                var payload = item.DeletedAt != null
                    ? JObject.FromObject(new { id = item.CloudId, revision = item.CloudRevision, deletedAt = item.DeletedAt.Value.ToUniversalTime() })
                    : JObject.FromObject(new { id = item.CloudId, revision = item.CloudRevision, text = item.Text, createdAt = (item.Created == default ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc) : item.Created.ToUniversalTime()), dueAt = item.Due?.ToUniversalTime(), done = item.Done, doneAt = item.DoneAt?.ToUniversalTime(), repeat = (int)item.Repeat });
                // Each item counts one byte beyond its compact JSON length.
                var payloadBytes = Encoding.UTF8.GetByteCount(payload.ToString(Formatting.None)) + 1;
                // Live items are skipped if their text is blank, contains NUL, or exceeds 262144
                // UTF-8 bytes. Skipped items are never acknowledged, so they remain local changes.
                if (item.DeletedAt == null && (string.IsNullOrWhiteSpace(item.Text) || item.Text.IndexOf('\0') >= 0 || Encoding.UTF8.GetByteCount(item.Text) > 262144)) { skipped++; continue; }
                if (sent.Count == 50 || bytes + payloadBytes > 3145728) { await PushTodoBatch(batch, sent, owner, cancel); batch = new JArray(); sent.Clear(); bytes = 0; }
                batch.Add(payload);
                sent.Add(item);
                bytes += payloadBytes;
            }
            if (sent.Count > 0) await PushTodoBatch(batch, sent, owner, cancel);
            return skipped == 0 ? null : skipped + " 条待办超出云端内容限制或为空，本机已保留";
        }
        /// <summary>
        /// The batch is acknowledged only after the response has ok true. Cancellation is checked
        /// again after the call, so a cancelled run never acknowledges a batch.
        /// </summary>
        async Task PushTodoBatch(JArray batch, IReadOnlyList<TodoItem> sent, string owner, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            var response = await api.Json("/todos", new JObject { ["todos"] = batch }, Session.Token, null, cancel);
            cancel.ThrowIfCancellationRequested();
            if (!response.Value<bool?>("ok").GetValueOrDefault()) throw new InvalidDataException("待办同步响应无效。");
            TodoStore.AcknowledgeCloudChanges(owner, sent);
        }
        /// <summary>
        /// Runs only for an index that has never synced (cursor "0"). It pages 20 notes at a time.
        /// The first page's cursor is pinned in BootstrapCursor, and every later page must report
        /// the same value. Each page is persisted, so a restart resumes from BootstrapAfter. When
        /// no pages remain, the pinned cursor becomes state.Cursor. A service without bootstrap
        /// support just marks it complete.
        /// </summary>
        async Task Bootstrap(CancellationToken cancel)
        {
            if (state.BootstrapComplete || state.Cursor != "0") return;
            if (!await api.SupportsBootstrap(cancel)) { state.BootstrapComplete = true; Persist(); return; }
            Update("正在下载云端便签…");
            bool more;
            do
            {
                var endpoint = "/sync/bootstrap?limit=20";
                if (state.BootstrapCursor != null) endpoint += "&cursor=" + Uri.EscapeDataString(state.BootstrapCursor);
                if (state.BootstrapAfter != null) endpoint += "&after=" + Uri.EscapeDataString(state.BootstrapAfter);
                var response = await api.Json(endpoint, null, Session.Token, null, cancel);
                var cursor = response.Value<string>("cursor");
                var after = response.Value<string>("nextAfter");
                long parsedCursor;
                if (!long.TryParse(cursor, out parsedCursor) || parsedCursor < 0 || state.BootstrapCursor != null && state.BootstrapCursor != cursor) throw new InvalidDataException("云端初次同步检查点无效。");
                more = response.Value<bool>("hasMore");
                if (more)
                {
                    Guid parsed;
                    // When more pages follow, nextAfter must be a GUID in D format and must differ
                    // from the previous one, so paging cannot stand still.
                    if (!Guid.TryParseExact(after, "D", out parsed) || after == state.BootstrapAfter) throw new InvalidDataException("云端初次同步分页无效。");
                }
                if (state.BootstrapCursor == null) { state.BootstrapCursor = cursor; Persist(); }
                // Receive defers notes that fail, so one bad note does not stop the page.
                foreach (var item in response["notes"] as JArray ?? throw new InvalidDataException("云端便签列表无效。")) await Receive((JObject)item, cancel);
                state.BootstrapAfter = more ? after : null;
                if (!more) { state.Cursor = cursor; state.BootstrapComplete = true; state.BootstrapCursor = null; }
                Persist();
            } while (more);
            Update("正在同步…");
        }
        /// <summary>
        /// Errors that affect only a single note: invalid data, IO, or HTTP 400, 413 or 422.
        /// Receive defers these instead of aborting the run.
        /// </summary>
        static bool NoteFailure(Exception error) { return error is InvalidDataException || error is IOException || error is CloudApiException api && (api.Status == 400 || api.Status == 413 || api.Status == 422); }
        static string FailureMessage(Exception error) { return (error as CloudApiException)?.Status == 413 ? "图片或便签超过云端大小限制；本机原图已保留。" : error.Message; }
        /// <summary>
        /// Accepts the last installed hash, or either hash recorded before an install began. This
        /// lets a file left by an interrupted install still match.
        /// </summary>
        static bool MatchesLocal(CloudRecord record, string hash) { return hash == record.LocalHash || record.IncomingHash != null && (hash == record.IncomingHash || hash == record.IncomingFinalHash); }
        /// <summary>
        /// Requires open notes to be saved and no pending upload or delete. These checks run again
        /// after the file is hashed on a worker thread, and the quick stamp must be unchanged
        /// across the hash. A missing file counts as installable.
        /// </summary>
        async Task<bool> CanInstall(string path, CloudRecord record, CancellationToken cancel)
        {
            if (!FlushOpen() || record.Pending != null || record.DeleteRequested) return false;
            string stamp = CloudStore.QuickStamp(path), hash = File.Exists(path) ? await Task.Run(() => CloudStore.FileHash(path), cancel) : null;
            return FlushOpen() && stamp == CloudStore.QuickStamp(path) && record.Pending == null && !record.DeleteRequested && (hash == null || MatchesLocal(record, hash));
        }
        async Task Receive(JObject remote, CancellationToken cancel)
        {
            var id = Guid.Parse((string)remote["id"]).ToString();
            // A deferred copy with a higher revision replaces the older payload that just arrived.
            if (state.Deferred.TryGetValue(id, out var deferred) && (long)deferred["revision"] > (long)remote["revision"]) remote = deferred;
            bool changed = false;
            try
            {
                await Apply(remote, cancel);
                changed = state.Deferred.Remove(id);
            }
            catch (Exception error) when (NoteFailure(error))
            {
                // Stores the payload for a later retry. The index is marked changed only if the
                // stored payload differs, which avoids needless writes.
                if (!state.Deferred.TryGetValue(id, out var current) || !JToken.DeepEquals(remote, current)) { state.Deferred[id] = (JObject)remote.DeepClone(); changed = true; }
                var record = state.Notes.Values.FirstOrDefault(candidate => candidate.RemoteId == id);
                if (record != null && (error is InvalidDataException || error is CloudApiException))
                {
                    var path = state.Notes.First(pair => pair.Value == record).Key;
                    var message = FailureMessage(error);
                    var stamp = CloudStore.QuickStamp(PathOf(path));
                    // Errors are recorded as not retryable, together with the file's current
                    // stamp, so NoteStatus shows the failure until the file changes.
                    if (record.LastError != message || record.ErrorStamp != stamp || record.RetryableError != false) { record.LastError = message; record.ErrorStamp = stamp; record.RetryableError = false; changed = true; }
                }
            }
            if (changed) Persist();
        }
        /// <summary>
        /// Matches the local file by RemoteId. Revisions that are not newer are ignored unless
        /// force is set, and force also skips the unsaved-change check.
        /// </summary>
        async Task Apply(JObject remote, CancellationToken cancel, bool force = false)
        {
            var id = Guid.Parse((string)remote["id"]).ToString();
            var match = state.Notes.FirstOrDefault(pair => pair.Value.RemoteId == id);
            var name = match.Key ?? "cloud-" + id + ".rtf";
            // A new note is named "cloud-<id>.rtf". If that name is already indexed or on disk, a
            // random 32-hex suffix is added.
            if (match.Key == null && (state.Notes.ContainsKey(name) || File.Exists(PathOf(name)))) name = "cloud-" + id + "-" + Guid.NewGuid().ToString("N") + ".rtf";
            var record = match.Value ?? new CloudRecord { RemoteId = id };
            var revision = (long)remote["revision"];
            if (revision <= record.Revision && !force) return;
            var path = PathOf(name);
            foreach (var open in Application.OpenForms.OfType<note>().Where(form => form.FilePath == Path.GetFullPath(path)).ToArray()) if (!open.SaveCurrentNoteSafe()) throw new IOException("打开的便签尚未保存，暂缓接收云端版本。");
            if (!force && !await CanInstall(path, record, cancel)) throw new IOException("便签仍有本机修改，稍后合并云端版本。");
            bool deleted = remote["deletedAt"] != null && remote["deletedAt"].Type != JTokenType.Null;
            if (deleted)
            {
                if (File.Exists(path))
                {
                    // The deleted file is first copied into the user's recycle folder, named by
                    // remote id and revision.
                    Storage.Write(Path.Combine(CloudStore.Root, Session.UserId, "recycle", id + "-" + revision + ".rtf"), temp => File.Copy(path, temp));
                    File.Delete(path);
                }
                foreach (var open in Application.OpenForms.OfType<note>().Where(form => form.FilePath == Path.GetFullPath(path)).ToArray()) open.DiscardAndClose();
            }
            else
            {
                var document = (JObject)remote["document"];
                var imported = await CloudDocuments.Import(document, api, Session.Token, cancel);
                var native = await CloudDocuments.NativeBytes(imported, cancel);
                var contentHash = await Task.Run(() => CloudStore.Hash(native), cancel);
                // Checked again because importing and hashing awaited, and the user may have
                // edited the note meanwhile.
                if (!await CanInstall(path, record, cancel)) throw new IOException("便签正在编辑，稍后合并云端版本。");
                CloudStore.Claim(name, Session.UserId);
                // Hashes are written before the file. IncomingHash pairs the content hash with the
                // current theme and IncomingFinalHash with the new one, so MatchesLocal accepts
                // the file whether or not the metadata write completed. The saved Deferred payload
                // allows a retry, and Receive removes it after success.
                record.IncomingHash = contentHash + ":" + Storage.Metadata(path).ThemeId;
                record.IncomingFinalHash = contentHash + ":" + (int)document["themeId"];
                state.Notes[name] = record;
                state.Deferred[id] = (JObject)remote.DeepClone();
                Persist();
                Storage.Write(path, temp => File.WriteAllBytes(temp, native));
                var metadata = Storage.Metadata(path);
                metadata.ThemeId = (int)document["themeId"];
                Storage.WriteText(path + ".meta.json", JsonConvert.SerializeObject(metadata));
                foreach (var open in Application.OpenForms.OfType<note>().Where(form => form.FilePath == Path.GetFullPath(path)).ToArray()) open.ReloadCloud();
                CloudStore.InvalidateHash(path);
                // The local hash now includes the new theme id, matching the metadata just
                // written.
                record.LocalHash = record.IncomingFinalHash;
                record.LocalStamp = CloudStore.QuickStamp(path); record.ErrorStamp = record.LastError = null; record.RetryableError = false; record.LocalOnlyEmpty = false;
            }
            // Runs for both deletions and installs and clears the in-progress hashes.
            record.IncomingHash = record.IncomingFinalHash = null; record.Revision = revision; record.Deleted = deleted; record.ConflictOf = (string)remote["conflictOf"];
            state.Notes[name] = record; Persist(); Storage.NotifyNotesChanged();
        }
        /// <summary>
        /// Sets disposed first so that EnsureAccess and Update stop. Dispose does not wait for
        /// either lock.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            TodoStore.Changed -= TodoChanged;
            timer.Stop(); timer.Dispose(); running?.Cancel(); api.Dispose(); if (ReferenceEquals(Current, this)) Current = null;
        }
    }
}
