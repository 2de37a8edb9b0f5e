/*
 * Shared fixtures for the launcher tests. Release lays out releases on disk: chunk blobs, a
 * gzipped manifest and a latest record. Install wires up the updater and reaches its private steps
 * by reflection, with Report recording what it says. Host serves a release folder over loopback
 * HTTP. Exe runs the built launcher under Mono, clicks its windows and ends its processes. Scratch
 * gives each test its own folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Lunar.Delivery;

namespace Lunar.Launcher.Tests
{
    // A fresh folder that goes away with the test.
    internal sealed class Scratch : IDisposable
    {
        /// <summary>
        /// A new GUID per instance, so each test class instance gets a folder of its own.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "lp-" + Guid.NewGuid().ToString("N"));
        public Scratch() { Directory.CreateDirectory(Dir); }
        public string this[string name] { get { return Path.Combine(Dir, name); } }
        /// <summary>
        /// Deletes recursively and swallows any failure, such as a file still held open, so cleanup
        /// cannot fail a test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Dir, true); } catch (Exception) { } }
    }

    // Releases as the release tooling lays them out, written with Lunar.Delivery's own code. None is
    // signed: no private key is at hand.
    public static class Release
    {
        /// <summary>
        /// Cuts each file into pieces of chunk bytes; for example, 20 bytes at the default 4 give
        /// five chunks, the last at index 4. Each piece is deflated and stored under the hash of
        /// its raw bytes, so equal pieces in any file or version share one blob. An empty file gets
        /// no chunks.
        /// </summary>
        public static Latest Write(string root, string version, IDictionary<string, byte[]> files,
            Action<Manifest> change = null, int chunk = 4)
        {
            Manifest m = new Manifest { Version = version, Files = new List<GameFile>() };
            foreach (KeyValuePair<string, byte[]> kv in files)
            {
                GameFile f = new GameFile { Path = kv.Key, Size = kv.Value.Length, Sha256 = Bytes.Sha256(kv.Value) };
                for (int at = 0; at < kv.Value.Length; at += chunk)
                {
                    int n = Math.Min(chunk, kv.Value.Length - at);
                    byte[] stored = Bytes.Deflate(kv.Value, at, n);
                    Chunk c = new Chunk { Hash = Bytes.Sha256(kv.Value, at, n), Length = n, Stored = stored.Length };
                    Put(root, Paths.ChunkKey(c.Hash), stored);
                    f.Chunks.Add(c);
                }
                m.Files.Add(f);
            }
            // The hook runs after the blobs are stored but before the manifest is serialised and
            // hashed, so an altered manifest still matches ManifestSha256.
            if (change != null) change(m);
            byte[] gz = Json.Gzip(Json.Write(m));
            Put(root, Paths.ManifestKey(version), gz);
            Latest latest = new Latest
            {
                Version = version, Manifest = Paths.Relative(Paths.ManifestKey(version)),
                ManifestSha256 = Bytes.Sha256(gz), InstallSize = m.TotalSize()
            };
            // LatestKey is one fixed key, so writing a newer version replaces the previous latest
            // record.
            Put(root, Paths.LatestKey, Json.Write(latest));
            return latest;
        }

        public static void Put(string root, string key, byte[] data)
        {
            string p = Path.Combine(root, key);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, data);
        }

        public static string Blob(string root, Chunk c) { return Path.Combine(root, Paths.ChunkKey(c.Hash)); }

        /// <summary>
        /// Reads the stored manifest back and flattens every file's chunks in manifest order, so
        /// index 0 is the first chunk of the first file.
        /// </summary>
        public static List<Chunk> Chunks(string root, string version)
        {
            byte[] gz = File.ReadAllBytes(Path.Combine(root, Paths.ManifestKey(version)));
            return Json.Read<Manifest>(Json.Gunzip(gz)).AllFiles().SelectMany(f => f.Chunks).ToList();
        }
    }

    internal sealed class Report : IReport
    {
        public readonly List<string> Said = new List<string>();
        /// <summary>
        /// Only Status and OfferSkip are kept, under a lock so calls from several threads can't
        /// corrupt the list.
        /// </summary>
        public void Status(string text) { lock (Said) Said.Add(text); }
        public void Detail(string text) { }
        public void Fraction(double f) { }
        public void OfferSkip(string label) { lock (Said) Said.Add("skip: " + label); }
    }

    // The program's own parts, joined as LauncherForm joins them; the steps behind the signature
    // check are called directly.
    internal sealed class Install
    {
        public readonly Options Options;
        public readonly Layout Layout;
        public readonly Report Report = new Report();
        public readonly Updater Updater;

        public Install(params string[] args)
        {
            Options = Options.Parse(args);
            Layout = new Layout(Options.Dir);
            Updater = new Updater(Options, Layout, Report, new Log(Layout.LogFile));
        }

        /// <summary>
        /// Finds a non-public instance method of Updater by name, invokes it and blocks on its
        /// task. GetResult rethrows the task's own exception unwrapped, so tests can assert on
        /// LauncherException. A value comes back only when the task's runtime type has a Result
        /// property.
        /// </summary>
        public object Step(string name, params object[] args)
        {
            MethodInfo m = typeof(Updater).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance);
            Task t = (Task)m.Invoke(Updater, args);
            t.GetAwaiter().GetResult();
            PropertyInfo result = t.GetType().GetProperty("Result");
            return result == null ? null : result.GetValue(t);
        }

        public void Update(Latest latest)
        {
            // The state is loaded at call time, so each call starts from whatever earlier calls
            // left in the install.
            Step("Update", latest, Layout.LoadState(), CancellationToken.None);
        }

        public string Log { get { return File.ReadAllText(Layout.LogFile); } }
    }

    // A static HTTP host on loopback over a release folder, with a say in what each path answers.
    internal sealed class Host : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly string _root;
        public readonly string Url;
        /// <summary>
        /// Every requested path in arrival order, retries included, guarded by a lock because
        /// requests are served on pool threads.
        /// </summary>
        public readonly List<string> Asked = new List<string>();
        /// <summary>
        /// Per-path status override; 0 means serve the file (200) or 404 when it is absent.
        /// </summary>
        public Func<string, int> Answer = p => 0;

        public Host(string root)
        {
            _root = root;
            Url = "http://127.0.0.1:" + FreePort();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // A background thread doesn't keep the test process alive. Closing the listener makes
            // GetContext throw, which ends the loop.
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = _listener.GetContext(); } catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(c));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Takes an OS-assigned loopback port and releases it at once, so nothing listens there; a
        /// test uses it as an unreachable server.
        /// </summary>
        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        void Serve(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath.TrimStart('/');
            lock (Asked) Asked.Add(path);
            string file = Path.Combine(_root, path);
            int code = Answer(path);
            if (code == 0) code = File.Exists(file) ? 200 : 404;
            c.Response.StatusCode = code;
            // Only a 200 carries a body; a forced status such as 500 is sent empty.
            if (code == 200)
            {
                byte[] body = File.ReadAllBytes(file);
                c.Response.OutputStream.Write(body, 0, body.Length);
            }
            c.Response.Close();
        }

        public void Dispose() { _listener.Close(); }
    }

    // The built launcher under Mono, on the display the tests run in, and xdotool for a person's clicks.
    internal static class Exe
    {
        public static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Launcher = Path.Combine(Here, "LunarProtocol.exe");
        /// <summary>
        /// Prepended to PATH in Start, so commands found here come before the system's.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(Here, "../../../../../stubs"));

        /// <summary>
        /// args are appended as given, so callers quote paths themselves. Given a list, stdout
        /// lines are added to it under a lock as they arrive.
        /// </summary>
        public static Process Start(string exe, string args, List<string> output = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = output != null
            };
            psi.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            Process p = Process.Start(psi);
            if (output != null)
            {
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
                p.BeginOutputReadLine();
            }
            return p;
        }

        // Mono names a control's X window by its text, so a button is found by its label.
        public static void Click(string name)
        {
            // --sync waits until a visible window has the exact label, anchored so "Close" matches
            // nothing longer. It clicks 5 pixels into the first match. The search is killed after
            // 30 seconds.
            Process x = Process.Start(new ProcessStartInfo("xdotool",
                "search --sync --onlyvisible --name \"^" + name + "$\" mousemove --window %1 5 5 click 1") { UseShellExecute = false });
            if (!x.WaitForExit(30000)) { x.Kill(); throw new TimeoutException("no window named " + name); }
        }

        public static bool Until(Func<bool> done, int ms = 30000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // done is checked before the clock, so a condition already true returns at once.
            while (!done()) { if (sw.ElapsedMilliseconds > ms) return false; Thread.Sleep(100); }
            return true;
        }

        // Ends, by their ids, the processes started from or on a folder: the launcher and the game.
        public static void End(string dir)
        {
            int self = Process.GetCurrentProcess().Id;
            // On Linux each numeric entry in /proc is a process whose cmdline holds its arguments,
            // so anything started with a path under dir matches. The test's own process is
            // skipped; processes that vanish or can't be read are ignored.
            foreach (string d in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(d), out pid) || pid == self) continue;
                try
                {
                    if (File.ReadAllText(Path.Combine(d, "cmdline")).Contains(dir)) Process.GetProcessById(pid).Kill();
                }
                catch (Exception) { }
            }
        }
    }
}
