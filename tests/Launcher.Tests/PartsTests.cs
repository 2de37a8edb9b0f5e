/*
 * Unit checks of the shared parts on their own: the manifest and latest formats, version ordering,
 * hashing and deflate, signature refusal, log rollover, the install layout, and HTTP fetch retries
 * against a loopback host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lunar.Delivery;
using Xunit;

namespace Lunar.Launcher.Tests
{
    public class PartsTests : IDisposable
    {
        readonly Scratch _s = new Scratch();
        public void Dispose() { _s.Dispose(); }

        [Fact]
        public void TheReleaseFormatRoundTripsAndReadsFormatOne()
        {
            Manifest m = new Manifest { Version = "1.2.3", Files = new List<GameFile> {
                new GameFile { Path = "a.pak", Size = 3, Sha256 = "ab", Chunks = { new Chunk { Hash = "cd", Length = 3, Stored = 5 } } } } };
            // A full trip through write, gzip, gunzip and read must keep nested chunk fields such
            // as Stored.
            Manifest back = Json.Read<Manifest>(Json.Gunzip(Json.Gzip(Json.Write(m))));
            Assert.Equal("1.2.3", back.Version);
            Assert.Equal(5, back.AllFiles()[0].Chunks[0].Stored);
            Latest latest = Json.Read<Latest>(Json.Write(new Latest { Version = "1.2.3", ManifestSha256 = "ef" }));
            Assert.Equal("ef", latest.ManifestSha256);
            Assert.Null(latest.GameSha256);

            // The older single-file form, with short chunk keys, reads as one file named
            // Layout.GameName whose size is the install size.
            Manifest one = Json.Read<Manifest>(Encoding.UTF8.GetBytes(
                "{\"format\":1,\"version\":\"0.9.0\",\"size\":7,\"sha256\":\"aa\",\"chunks\":[{\"h\":\"bb\",\"n\":7,\"z\":6}]}"));
            GameFile exe = Assert.Single(one.AllFiles());
            Assert.Equal(Layout.GameName, exe.Path);
            Assert.Equal(7, one.TotalSize());
            Assert.Equal("bb", exe.Chunks[0].Hash);
        }

        [Fact]
        public void SemverOrdersNumericallyAndReadsTheUnreadableAsZero()
        {
            // Numeric order, so 10 ranks above 9 where a string compare would not.
            Assert.True(Semver.Compare("1.10.0", "1.9.0") > 0);
            // A pre-release suffix makes the version unreadable, so it compares equal to zero.
            Assert.Equal(0, Semver.Compare("1.0.0-beta", "0.0.0"));
            Assert.Equal(0, Semver.Major("v2"));
            Assert.Equal(2, Semver.Major("2.0.1"));
        }

        [Fact]
        public void BytesHexIsLowerCaseAndAShortInflateThrows()
        {
            Assert.Equal("00af9f", Bytes.Hex(new byte[] { 0x00, 0xAF, 0x9F }));
            byte[] stored = Bytes.Deflate(new byte[] { 1, 2, 3 }, 0, 3);
            Assert.Equal(new byte[] { 1, 2, 3 }, Bytes.Inflate(stored, 3));
            // Asking for 4 bytes from a stream holding 3 is an error, not a short result.
            Assert.Throws<InvalidDataException>(() => Bytes.Inflate(stored, 4));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("  ")]
        [InlineData("not base64!")]
        [InlineData("AAAA")]
        public void SigningRefusesAMissingOrMalformedSignature(string signature)
        {
            Assert.False(Signing.Verify(new byte[] { 1 }, signature));
        }

        [Fact]
        public void TheLogStartsAfreshPastOneMebibyte()
        {
            string path = _s["launcher.log"];
            // One byte over 1 MiB, so the next write starts a new file holding only the new line.
            File.WriteAllBytes(path, new byte[1024 * 1024 + 1]);
            new Log(path).Write("fresh");
            Assert.EndsWith("  fresh" + Environment.NewLine, File.ReadAllText(path));
            Assert.True(new FileInfo(path).Length < 100);
        }

        [Fact]
        public void GameFreeAndInstallOfReadTheInstallTree()
        {
            Layout l = new Layout(_s.Dir);
            Directory.CreateDirectory(l.GameDir);
            File.WriteAllText(l.Game, "game");
            // An open handle that shares nothing makes the game count as busy.
            using (new FileStream(l.Game, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.False(l.GameFree());
            Assert.True(l.GameFree());

            Assert.Null(Layout.InstallOf(l.Launcher));
            // Only a state file beside the launcher makes its folder an install; a launcher of
            // another name never does.
            File.WriteAllText(l.StateFile, "{}");
            Assert.Equal(l.Root, Layout.InstallOf(l.Launcher));
            Assert.Null(Layout.InstallOf(_s["Other.exe"]));
        }

        [Fact]
        public async Task OverHttpA404IsFinalAtOnceAndAServerErrorIsRetried()
        {
            Release.Put(_s.Dir, Paths.LatestKey, Encoding.ASCII.GetBytes("{}"));
            using (Host host = new Host(_s.Dir))
            {
                Source src = new Source(host.Url);
                // A 404 ends the fetch after one request even with 3 attempts allowed.
                await Assert.ThrowsAsync<FileNotFoundException>(() => src.Get("missing.json", true, CancellationToken.None, attempts: 3));
                Assert.Single(host.Asked);

                int calls = 0;
                host.Answer = p => Interlocked.Increment(ref calls) == 1 ? 500 : 0;
                Assert.Equal("{}", Encoding.ASCII.GetString(await src.Get("latest.json", true, CancellationToken.None, attempts: 3)));
                // 1 from the 404 above, then a 500 and the retry that succeeds: 3 requests in all.
                Assert.Equal(3, host.Asked.Count);
            }
        }
    }
}
