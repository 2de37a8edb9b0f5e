using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lunar.Delivery;

namespace Lunar.Launcher
{
    // The launcher's whole job: bring the install up to the latest release. If the check fails
    // and a game is already installed, the game still runs.
    internal sealed class Updater
    {
        // The format of the manifest this launcher understands. A newer number means the launcher
        // itself is out of date (we say so and point at the site).
        public const int Format = 2;
        /// <summary>
        /// The fixed number of chunk downloads that run in parallel.
        /// </summary>
        const int Workers = 12;

        readonly Options _o;
        readonly Layout _l;
        readonly IReport _r;
        readonly Log _log;
        readonly Source _src;

        public bool Installed { get; private set; }

        public Updater(Options o, Layout l, IReport r, Log log)
        {
            _o = o; _l = l; _r = r; _log = log;
            _src = new Source(o.Source);
        }

        // ----------------------------------------------------------------------------

        static bool Same(string a, string b) =>
            string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public async Task<Outcome> Run(string ownExe, CancellationToken ct)
        {
            Directory.CreateDirectory(_l.Root);
            CleanOldLaunchers();
            var state = _l.LoadState();
            var installed = state != null && File.Exists(_l.Game);

            _r.Status("Checking for updates");
            _r.Fraction(-1);

            // The pointer, and past it every byte we load: the release's signature has to check
            // out, or the download stops here.
            byte[] raw;
            // An existing install gets a single attempt, so a dead connection falls back to
            // playing quickly. A fresh install, with nothing to fall back on, gets three.
            try { raw = await SignedLatest(installed ? 1 : 3, ct).ConfigureAwait(false); }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                _log.Write("latest.json from " + _src + ": " + e.Message);
                if (installed && !_o.Repair) return Outcome.Play;
                throw new LauncherException("Can't reach the download server. Check the connection, then Retry.");
            }

            if (raw == null)
            {
                _log.Write("latest.json from " + _src + " is not signed by the release key: update refused");
                if (installed && !_o.Repair) return Outcome.Play;
                throw new LauncherException("The download could not be verified, so nothing was installed. Try again later.");
            }
            var latest = Json.Read<Latest>(raw);
            _log.Write("latest " + latest.Version + ", installed " + (state?.Version ?? "none") + ", from " + _src);

            // ---- its own new build first -------------------------------------------
            var inPlace = Same(Path.GetFullPath(ownExe), _l.Launcher);
            var mine = Bytes.Sha256File(ownExe);
            // With no launcher hash in the release, any running build counts as current and no
            // self-update is tried.
            var isCurrent = latest.LauncherSha256 == null || Same(mine, latest.LauncherSha256);

            if (!inPlace)
            {
                // An installer run, or a copy sitting in Downloads: it already second-guesses
                // itself against the live release, so this is usually a no-op.
                var moved = await InstallLauncher(latest, ownExe, isCurrent, state, ct).ConfigureAwait(false);
                // Relaunched stops a loop: the relaunched copy installs without asking for yet
                // another relaunch.
                if (moved && !_o.Relaunched) return Outcome.Relaunch;
            }
            else if (!isCurrent && !_o.Relaunched)
            {
                if (await ReplaceLauncher(latest, ct).ConfigureAwait(false)) return Outcome.Relaunch;
            }

            // ---- the game -------------------------------------------------------------
            if (latest.Format > Format)
                throw new LauncherException("This release needs a newer launcher: download Lunar Protocol again from game-downloads.example.");

            // A repair, a version change, or files that no longer match the recorded state all
            // lead to a full update.
            if (!_o.Repair && installed && state.Version == latest.Version && _l.Intact(state))
                return Outcome.Play;

            await Update(latest, state, ct).ConfigureAwait(false);
            return Outcome.Play;
        }

