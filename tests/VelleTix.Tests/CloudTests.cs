/*
 * Integration tests that run the desktop sync code against the Python cloud stub, which each test
 * starts as a child process. CloudServer launches the script with one account and its own data
 * folder, and reads the URL from the script's first output line. It exposes the server's saved
 * state as JSON and can restart on the same port and data. CloudTests switches Storage.Root
 * between two folders, Root and other, which act as two devices on one account. Each test drives
 * the forms and syncs on the shared UI thread and polls with Until while messages keep running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using VelleTix.settings;
using VelleTix.utils;
using Xunit;

namespace VelleTix.Tests
{
    /// <summary>The stand-in cloud server (stubs/cloud) on 127.0.0.1 with one account, in its own temp folder.</summary>
    public sealed class CloudServer : IDisposable
    {
        /// <summary>
        /// These credentials reach the script through --account, and the tests sign in with them.
        /// </summary>
        internal const string Email = "a@example.com", Password = "secret";
        /// <summary>
        /// Each instance gets its own folder, so one test's server state never reaches another;
        /// Dispose deletes it.
        /// </summary>
        private readonly string data = Path.Combine(Path.GetTempPath(), "velletix-cloud-" + Guid.NewGuid().ToString("N"));
        private Process process;
        internal string Url { get; private set; }

        /// <summary>
        /// Port 0 leaves the choice of port to the server; Start then reads the real port back from
        /// the printed URL.
        /// </summary>
        internal CloudServer(params string[] options) { Directory.CreateDirectory(data); Start(0, options); }

        private void Start(int port, string[] options)
        {
            // Walks up from the test binaries until a folder holds stubs/cloud/cloud_server.py, so
            // that script must exist in some ancestor folder.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "cloud", "cloud_server.py"))) dir = dir.Parent;
            // The script path and the data path are quoted because temp paths may contain spaces.
            // The extra options come last. Standard output is redirected so the next line can read
            // the startup message.
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir.FullName, "stubs", "cloud", "cloud_server.py") + "\" --port " + port + " --data \"" + data + "\" --account " + Email + ":" + Password + ":Sheep " + string.Join(" ", options)) { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until the server prints its first line; null means output closed
            // before anything was printed.
            string line = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("the cloud server did not start");
            Url = line.Substring(line.IndexOf("http", StringComparison.Ordinal));
        }

        /// <summary>Starts the server again on the same port and data with other options.</summary>
        internal void Restart(params string[] options) { Stop(); Start(new Uri(Url).Port, options); }

        /// <summary>
        /// The file is read again on every access, so assertions see what the server has written by
        /// then.
        /// </summary>
        internal JObject State { get { return JObject.Parse(File.ReadAllText(Path.Combine(data, "state.json"))); } }

        /// <summary>
        /// Waiting for exit after Kill frees the port for Restart and the files for the folder
        /// delete.
        /// </summary>
        private void Stop() { if (!process.HasExited) { process.Kill(); process.WaitForExit(); } process.Dispose(); }

        /// <summary>
        /// A failed delete is ignored so cleanup cannot fail a test that passed.
        /// </summary>
        public void Dispose() { Stop(); try { Directory.Delete(data, true); } catch (IOException) { } }
    }

    public class CloudTests : DataFolderTest
    {
        /// <summary>
        /// A second data folder that plays the other device; it is created by the sync code and
        /// removed in Dispose.
        /// </summary>
        private readonly string other = Path.Combine(Path.GetTempPath(), "velletix-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each test creates its own server because the options differ; it stays null until then,
        /// hence the null check in Dispose.
        /// </summary>
        private CloudServer server;

        public override void Dispose()
        {
            // The server is stopped before the folders are removed, and the base class deletes
            // Root last.
            server?.Dispose();
            try { Directory.Delete(other, true); } catch (IOException) { }
            base.Dispose();
        }

        /// <summary>Switches to a data folder and starts its CloudSync as the program does, from what is on disk.</summary>
        private CloudSync Open(string root)
        {
            // Any instance opened earlier is disposed before Storage.Root changes, and the new one
            // is built only from what is on disk.
            CloudSync.Current?.Dispose();
            Storage.Root = root;
            return new CloudSync(new CloudApi(server.Url), false);
        }

        private async Task<CloudSync> SignIn(string root)
        {
            var sync = Open(root);
            // A fresh device id per sign-in makes each folder a separate device. The same id goes
            // to the login request and to FromResponse.
            string device = Guid.NewGuid().ToString();
            using (var api = new CloudApi(server.Url))
                await sync.SignIn(CloudSession.FromResponse(await api.Json("/auth/desktop/login", new { email = CloudServer.Email, password = CloudServer.Password, deviceName = "test", deviceId = device }, null, null, default), device));
            return sync;
        }

        private static string WriteNote(string root, string text, string picture = "")
        {
            // Random file names keep notes from clashing; the notes folder is created on first
            // use.
            string path = Path.Combine(root, "notes", Guid.NewGuid().ToString("N") + ".rtf");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, @"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}\f0 " + text + @"\par " + picture + "}");
            return path;
        }

        /// <summary>
        /// Sorting makes the assertions independent of the random file names and the read order.
        /// </summary>
        private static string[] Titles() { return Quick.ReadNotes().Select(item => item.Title).OrderBy(title => title).ToArray(); }

        private static async Task Until(Func<bool> done)
        {
            // Polls about every 50 ms while pumping messages, so UI-thread continuations can run;
            // after 30 seconds it throws TimeoutException.
            for (var until = DateTime.UtcNow.AddSeconds(30); !done(); await Pump(50))
                if (DateTime.UtcNow > until) throw new TimeoutException();
        }

        [Fact]
        public void TheAccountWindowSignsInAndUploadsASecondFolderReceivesAndSigningOutHides()
        {
            server = new CloudServer();
            OnUi(async () =>
            {
                // A picture group, so the note carries image data through upload and download.
                string pict = @"{\pict\pngblip\picw1\pich1\picwgoal15\pichgoal15 89504e470d0a1a0a0000000d49484452}";
                string note = WriteNote(Root, "picture note", pict);
                TodoStore.Add("buy milk");
                var sync = Open(Root);
                var form = new AccountForm(sync, new CloudApi(server.Url));
                form.Show();
                TextBox email = (TextBox)form.Controls.Find("account-email", true)[0], password = (TextBox)form.Controls.Find("account-password", true)[0];
                var login = (Button)form.Controls.Find("account-login", true)[0];
                var status = form.Controls.Find("account-status", true)[0];
                // With both boxes empty, the click only shows the input prompt.
                login.PerformClick();
                Assert.Equal("请输入邮箱和密码。", status.Text);
                email.Text = CloudServer.Email;
                password.Text = "wrong";
                login.PerformClick();
                // The button is enabled again once the failed attempt has finished.
                await Until(() => login.Enabled);
                Assert.Equal("邮箱或密码错误。", status.Text);
                Assert.Null(sync.Session);
                password.Text = CloudServer.Password;
                login.PerformClick();
                // Waits for a finished sync as well as the re-enabled button, since sign-in goes
                // on to sync.
                await Until(() => sync.LastSyncUtc != null && login.Enabled);
                Assert.Equal("已同步", Quick.ReadNotes().Single().Status);
                Assert.StartsWith("已同步", status.Text);
                Assert.Equal("buy milk", (string)server.State.SelectToken("todos.*.*.text"));
                Assert.False(TodoStore.HasPendingCloudChanges(sync.Session.UserId));
                // Signing out while an open note cannot be saved fails, and the window says why.
                var stuck = Quick.Open(Directory.CreateDirectory(Path.Combine(Root, "notes", "stuck.rtf")).FullName);
                stuck.Editor.AppendText("unsaved");
                // The sign-out button is read from AccountForm's non-public field "logout".
                var logout = (Button)typeof(AccountForm).GetField("logout", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
                using (AnswerMessageBoxes())
                {
                    logout.PerformClick();
                    await Until(() => logout.Enabled);
                }
                Assert.Equal("便签尚未保存，暂不能退出账号。", status.Text);
                Assert.NotNull(sync.Session);
                // Discarding the stuck note lets the later sign-outs go through.
                stuck.DiscardAndClose();
                form.Close();

                // Signing in on the second folder downloads the note uploaded from Root.
                var second = await SignIn(other);
                string received = Directory.GetFiles(Path.Combine(other, "notes"), "*.rtf").Single();
                Assert.Equal(File.ReadAllBytes(note), File.ReadAllBytes(received));
                Assert.Equal("已同步", second.NoteStatus(received));

                // After sign-out the downloaded file stays on disk but is hidden; signing in again
                // shows it.
                await second.SignOut();
                Assert.False(CloudStore.CanShow(received));
                Assert.Empty(Quick.ReadNotes());
                await SignIn(other);
                Assert.True(CloudStore.CanShow(received));
                Assert.Equal("picture note", Quick.ReadNotes().Single().Title);
            });
        }

        [Fact]
        public void EditsConflictsAndDeletionsTravelBetweenTwoFolders()
        {
            server = new CloudServer();
            OnUi(async () =>
            {
                string mine = WriteNote(Root, "first");
                await SignIn(Root);
                await SignIn(other);
                string theirs = Directory.GetFiles(Path.Combine(other, "notes"), "*.rtf").Single();

                // An edit in the editor here arrives there.
                var sync = Open(Root);
                var editor = Quick.Open(mine);
                editor.Editor.AppendText(" edited");
                Assert.True(editor.SaveCurrentNoteSafe());
                Assert.Equal("本机已保存，等待同步", sync.Status);
                editor.DiscardAndClose();
                await sync.SyncNow();
                await Open(other).SyncNow();
                Assert.Contains("edited", Quick.ReadNotes().Single().SearchText);

                // Edits on both sides: the later upload becomes a conflict copy, and the note
                // itself takes the version that reached the cloud first.
                File.WriteAllText(mine, @"{\rtf1\ansi here wins\par}");
                await Open(Root).SyncNow();
                File.WriteAllText(theirs, @"{\rtf1\ansi there loses\par}");
                sync = Open(other);
                await sync.SyncNow();
                Assert.Equal(new[] { "here wins", "there loses（冲突副本）" }, Titles());
                Assert.Equal("已同步", sync.NoteStatus(theirs));
                await Open(Root).SyncNow();
                Assert.Equal(new[] { "here wins", "there loses（冲突副本）" }, Titles());

                // A deletion travels, and the other side keeps a copy in its recycle folder.
                Quick.Delete(mine);
                await CloudSync.Current.SyncNow();
                await Open(other).SyncNow();
                Assert.False(File.Exists(theirs));
                Assert.Equal(new[] { "there loses（冲突副本）" }, Titles());
                // Storage now points at other, so this counts the recycle files on that side.
                Assert.Single(Directory.GetFiles(Path.Combine(CloudStore.Root, CloudStore.UserId, "recycle")));
            });
        }

        [Fact]
        public void ARejectedTokenIsRenewedOnceAReusedRefreshTokenAsksForLoginAndALegacySessionIsUpgraded()
        {
            server = new CloudServer();
            OnUi(async () =>
            {
                string note = WriteNote(Root, "kept");
                var sync = await SignIn(Root);
                string refresh = sync.Session.RefreshToken;
                // The server no longer takes the token the program still trusts.
                sync.Session.Token = new string('x', 43);
                await sync.SyncNow();
                Assert.Equal("已同步", sync.Status);
                Assert.NotEqual(refresh, sync.Session.RefreshToken);
                // Exactly one refresh token is marked spent after the single renewal.
                Assert.Single(server.State["refresh"].Values(), token => (bool)token["spent"]);

                using (var api = new CloudApi(server.Url))
                {
                    // Another copy of the refresh token was spent elsewhere.
                    await api.Json("/auth/desktop/refresh", new { refreshToken = sync.Session.RefreshToken, requestId = "elsewhere" }, null, null, default);
                    sync.Session.Token = new string('x', 43);
                    await sync.SyncNow();
                    Assert.True(sync.NeedsLogin);
                    Assert.Equal("登录已失效，本机内容已保留，请重新登录", sync.Status);
                    Assert.Equal("需重新登录", sync.NoteStatus(note));
                    Assert.True(File.Exists(note) && CloudStore.CanShow(note));
                    // Reopening from disk keeps the needs-login state.
                    sync = Open(Root);
                    Assert.True(sync.NeedsLogin);

                    var legacy = await api.Json("/auth/login", new { email = CloudServer.Email, password = CloudServer.Password }, null, null, default);
                    // The legacy route returns only a token and expiresIn, so the session starts
                    // without a refresh token; SignIn ends with a 43-character one.
                    await sync.SignIn(new CloudSession { UserId = sync.Session.UserId, Email = CloudServer.Email, Token = (string)legacy["token"], ExpiresUtc = DateTime.UtcNow.AddSeconds((int)legacy["expiresIn"]) });
                }
                Assert.Equal(43, sync.Session.RefreshToken.Length);
                Assert.Equal("已同步", sync.Status);
                Assert.Equal("已同步", sync.NoteStatus(note));
            });
        }

        [Fact]
        public void ANoteOverTheSizeLimitShowsWhyAndOnlySyncNowRetriesIt()
        {
            // The 5000-character note below exceeds the 4000 limit given here.
            server = new CloudServer("--max-document", "4000");
            OnUi(async () =>
            {
                string note = WriteNote(Root, new string('a', 5000));
                var sync = await SignIn(Root);
                Assert.Equal("同步失败", sync.NoteStatus(note));
                Assert.Equal("图片或便签超过云端大小限制；本机原图已保留。", Quick.ReadNotes().Single().Error);
                // Restarting without the option lifts the limit, yet a plain SyncNow leaves the
                // failed note alone; only SyncNow(true) uploads it.
                server.Restart();
                await sync.SyncNow();
                Assert.Equal("同步失败", sync.NoteStatus(note));
                await sync.SyncNow(true);
                Assert.Equal("已同步", sync.NoteStatus(note));
            });
        }
    }
}
