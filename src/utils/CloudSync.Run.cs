using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace VelleTix.utils
{
    internal sealed partial class CloudSync
    {
        /// <summary>
        /// One pass: the first download, the changes since the cursor, then (when upload is set)
        /// the changed notes, the deletions and the todos, and the remote versions still waiting.
        /// Passes run one at a time; SignIn and SignOut cancel the running one through running.
        /// </summary>
        internal async Task RunSync(bool upload, bool retryFailures)
        {
            if (disposed) return;
            await gate.WaitAsync();
            DateTime started = DateTime.UtcNow;
            bool failed = false, ran = false;
            schedule.Started();
            var cancelSource = new CancellationTokenSource();
            running = cancelSource;
            var cancel = cancelSource.Token;
            try
            {
                if (disposed || Session == null || state == null || NeedsLogin || Storage.Incognito) return;
                ran = Busy = true;
                Update("正在同步…");
                await Bootstrap(cancel);
                await Pull(cancel);
                if (upload) { await UploadNotes(retryFailures, cancel); await SendDeletions(cancel); }
                // Uploads can unblock versions that waited for local edits, so they are tried after them.
                foreach (var remote in state.Deferred.Values.ToList()) await Receive((JObject)remote.DeepClone(), cancel);
                if (upload || retryTodos)
                {
                    // Stays set if the push fails, so the next pass sends the todos even without an upload.
                    retryTodos = true;
                    todoStatus = await PushTodos(cancel);
                    retryTodos = false;
                }
                LastSyncUtc = DateTime.UtcNow;
                int failures = state.Notes.Count(pair => pair.Value.LastError != null && pair.Value.ErrorStamp == CloudStore.QuickStamp(PathOf(pair.Key)));
                Update((failures == 0 ? "已同步" : failures + " 条便签同步失败，其余已同步") + (todoStatus == null ? "" : "；" + todoStatus));
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested || disposed) { failed = true; }
            catch (Exception error)
            {
                failed = true;
                Program.LogError(error);
                // A pass stopped by RequireLogin keeps the sign-in message.
                if (!NeedsLogin && !disposed) Update("同步失败：" + Describe(error));
            }
            finally
            {
                activeFile = null;
                Busy = false;
                if (ReferenceEquals(running, cancelSource)) running = null;
                cancelSource.Dispose();
                schedule.Ended(started, DateTime.UtcNow, upload, failed);
                gate.Release();
                if (ran && !disposed) Changed?.Invoke();
            }
        }

        static string Describe(Exception error)
        {
            return error is HttpRequestException || error is TaskCanceledException || error is System.Net.WebException ? "无法连接云端，请检查网络。" : error.Message;
        }

        async Task Pull(CancellationToken cancel)
        {
            bool more;
            do
            {
                var response = await api.Json("/sync/changes?cursor=" + Uri.EscapeDataString(state.Cursor), null, Session.Token, null, cancel);
                var cursor = response.Value<string>("cursor");
                if (!long.TryParse(cursor, out var parsed) || parsed < 0) throw new InvalidDataException("云端同步检查点无效。");
                foreach (var item in response["notes"] as JArray ?? throw new InvalidDataException("云端便签列表无效。")) await Receive((JObject)item, cancel);
                // Saved after the page: an interrupted page is fetched again, and Apply skips what it has.
                state.Cursor = cursor;
                Persist();
                more = response.Value<bool>("hasMore");
            } while (more);
        }

        async Task UploadNotes(bool retryFailures, CancellationToken cancel)
        {
            var userId = Session.UserId;
            if (!FlushOpen()) throw new IOException("便签尚未保存，暂缓同步。");
            Directory.CreateDirectory(DirectoryPath);
            foreach (var path in Directory.GetFiles(DirectoryPath, "*.rtf"))
            {
                var name = Path.GetFileName(path);
                if (!name.EndsWith(".rtf", StringComparison.OrdinalIgnoreCase) || !CloudStore.BelongsTo(name, userId)) continue;
                state.Notes.TryGetValue(name, out var record);
                string stamp = CloudStore.QuickStamp(path);
                if (record != null)
                {
                    if (record.DeleteRequested) continue;
                    // A failure waits for an edit of the file, for 立即同步, or (a local read error) for the next pass.
                    if (record.LastError != null && record.ErrorStamp == stamp && !record.RetryableError && !retryFailures) continue;
                    if (record.LocalOnlyEmpty && record.LocalStamp == stamp) continue;
                    bool synced = record.Pending == null && record.Revision > 0;
                    if (synced && record.LocalStamp == stamp && record.LastError == null) continue;
                    var current = await Task.Run(() => CloudStore.FileHash(path), cancel);
                    if (synced && MatchesLocal(record, current))
                    {
                        // Only touched, or an install that stopped halfway (Deferred finishes it).
                        if (record.IncomingHash == null) { record.LocalStamp = stamp; record.LastError = record.ErrorStamp = null; Persist(); }
                        continue;
                    }
                }
                // A note never uploaded that has no text and no picture stays on this computer.
                if (record?.RemoteId == null && IsEmpty(path))
                {
                    record = record ?? new CloudRecord();
                    record.LocalOnlyEmpty = true; record.LocalStamp = stamp;
                    state.Notes[name] = record; Persist();
                    continue;
                }
                record = record ?? new CloudRecord();
                activeFile = name;
                if (!disposed) Changed?.Invoke();
                try
                {
                    byte[] bytes = File.ReadAllBytes(path);
                    int theme = Storage.Metadata(path).ThemeId;
                    // Written again while being read: the next pass takes the newer file.
                    if (CloudStore.QuickStamp(path) != stamp) continue;
                    string hash = CloudStore.Hash(bytes) + ":" + theme;
                    var document = await CloudDocuments.Export(bytes, theme, api, Session.Token, cancel);
                    // The ids are saved before the upload, so a retry after a crash repeats the same
                    // upload id and the server answers it instead of storing the note twice.
                    record.RemoteId = record.RemoteId ?? Guid.NewGuid().ToString();
                    record.Pending = record.Pending ?? Guid.NewGuid().ToString();
                    record.LocalOnlyEmpty = false;
                    state.Notes[name] = record;
                    Persist();
                    var answer = await api.Json("/notes/" + record.RemoteId, new JObject { ["uploadId"] = record.Pending, ["baseRevision"] = record.Revision, ["document"] = document }, Session.Token, HttpMethod.Put, cancel);
                    CloudStore.Claim(name, userId);
                    record.Pending = null; record.LocalHash = hash; record.LocalStamp = stamp; record.LastError = record.ErrorStamp = null; record.RetryableError = false;
                    if ((string)answer["conflictOf"] == record.RemoteId && (string)answer["id"] != record.RemoteId)
                    {
                        // The base revision was stale: the server kept the newer version and stored
                        // this upload as a new note. That note becomes its own file (shown as a
                        // conflict copy), and this file, its content now safe there, takes the
                        // newer version when it is installed.
                        Persist();
                        await Apply(answer, cancel, true);
                    }
                    else { record.Revision = (long)answer["revision"]; record.Deleted = false; Persist(); }
                }
                catch (Exception error) when (NoteFailure(error))
                {
                    // The server refused the upload, so its id was never stored there.
                    if (error is CloudApiException) record.Pending = null;
                    record.LastError = FailureMessage(error); record.ErrorStamp = stamp; record.RetryableError = error is IOException;
                    state.Notes[name] = record;
                    Persist();
                }
                finally { activeFile = null; }
            }
        }

        static bool IsEmpty(string path)
        {
            if (NoteIndex.HasEmbeddedContent(Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(path)))) return false;
            var info = new FileInfo(path);
            if (!NoteIndex.Load().TryGet(info.FullName, info.LastWriteTime, info.Length, out var entry))
                using (var reader = new RichTextBox()) entry = NoteIndex.ReadPreview(reader, info.FullName, info.LastWriteTime, info.Length);
            return string.IsNullOrWhiteSpace(entry.SearchText);
        }

        async Task SendDeletions(CancellationToken cancel)
        {
            foreach (var record in state.Notes.Values.Where(candidate => candidate.DeleteRequested).ToList())
            {
                if (record.RemoteId != null && (record.Revision > 0 || record.Pending != null))
                {
                    try { record.Revision = Math.Max(record.Revision, (long)(await api.Json("/notes/" + record.RemoteId, null, Session.Token, HttpMethod.Delete, cancel))["revision"]); }
                    catch (CloudApiException error) when (error.Status == 404) { }
                }
                // The record stays as a tombstone, so the deletion coming back from the server is already known.
                record.DeleteRequested = false; record.Deleted = true; record.Pending = null;
                Persist();
            }
        }
    }
}