        // The pointer and its signature, taken from the same place. Some mirrors serve extensions
        // their own way it seems, so we look twice before giving up: a few seconds later everything
        // is back, and a pointer still unsigned by then is refused as is.
        async Task<byte[]> SignedLatest(int attempts, CancellationToken ct)
        {
            for (var round = 0; round < 2; round++)
            {
                if (round > 0) await Task.Delay(2000, ct).ConfigureAwait(false);
                var body = await _src.Get("latest.json", true, ct, attempts: attempts, timeout: 10).ConfigureAwait(false);
                byte[] sig;
                try { sig = await _src.Get("latest.json.sig", true, ct, attempts: attempts, timeout: 10).ConfigureAwait(false); }
                catch (FileNotFoundException) { sig = null; }
                // A missing signature file counts the same as a bad one. Both rounds must fail
                // before the pointer is refused, and the caller treats null as "not signed".
                if (sig != null && Signing.Verify(body, Encoding.ASCII.GetString(sig))) return body;
            }
            return null;
        }

        void CleanOldLaunchers()
        {
            try
            {
                foreach (var f in Directory.GetFiles(_l.Root, "LunarProtocol.old-*.exe"))
                    try { File.Delete(f); } catch (Exception) { /* still running: next time */ }
            }
            catch (Exception) { }
        }

        // Copy the running instance (or a downloaded installer copy) into place, write the uninstall
        // entry, and say whether that changed anything. Each call does it afresh, so a launcher left
        // behind by an older or interrupted install gets cleaned up on the next run.
        async Task<bool> InstallLauncher(Latest latest, string ownExe, bool current, InstallState state, CancellationToken ct)
        {
            _r.Status("Installing");
            var own = File.ReadAllBytes(ownExe);
            var bytes = own;
            if (!current && latest.Launcher != null)
            {
                // Anything already wrong here is harmless: the installer carries on, and the
                // running instance tries the release's new build again on the next launch.
                try
                {
                    var fetched = await _src.Get(latest.Launcher, false, ct, attempts: 5, timeout: 60).ConfigureAwait(false);
                    if (Same(Bytes.Sha256(fetched), latest.LauncherSha256)) bytes = fetched;
                    else _log.Write("the newer launcher did not verify; installing this one");
                }
                catch (Exception e) when (!ct.IsCancellationRequested)
                {
                    _log.Write("the newer launcher: " + e.Message);
                }
            }
            PlaceLauncher(bytes);
            _log.Write("launcher installed in " + _l.Root);
            if (!_l.Portable)
            {
                try { Shell.CreateShortcuts(_l); Shell.Register(_l, state?.Version, latest.InstallSize); }
                catch (Exception e) { _log.Write("shortcuts: " + e.Message); }
            }
            // This compares references, not contents. It is true only when a fetched, verified
            // build replaced the running one's bytes.
            return bytes != own;
        }

        // The running build is out of date: bring its replacement down beside it and let the caller
        // relaunch. Any trouble and this one carries on as it is.
        async Task<bool> ReplaceLauncher(Latest latest, CancellationToken ct)
        {
            if (latest.Launcher == null) return false;
            try
            {
                _r.Status("Updating the launcher");
                var bytes = await _src.Get(latest.Launcher, false, ct, attempts: 5, timeout: 60).ConfigureAwait(false);
                if (!Same(Bytes.Sha256(bytes), latest.LauncherSha256))
                {
                    _log.Write("the new launcher did not verify; carrying on with this one");
                    return false;
                }
                PlaceLauncher(bytes);
                _log.Write("launcher updated; relaunching");
                return true;
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                _log.Write("launcher update: " + e.Message);
                return false;
            }
        }

