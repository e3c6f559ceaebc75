using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelleTix.utils;

// Storage.Root and the open forms are process-wide, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VelleTix.Tests
{
    /// <summary>Gives each test a fresh data folder under the temp folder.</summary>
    public abstract class DataFolderTest : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "velletix-test-" + Guid.NewGuid().ToString("N"));

        protected DataFolderTest()
        {
            Directory.CreateDirectory(Root);
            Storage.Root = Root;
        }

        public virtual void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        private static Control uiHost;

        /// <summary>
        /// Runs the body on the one UI thread of the test run, a thread with a Windows Forms
        /// message loop as the program's own; the forms it leaves open are disposed after it.
        /// </summary>
        protected static void OnUi(Func<Task> body)
        {
            lock (typeof(DataFolderTest))
            {
                if (uiHost == null)
                {
                    var ready = new ManualResetEventSlim();
                    var thread = new Thread(() =>
                    {
                        uiHost = new Control();
                        uiHost.CreateControl();
                        ready.Set();
                        Application.Run(new ApplicationContext());
                    }) { IsBackground = true };
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    ready.Wait();
                }
            }
            var done = new TaskCompletionSource<bool>();
            uiHost.BeginInvoke(new Action(async () =>
            {
                try { await body(); done.SetResult(true); }
                catch (Exception ex) { done.SetException(ex); }
                finally { foreach (Form form in new FormCollectionCopy()) form.Dispose(); }
            }));
            if (!done.Task.Wait(TimeSpan.FromMinutes(2))) throw new TimeoutException("the UI thread did not finish");
        }

        /// <summary>Lets queued messages and timers run for a while on the UI thread.</summary>
        protected static async Task Pump(int milliseconds)
        {
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (DateTime.UtcNow < until) { Application.DoEvents(); await Task.Delay(10); }
        }

        /// <summary>Answers every message box (Mono shows each as a form) with OK until disposed.</summary>
        protected static IDisposable AnswerMessageBoxes()
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate { foreach (Form box in new FormCollectionCopy()) if (box.GetType().Name == "MessageBoxForm") box.DialogResult = DialogResult.OK; };
            timer.Start();
            return timer;
        }

        private sealed class FormCollectionCopy : System.Collections.Generic.List<Form>
        {
            internal FormCollectionCopy() { foreach (Form form in Application.OpenForms) Add(form); }
        }
    }

    /// <summary>A one-route HTTP server on 127.0.0.1 that answers every GET with a fixed body.</summary>
    public sealed class StaticServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        internal string Body;
        internal readonly string Url;

        internal StaticServer(string body)
        {
            Body = body;
            int port = FreePort();
            Url = "http://127.0.0.1:" + port + "/update.json";
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                    byte[] bytes = Encoding.UTF8.GetBytes(Body);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        internal static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose() { listener.Stop(); listener.Close(); }
    }
}
