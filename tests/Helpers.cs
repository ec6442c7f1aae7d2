/*
 * FakeSite plays the update server over HTTP on a loopback port, and LauncherRun drives the real
 * launcher window on a shared STA thread with its own temporary folders. A test fills a FakeSite's
 * file table, seeds local files with Put, then calls Start, which blocks until the window shows.
 * The test then reads the window through Status and Prompt, presses buttons with Click, and checks
 * FakeSite's request counts to see what was downloaded. The assembly disables parallel test
 * collections, so only one run uses the shared thread and XDG_DATA_HOME at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ShopTownInstaller;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests
{
    // The update site and the CDN in one: an HttpListener on 127.0.0.1 that serves the manifest
    // made from Files (or Manifest as it is) and each file under /build/, and counts the requests.
    sealed class FakeSite : IDisposable
    {
        /// <summary>
        /// Each site gets its own free port, so a site and a CDN can run side by side.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + FreePort();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly Dictionary<string, byte[]> Damaged = new Dictionary<string, byte[]>(); // sent in place of Files' bytes
        public string Manifest;
        public int ManifestStatus = 200;
        /// <summary>
        /// Concurrent because Serve runs on listener callbacks while the test thread reads the
        /// counts.
        /// </summary>
        readonly ConcurrentDictionary<string, int> hits = new ConcurrentDictionary<string, int>();
        readonly HttpListener listener = new HttpListener();

        public FakeSite()
        {
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            listener.BeginGetContext(Serve, null);
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose an unused port; stopping the listener releases it for
            // the caller to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string Hash(byte[] data)
        {
            // Lower-case hex, 64 characters, the form that manifest entries carry.
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        public int Hits(string path) { return hits.TryGetValue(path, out var n) ? n : 0; }
        public int Fetched(string relPath) { return Hits("/build/" + relPath); }

        void Serve(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            // Re-arming the accept before handling lets requests overlap; once Dispose closes the
            // listener, EndGetContext throws and serving ends quietly.
            try { ctx = listener.EndGetContext(ar); listener.BeginGetContext(Serve, null); } catch { return; }
            // Unescaped so a request for levels/level%201.txt counts and matches as levels/level
            // 1.txt.
            var path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
            hits.AddOrUpdate(path, 1, (k, n) => n + 1);
            // Strips the 7-character prefix: /build/tiles.dat gives tiles.dat, and any other path
            // gives an empty name.
            var rel = path.StartsWith("/build/") ? path.Substring(7) : "";
            byte[] body = null;
            ctx.Response.StatusCode = 404;
            if (path == "/build_manifest.txt")
            {
                ctx.Response.StatusCode = ManifestStatus;
                // Tab-separated hash, size and path, one line per file, always hashed from Files
                // even when Damaged replaces the bytes sent.
                body = Encoding.UTF8.GetBytes(Manifest ?? string.Concat(Files.Select(f => Hash(f.Value) + "\t" + f.Value.Length + "\t" + f.Key + "\n")));
            }
            else if (Files.ContainsKey(rel))
            {
                ctx.Response.StatusCode = 200;
                body = Damaged.ContainsKey(rel) ? Damaged[rel] : Files[rel];
            }
            if (body != null) ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        public void Dispose() { listener.Close(); }
    }

    // Runs the real MainForm with Application.Run on one long-lived STA thread that every test
    // shares: under Mono an await in the form resumes only on the first thread that ran a message
    // loop. Each run gets its own install folder and its own XDG_DATA_HOME, where install_path.txt
    // is kept.
    sealed class LauncherRun : IDisposable
    {
        /// <summary>
        /// Run bodies for the shared STA thread; each one blocks in Application.Run, so runs happen
        /// one at a time.
        /// </summary>
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        const int Timeout = 30000;

        public readonly string DataHome = NewFolder();
        public readonly string Install = NewFolder();
        public MainForm Form;
        /// <summary>
        /// Seeded with the label's first text because TextChanged only reports later changes;
        /// Status gives the latest entry.
        /// </summary>
        readonly List<string> statuses = new List<string> { "Checking for updates" };
        readonly ManualResetEventSlim shown = new ManualResetEventSlim(), closed = new ManualResetEventSlim();

        static LauncherRun()
        {
            // Consumes the queue forever on a background thread, so it never keeps the test
            // process alive.
            var t = new Thread(delegate () { foreach (var a in queue.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        public LauncherRun() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome); }

        static string NewFolder() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"))).FullName; }

        public string ConfigFile { get { return Path.Combine(DataHome, "ShopTown", "install_path.txt"); } }
        public string Local(string relPath) { return Path.Combine(Install, relPath); }

        public void Put(string relPath, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Local(relPath)));
            File.WriteAllBytes(Local(relPath), data);
        }

        // saved: the install folder was chosen on an earlier run, so the flow starts at the update check.
        public LauncherRun Start(bool saved, params string[] args)
        {
            if (saved)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
                File.WriteAllText(ConfigFile, Install);
            }
            queue.Add(delegate
            {
                Form = new MainForm(args);
                // Finds the status label among the form's direct controls by its starting text;
                // First throws if none has it.
                var status = Form.Controls.OfType<Label>().First(l => l.Text == "Checking for updates");
                // Locked because this fires on the UI thread while Status reads from the test
                // thread.
                status.TextChanged += delegate { lock (statuses) statuses.Add(status.Text); };
                Form.Shown += delegate { shown.Set(); };
                Application.Run(Form);
                // Application.Run returns only when the form closes, which frees the thread for
                // the next run.
                closed.Set();
            });
            Assert.True(shown.Wait(Timeout), "the launcher window never showed");
            return this;
        }

        public string Status { get { lock (statuses) return statuses.Last(); } }

        public bool Closed() { return closed.Wait(Timeout); }

        /// <summary>
        /// Runs the action on the UI thread and waits for it to finish.
        /// </summary>
        public void On(Action a) { Form.Invoke(a); }

        /// <summary>
        /// Pre-order walk: each child, then all its descendants.
        /// </summary>
        public static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

        // Waits for the error prompt and gives its status line and the texts of its two buttons.
        public string Prompt()
        {
            var end = DateTime.UtcNow.AddMilliseconds(Timeout);
            string prompt = null;
            // Polls every 50 ms; gives null on timeout or once the form has closed.
            while (prompt == null && DateTime.UtcNow < end && !closed.IsSet)
            {
                On(delegate
                {
                    var buttons = Form.Controls.OfType<Button>().Where(b => b.Visible).Select(b => b.Text).ToList();
                    // Exactly two visible top-level buttons mark the prompt; the result reads like
                    // "status | Retry / Exit".
                    if (buttons.Count == 2) prompt = Status + " | " + string.Join(" / ", buttons);
                });
                if (prompt == null) Thread.Sleep(50);
            }
            return prompt;
        }

        /// <summary>
        /// Searches nested controls too; First throws if no visible button has that text.
        /// </summary>
        public void Click(string text) { On(delegate { All(Form).OfType<Button>().First(b => b.Visible && b.Text == text).PerformClick(); }); }

        public void Dispose()
        {
            // Closes a still-open form on its own thread and waits, so the shared thread is free
            // before the next test; errors from the Invoke are ignored.
            if (Form != null && !closed.IsSet) { try { On(delegate { Form.Close(); }); } catch { } closed.Wait(Timeout); }
            foreach (var dir in new[] { DataHome, Install }) try { Directory.Delete(dir, true); } catch { }
        }
    }
}