        // What's running stays where it is, running from its own path; the file on disk is swapped.
        void PlaceLauncher(byte[] bytes)
        {
            // Identical bytes are already in place. Returning here leaves the running exe alone
            // rather than renaming it for nothing.
            if (File.Exists(_l.Launcher) && Same(Bytes.Sha256File(_l.Launcher), Bytes.Sha256(bytes))) return;
            var incoming = _l.Launcher + ".new";
            File.WriteAllBytes(incoming, bytes);
            string moved = null;
            if (File.Exists(_l.Launcher))
            {
                // Windows lets a running exe be renamed but not overwritten, so the current file
                // is moved aside first. The tick count keeps repeated runs from colliding on one
                // name.
                moved = Path.Combine(_l.Root, "LunarProtocol.old-" + DateTime.UtcNow.Ticks + ".exe");
                File.Move(_l.Launcher, moved);
            }
            File.Move(incoming, _l.Launcher);
            // This delete fails while the moved exe is still running. CleanOldLaunchers removes it
            // on a later start through the "old-*" pattern.
            if (moved != null) { try { File.Delete(moved); } catch (Exception) { /* the next run's go */ } }
        }

        // ----------------------------------------------------------------------------

        async Task Update(Latest latest, InstallState state, CancellationToken ct)
        {
            var hasOld = state != null && File.Exists(_l.Game);
            if (hasOld && state.Version != latest.Version
                && Semver.Major(state.Version) == Semver.Major(latest.Version))
                _r.OfferSkip("Play " + state.Version);

            _r.Status(!hasOld ? "Downloading Lunar Protocol " + latest.Version
                     : state.Version == latest.Version ? "Repairing Lunar Protocol " + latest.Version
                     : "Updating to " + latest.Version);
            _r.Fraction(-1);

            // Load the release's file list and check it against the pointer before trusting any
            // of it.
            var raw = await _src.Get(latest.Manifest, false, ct, attempts: 5, timeout: 60).ConfigureAwait(false);
            if (!Same(Bytes.Sha256(raw), latest.ManifestSha256))
                throw new LauncherException("The release's manifest did not verify. Retry in a minute.");

            var manifest = Json.Read<Manifest>(Json.Gunzip(raw));
            var files = manifest.AllFiles();
            var single = manifest.Files == null || manifest.Files.Count == 0;
            // The release is rejected as a whole if any of these fail. The version must agree with
            // the pointer. A single-file release must carry the pointer's game hash. Every path
            // must be a plain name. Each file's chunk lengths must add up to its size. The game
            // exe must be listed.
            if (manifest.Version != latest.Version
                || (single && !Same(manifest.Sha256, latest.GameSha256))
                || files.Any(f => !PlainName(f.Path) || f.Chunks == null
                    || f.Chunks.Sum(c => (long)c.Length) != f.Size)
                || !files.Any(f => Same(f.Path, Layout.GameName)))
                throw new LauncherException("The release's manifest does not match it. Retry in a minute.");

            // ---- what's already on this computer: the installed files, then unassembled
            //      pieces left by an interrupted run -----------------------------------
            var local = new Dictionary<string, Where>();
            Manifest old = null;
            if (hasOld && File.Exists(_l.ManifestFile))
            {
                try
                {
                    old = Json.Read<Manifest>(Json.Gunzip(File.ReadAllBytes(_l.ManifestFile)));
                    foreach (var f in old.AllFiles())
                    {
                        if (!PlainName(f.Path)) continue;
                        var p = Path.Combine(_l.GameDir, f.Path);
                        // A file whose size differs from the old manifest is skipped entirely.
                        // Files of the right size are still checked chunk by chunk when read, so
                        // stale contents are only ever a lost reuse.
                        if (!File.Exists(p) || new FileInfo(p).Length != f.Size) continue;
                        long at = 0;
                        foreach (var c in f.Chunks)
                        {
                            // Only the first place a hash appears is kept. The offset adds up
                            // chunk lengths, e.g. chunks of 4, 4 and 2 MB start at 0, 4 and 8 MB.
                            if (!local.ContainsKey(c.Hash)) local[c.Hash] = new Where { File = p, Offset = at };
                            at += c.Length;
                        }
                    }
                }
                catch (Exception e) { _log.Write("installed manifest: " + e.Message); }
            }
            Directory.CreateDirectory(_l.Cache);
            // Leftover .tmp files come from writes that never finished, so they are never trusted.
            foreach (var tmp in Directory.GetFiles(_l.Cache, "*.tmp"))
                try { File.Delete(tmp); } catch (Exception) { }
            var cached = new HashSet<string>(
                Directory.GetFiles(_l.Cache).Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);

            var chunks = files.SelectMany(f => f.Chunks).ToList();
            // Duplicate hashes are downloaded once, and any chunk already in the installed files
            // or the cache is left out. The installed copy is re-verified during assembly.
            var need = chunks
                .GroupBy(c => c.Hash).Select(g => g.First())
                .Where(c => !local.ContainsKey(c.Hash) && !cached.Contains(c.Hash))
                .ToList();
            // This counts stored (compressed) sizes, since that is what crosses the wire and what
            // Fetch reports back.
            var needBytes = need.Sum(c => (long)c.Stored);
            var total = manifest.TotalSize();
            _log.Write("update to " + manifest.Version + ": "
                + string.Join(", ", files.Select(f => f.Path)) + ", "
                + chunks.Count + " chunks, " + local.Count + " in the installed files, "
                + cached.Count + " cached, " + need.Count + " to download (" + needBytes + " bytes)");

            // The new files are built as .part files next to the old ones, so room for the full
            // release is needed on top of the downloads.
            CheckSpace(needBytes + total);
            await Download(need, needBytes, ct).ConfigureAwait(false);
            await Assemble(manifest.Version, files, local, total, ct).ConfigureAwait(false);
            await Swap(files, old, ct).ConfigureAwait(false);

            // The manifest is recorded only once every file is in place, so an interrupted swap
            // never looks like a finished install.
            File.WriteAllBytes(_l.ManifestFile, raw);
            var st = new InstallState
            {
                Version = manifest.Version,
                InstalledAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                Files = files.Select(f =>
                {
                    var fi = new FileInfo(Path.Combine(_l.GameDir, f.Path));
                    return new FileState {
                        Path = f.Path, Size = fi.Length, MTime = fi.LastWriteTimeUtc.Ticks };
                }).ToList()
            };
            // The state is written last. It is what Run checks next time to decide the install is
            // current.
            File.WriteAllBytes(_l.StateFile, Json.Write(st));
            // Deleting the cache can fail while a file is held. That costs only disk space, since
            // the next update clears the .tmp files and verifies every cached blob it reads.
            try { Directory.Delete(_l.Cache, recursive: true); } catch (Exception) { /* next update's go */ }
            if (!_l.Portable) { try { Shell.SetVersion(manifest.Version, total); } catch (Exception) { } }
            Installed = true;
            _log.Write("installed " + manifest.Version);
        }

