/*
 * Drives the updater in process against releases written to a local folder, or served by Host,
 * without the real launcher. It covers a first install, delta updates reusing installed chunks,
 * repair, refusal of unsigned releases and bad manifests, launcher replacement, chunk verification
 * retries and resuming a stopped download. Install.Update skips the signature check, while Run
 * goes through it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Lunar.Delivery;
using Xunit;

namespace Lunar.Launcher.Tests
{
    public class UpdaterTests : IDisposable
    {
        readonly Scratch _s = new Scratch();
        string Rel { get { return _s["release"]; } }
        string Dir { get { return _s["install"]; } }

        static byte[] Text(string s) { return Encoding.ASCII.GetBytes(s); }

        /// <summary>
        /// Takes path and content in pairs, so the argument count must be even.
        /// </summary>
        static Dictionary<string, byte[]> Files(params string[] pairs)
        {
            Dictionary<string, byte[]> d = new Dictionary<string, byte[]>();
            for (int i = 0; i < pairs.Length; i += 2) d[pairs[i]] = Text(pairs[i + 1]);
            return d;
        }

        Install At(params string[] more)
        {
            return new Install(new[] { "--dir=" + Dir, "--source=" + Rel }.Concat(more).ToArray());
        }

        public void Dispose() { _s.Dispose(); }

        [Fact]
        public void FirstInstallAssemblesTheFilesAndRecordsThem()
        {
            Dictionary<string, byte[]> files = Files(Layout.GameName, "the game, over several chunks", "data.pak", "moon");
            Latest latest = Release.Write(Rel, "1.0.0", files);
            Install i = At();
            Directory.CreateDirectory(Dir);
            // The launcher is copied into the install before the game is fetched.
            Assert.False((bool)i.Step("InstallLauncher", latest, Exe.Launcher, true, null, CancellationToken.None));
            Assert.Equal(File.ReadAllBytes(Exe.Launcher), File.ReadAllBytes(i.Layout.Launcher));
            i.Update(latest);

            foreach (KeyValuePair<string, byte[]> f in files)
                Assert.Equal(f.Value, File.ReadAllBytes(Path.Combine(i.Layout.GameDir, f.Key)));
            InstallState state = i.Layout.LoadState();
            Assert.Equal("1.0.0", state.Version);
            Assert.Equal(files.Keys.OrderBy(k => k), state.Files.Select(f => f.Path).OrderBy(k => k));
            Assert.True(i.Layout.Intact(state));
            Assert.True(File.Exists(i.Layout.ManifestFile));
            // The download cache is gone once an install succeeds.
            Assert.False(Directory.Exists(i.Layout.Cache));
            Assert.True(i.Updater.Installed);
        }

        [Fact]
        public void UpdateReusesInstalledChunksAndDropsOldFiles()
        {
            At().Update(Release.Write(Rel, "1.0.0", Files(Layout.GameName, "exe1", "big.pak", "AAAABBBBCCCCDDDD", "gone.txt", "old!")));
            List<Chunk> before = Release.Chunks(Rel, "1.0.0");
            Latest next = Release.Write(Rel, "1.1.0", Files(Layout.GameName, "exe2", "big.pak", "AAAABBBBCCCCEEEE", "new.txt", "new!"));
            List<Chunk> kept = Release.Chunks(Rel, "1.1.0").Where(c => before.Any(b => b.Hash == c.Hash)).ToList();
            // With 4-byte chunks, "AAAABBBBCCCCDDDD" and "AAAABBBBCCCCEEEE" share AAAA, BBBB and
            // CCCC, and the other files share nothing.
            Assert.Equal(3, kept.Count);
            // The shared blobs are deleted from the release, so the update can only get them from
            // the installed files.
            foreach (Chunk c in kept) File.Delete(Release.Blob(Rel, c));

            Install i = At();
            i.Update(next);

            Assert.Equal("AAAABBBBCCCCEEEE", File.ReadAllText(Path.Combine(i.Layout.GameDir, "big.pak")));
            Assert.Equal("new!", File.ReadAllText(Path.Combine(i.Layout.GameDir, "new.txt")));
            Assert.False(File.Exists(Path.Combine(i.Layout.GameDir, "gone.txt")));
            Assert.Contains("skip: Play 1.0.0", i.Report.Said);
            Assert.Equal("1.1.0", i.Layout.LoadState().Version);
        }

        [Fact]
        public void ATouchedFileBreaksIntactAndRepairPutsItBack()
        {
            Latest latest = Release.Write(Rel, "1.0.0", Files(Layout.GameName, "exe1", "data.pak", "good data"));
            At().Update(latest);
            string data = Path.Combine(Dir, "game", "data.pak");
            // Same length as "good data", so only the hash can catch the change.
            File.WriteAllText(data, "bad! data");
            Install i = At("--repair");
            Assert.False(i.Layout.Intact(i.Layout.LoadState()));

            i.Update(latest);
            Assert.Contains("Repairing Lunar Protocol 1.0.0", i.Report.Said);
            Assert.Equal("good data", File.ReadAllText(data));
        }

        /// <summary>
        /// Run is the whole path, the signature check included.
        /// </summary>
        static Outcome Run(Install i) { return i.Updater.Run(Exe.Launcher, CancellationToken.None).GetAwaiter().GetResult(); }

        [Fact]
        public void AnUnsignedReleaseIsRefusedAndAnInstallPlaysInstead()
        {
            Latest latest = Release.Write(Rel, "1.0.0", Files(Layout.GameName, "exe1"));
            Assert.Contains("could not be verified", Assert.Throws<LauncherException>(() => Run(At())).Message);
            Assert.False(Directory.Exists(Path.Combine(Dir, "game")));

            At().Update(latest);
            // Once installed, the refused release leaves the player with Play.
            Assert.Equal(Outcome.Play, Run(At()));
            // Repair needs the server, so an unreachable one fails even with an install in place.
            Install down = new Install("--dir=" + Dir, "--source=http://127.0.0.1:" + Host.FreePort(), "--repair");
            Assert.StartsWith("Can't reach the download server", Assert.Throws<LauncherException>(() => Run(down)).Message);
        }

        [Fact]
        public void ReplaceLauncherTakesOnlyAServedLauncherWhoseHashMatches()
        {
            using (Host host = new Host(Rel))
            {
                Install i = new Install("--dir=" + Dir, "--source=" + host.Url);
                Directory.CreateDirectory(Dir);
                File.WriteAllText(i.Layout.Launcher, "old launcher");
                byte[] fresh = Text("new launcher");
                string sha = Bytes.Sha256(fresh);
                Release.Put(Rel, Paths.LauncherBlobKey(sha), fresh);
                // The blob is served at its true hash, but the latest record claims another hash.
                Latest latest = new Latest { Launcher = Paths.Relative(Paths.LauncherBlobKey(sha)), LauncherSha256 = Bytes.Sha256(Text("other")) };

                Assert.False((bool)i.Step("ReplaceLauncher", latest, CancellationToken.None));
                Assert.Equal("old launcher", File.ReadAllText(i.Layout.Launcher));
                latest.LauncherSha256 = sha;
                Assert.True((bool)i.Step("ReplaceLauncher", latest, CancellationToken.None));
                Assert.Equal("new launcher", File.ReadAllText(i.Layout.Launcher));
                // No temporary or backup launcher file is left beside the replaced one.
                Assert.Equal(new[] { i.Layout.Launcher }, Directory.GetFiles(Dir, "LunarProtocol*"));
            }
        }

        [Theory]
        [InlineData("hash", "manifest did not verify")]
        [InlineData("version", "does not match")]
        [InlineData("a/b", "does not match")]
        [InlineData("a\\b", "does not match")]
        [InlineData("..", "does not match")]
        [InlineData("sum", "does not match")]
        [InlineData("no exe", "does not match")]
        public void UpdateRefusesAManifestThatDoesNotMatchItsRelease(string fault, string message)
        {
            // Each fault is applied before the manifest is hashed, so only "hash" fails the hash
            // check. The rest must be caught by checks on the manifest's own content: version,
            // paths, size against chunks, and the game file.
            Latest latest = Release.Write(Rel, "1.0.0", Files(Layout.GameName, "exe1", "data.pak", "data"), m =>
            {
                if (fault == "version") m.Version = "1.0.1";
                else if (fault == "sum") m.Files[1].Size++;
                else if (fault == "no exe") m.Files.RemoveAt(0);
                else if (fault != "hash") m.Files[1].Path = fault;
            });
            if (fault == "hash") latest.ManifestSha256 = Bytes.Sha256(Text("other"));
            Assert.Contains(message, Assert.Throws<LauncherException>(() => At().Update(latest)).Message);
            // A refused manifest leaves no game folder.
            Assert.False(Directory.Exists(Path.Combine(Dir, "game")));
        }

        [Fact]
        public void AChunkWithTheWrongBytesIsRefusedAfterItsRetries()
        {
            Latest latest = Release.Write(Rel, "1.0.0", Files(Layout.GameName, "exe1"));
            // A valid deflate stream of the same length but other bytes, so only its hash is
            // wrong.
            File.WriteAllBytes(Release.Blob(Rel, Release.Chunks(Rel, "1.0.0")[0]), Bytes.Deflate(Text("exe2"), 0, 4));
            Install i = At();
            Assert.Contains("A piece of the game did not verify", Assert.Throws<LauncherException>(() => i.Update(latest)).Message);
            // The updater's log records the chunk's third attempt.
            Assert.Contains("(attempt 3)", i.Log);
        }

        [Fact]
        public void AStoppedDownloadKeepsItsChunksAndARetryFetchesOnlyTheRest()
        {
            Latest latest = Release.Write(Rel, "1.0.0", Files(Layout.GameName, "0123456789abcdefghij"));
            // "0123456789abcdefghij" is 20 bytes, so at 4 per chunk index 4 is the last of five.
            string late = Paths.ChunkKey(Release.Chunks(Rel, "1.0.0")[4].Hash);
            using (Host host = new Host(Rel))
            {
                // The last chunk is gone from the host, and only after the others have come.
                host.Answer = p => { if (p != late) return 0; Thread.Sleep(500); return 404; };
                Install i = new Install("--dir=" + Dir, "--source=" + host.Url);
                Assert.Contains("The download stopped", Assert.Throws<LauncherException>(() => i.Update(latest)).Message);
                // The four chunks that arrived stay in the cache after the failure.
                Assert.Equal(4, Directory.GetFiles(i.Layout.Cache).Length);

                host.Answer = p => 0;
                host.Asked.Clear();
                i.Update(latest);
                // Only chunk requests are compared: the four cached chunks are not fetched again.
                Assert.Equal(new[] { late }, host.Asked.Where(p => p.StartsWith(Paths.ChunkPrefix)));
                Assert.Equal("0123456789abcdefghij", File.ReadAllText(i.Layout.Game));
            }
        }
    }
}