        // A name the manifest uses as a path: plain, and nowhere near the rest of the install.
        static bool PlainName(string name) =>
            !string.IsNullOrEmpty(name) && name.IndexOfAny(new[] { '/', '\\', ':' }) < 0
            && name != "." && name != "..";

        // The downloads and everything assembled next to them, plus a margin, so a full disk is
        // caught before any of it happens rather than halfway through a write.
        void CheckSpace(long bytes)
        {
            DriveInfo d;
            try { d = new DriveInfo(Path.GetPathRoot(_l.Root)); }
            catch (ArgumentException) { return; }     // a UNC root or the like: no figures to go on
            // The margin is 64 MiB, e.g. 2 GB of downloads and files needs about 2.07 GB free.
            var need = bytes + (64L << 20);
            if (d.IsReady && d.AvailableFreeSpace < need)
                throw new LauncherException(string.Format(
                    "Not enough disk space: the update needs {0:0.0} GB free on {1}, and {2:0.0} GB are.",
                    need / 1e9, d.Name.TrimEnd('\\'), d.AvailableFreeSpace / 1e9));
        }

        async Task Download(List<Chunk> need, long needBytes, CancellationToken ct)
        {
            if (need.Count == 0) return;
            // One shared queue feeds every worker, so each chunk is fetched by exactly one of
            // them.
            var queue = new ConcurrentQueue<Chunk>(need);
            long got = 0;
            Exception failure = null;
            var sw = Stopwatch.StartNew();
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                var workers = Enumerable.Range(0, Workers).Select(_ => Task.Run(async () =>
                {
                    while (!stop.IsCancellationRequested && queue.TryDequeue(out var c))
                    {
                        try { Interlocked.Add(ref got, await Fetch(c, stop.Token).ConfigureAwait(false)); }
                        catch (Exception e)
                        {
                            // Only the first error is kept for the message. Cancelling stops every
                            // other worker from taking a new chunk.
                            Interlocked.CompareExchange(ref failure, e, null);
                            stop.Cancel();
                        }
                    }
                })).ToArray();
                var all = Task.WhenAll(workers);
                while (!all.IsCompleted)
                {
                    // Progress redraws every 250 ms or as soon as all workers end, whichever comes
                    // first.
                    await Task.WhenAny(all, Task.Delay(250)).ConfigureAwait(false);
                    var g = Interlocked.Read(ref got);
                    var rate = g / Math.Max(sw.Elapsed.TotalSeconds, 0.001);
                    _r.Fraction(Math.Min(1, g / (double)Math.Max(needBytes, 1)));
                    // The estimate is remaining bytes over the average rate, e.g. 300 MB left at 5
                    // MB/s gives "1 min left".
                    var eta = rate > 0 && g > 0 ? " · " + Eta((needBytes - g) / rate) : "";
                    _r.Detail(Size(g) + " of " + Size(needBytes) + " · " + Size((long)rate) + "/s" + eta);
                }
                await all.ConfigureAwait(false);
            }
            // A cancellation by the user wins over any download error it caused.
            ct.ThrowIfCancellationRequested();
            if (failure != null)
            {
                _log.Write("download: " + failure);
                if (failure is LauncherException) throw failure;
                throw new LauncherException("The download stopped (" + failure.Message.TrimEnd('.')
                    + "). Retry carries on where it stopped.");
            }
            _log.Write(string.Format("downloaded {0} chunks, {1} bytes in {2:0.0} s",
                need.Count, got, sw.Elapsed.TotalSeconds));
        }

        // One chunk: fetched, verified whole and moved into the cache. Returns the bytes fetched
        // so the progress count holds at the real transfer rate. Verification failures are
        // retried and then reported, never taken as a partial result.
        async Task<int> Fetch(Chunk c, CancellationToken ct)
        {
            for (int attempt = 1; ; attempt++)
            {
                var blob = await _src.Get(Paths.Relative(Paths.ChunkKey(c.Hash)), false, ct, attempts: 5, timeout: 60).ConfigureAwait(false);
                if (Verify(Inflate(blob, c.Length), c))
                {
                    var path = Path.Combine(_l.Cache, c.Hash);
                    // Each writer gets its own unique temp name, so two downloads of one chunk
                    // never share a file. The Move makes the finished blob appear in the cache all
                    // at once.
                    var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    File.WriteAllBytes(tmp, blob);
                    try { File.Move(tmp, path); }
                    catch (IOException) { File.Delete(tmp); }   // another instance won the race
                    // This returns the stored size, matching needBytes, so the fraction can reach
                    // 1.
                    return blob.Length;
                }
                _log.Write("chunk " + c.Hash + " did not verify (attempt " + attempt + ")");
                if (attempt >= 3)
                    throw new LauncherException("A piece of the game did not verify. Retry in a minute.");
            }
        }

        // Garbage in a cache blob or a served chunk is the same failure as a wrong hash: not this
        // piece's bytes. Verify already rejects a bad length; this keeps a corrupt stream from
        // throwing out of the tasks instead of looking like any other bad piece.
        static byte[] Inflate(byte[] stored, int length)
        {
            try { return Bytes.Inflate(stored, length); }
            catch (InvalidDataException) { return null; }
        }

        // Right length and, only then, the hash itself.
        static bool Verify(byte[] raw, Chunk c)
        {
            if (raw == null || raw.Length != c.Length) return false;
            using (var sha = Bytes.NewSha256())
                return Same(Bytes.Hex(sha.ComputeHash(raw)), c.Hash);
        }

        // A chunk the update didn't need to download but the current install still lacks: checked
        // copies only, as at every other point a chunk blob is read in this updater.
        byte[] FromCache(Chunk c)
        {
            var p = Path.Combine(_l.Cache, c.Hash);
            if (!File.Exists(p)) return null;
            // A blob that is corrupt or the wrong length is deleted, so later runs fetch it again
            // instead of failing on it.
            var raw = Inflate(File.ReadAllBytes(p), c.Length);
            if (Verify(raw, c)) return raw;
            try { File.Delete(p); } catch (Exception) { }
            return null;
        }

        // The new game, bit for bit. Pieces from the installed files are used first, then the
        // cache, and only what is still missing goes over the wire.
        async Task Assemble(string version, List<GameFile> files,
            Dictionary<string, Where> local, long total, CancellationToken ct)
        {
            _r.Status("Installing " + version);
            _r.Detail("");
            _r.Fraction(0);
            Directory.CreateDirectory(_l.GameDir);
            var sw = Stopwatch.StartNew();
            int reused = 0, late = 0, count = 0;
            long written = 0;
            var readers = new Dictionary<string, FileStream>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var f in files)
                {
                    var part = Path.Combine(_l.GameDir, f.Path) + ".part";
                    using (var sha = Bytes.NewSha256())
                    using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                    {
                        // The file is set to its full size up front, so a full disk fails here
                        // rather than partway through.
                        output.SetLength(f.Size);
                        long mine = 0;
                        foreach (var c in f.Chunks)
                        {
                            ct.ThrowIfCancellationRequested();
                            byte[] raw = null;
                            if (local.TryGetValue(c.Hash, out var w))
                            {
                                FileStream r;
                                if (!readers.TryGetValue(w.File, out r))
                                    readers[w.File] = r = new FileStream(w.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16, FileOptions.RandomAccess);
                                raw = new byte[c.Length];
                                r.Position = w.Offset;
                                int got = 0, n;
                                while (got < raw.Length && (n = r.Read(raw, got, raw.Length - got)) > 0) got += n;
                                // A short read or a failed hash means the installed copy changed
                                // since its manifest. The chunk then comes from the cache or the
                                // network.
                                if (got == raw.Length && Verify(raw, c)) reused++;   // else stale: fall through
                                else raw = null;
                            }
                            if (raw == null) raw = FromCache(c);              // cached by an interrupted run
                            if (raw == null)
                            {
                                late++;                                       // the first download didn't catch it
                                // Fetch writes the chunk into the cache, and it is read back
                                // through FromCache, so it is checked again there.
                                await Fetch(c, ct).ConfigureAwait(false);
                                raw = FromCache(c) ?? throw new LauncherException("A piece of the game did not verify. Retry in a minute.");
                            }
                            output.Write(raw, 0, raw.Length);
                            sha.TransformBlock(raw, 0, raw.Length, null, 0);
                            mine += raw.Length; written += raw.Length;
                            // Progress is reported every 32 chunks, which keeps the report cheap.
                            if (++count % 32 == 0)
                                _r.Fraction(written / (double)Math.Max(total, 1));
                        }
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        // Every chunk already passed its own hash. The whole-file hash also proves
                        // the chunks were in the right order.
                        if (mine != f.Size || !Same(Bytes.Hex(sha.Hash), f.Sha256))
                            throw new LauncherException("The new game did not verify. Retry.");
                    }
                }
            }
            finally { foreach (var r in readers.Values) r.Dispose(); }
            _r.Fraction(1);
            _log.Write(string.Format("assembled {0} chunks ({1} from the installed files, {2} fetched late) in {3:0.0} s",
                count, reused, late, sw.Elapsed.TotalSeconds));
        }

        // The sequence that's hard to get right: the old exe is the one thing that must not be
        // replaced while the game is running, so the launcher does the long part (hashing,
        // downloading) first and waits for the file to actually come free.
        async Task Swap(List<GameFile> files, Manifest old, CancellationToken ct)
        {
            var sw = Stopwatch.StartNew();
            // The game gets 90 seconds to release its files. After that the message tells a
            // running game apart from some other program holding them.
            var until = DateTime.UtcNow.AddSeconds(90);
            while (!_l.GameFree())
            {
                if (DateTime.UtcNow > until)
                    throw new LauncherException(Layout.GameRunning()
                        ? "Lunar Protocol is still running: close it, then Retry."
                        : "The game's files are held by another program: Retry in a minute.");
                _r.Status(Layout.GameRunning() ? "Waiting for Lunar Protocol to close" : "Finishing");
                await Task.Delay(500, ct).ConfigureAwait(false);
            }
            var free = sw.Elapsed.TotalSeconds;
            ct.ThrowIfCancellationRequested();
            // From here the files are swapped, so the offer to play the old version is withdrawn.
            _r.OfferSkip(null);
            _r.Status("Finishing");
            foreach (var f in files)
            {
                var target = Path.Combine(_l.GameDir, f.Path);
                var part = target + ".part";
                var each = Stopwatch.StartNew();
                // The file can still look busy for a moment after the game's window closes;
                // keep trying until it doesn't.
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        // File.Replace needs an existing target. A file new in this release is
                        // simply moved into place.
                        if (File.Exists(target)) File.Replace(part, target, null, ignoreMetadataErrors: true);
                        else File.Move(part, target);
                        _log.Write(string.Format("{0} in place in {1:0.0} s ({2} tries)",
                            f.Path, each.Elapsed.TotalSeconds, attempt));
                        break;
                    }
                    catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException) && attempt < 120)
                    {
                        if (attempt == 1) _log.Write(f.Path + " waits: " + e.Message);
                        // This delay ignores the token, so once swapping has begun it is not cut
                        // short by a cancel.
                        await Task.Delay(500).ConfigureAwait(false);
                    }
                }
            }
            // Files from the old release that the new one no longer lists are deleted. Only plain
            // names are touched, so nothing outside the game folder is removed.
            if (old != null)
                foreach (var f in old.AllFiles())
                    if (PlainName(f.Path) && !files.Any(n => Same(n.Path, f.Path)))
                        try { File.Delete(Path.Combine(_l.GameDir, f.Path)); } catch (Exception) { }
            _log.Write(string.Format("the game's exe was free after {0:0.0} s; the new files in place {1:0.0} s later",
                free, sw.Elapsed.TotalSeconds - free));
        }

        // ----------------------------------------------------------------------------

        static string Size(long bytes)
        {
            const double k = 1000, mb = k * k, gb = mb * k;
            // Units are decimal, e.g. 1,500,000 bytes shows "1.5 MB".
            return bytes >= gb ? (bytes / gb).ToString("0.00") + " GB"
                 : bytes >= mb ? (bytes / mb).ToString("0.0") + " MB"
                 : (bytes / k).ToString("0") + " KB";
        }

        /// <summary>
        /// Hours start at 90 minutes, e.g. 5400 s shows "2 h left", because 1.5 is rounded.
        /// </summary>
        static string Eta(double secs) =>
            secs >= 5400 ? (secs / 3600).ToString("0") + " h left"
          : secs >= 90 ? (secs / 60).ToString("0") + " min left"
          : Math.Max(1, secs).ToString("0") + " s left";
    }
}
