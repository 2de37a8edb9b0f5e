/*
 * Defines the storage keys, the JSON contracts and the byte helpers that the delivery tools and
 * the launcher share. Every key is built under one prefix, and Relative strips that prefix again.
 * A Latest record names a gzipped manifest, and the manifest lists files that are split into
 * chunks keyed by their hash. Json reads and writes these contracts with
 * DataContractJsonSerializer, Bytes hashes with SHA-256 into lower-case hex and deflates or
 * inflates chunks, and Semver orders version strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace Lunar.Delivery
{
    public static class Paths
    {
        /// <summary>
        /// Default download source; Options.Source starts from this value and --source= replaces
        /// it.
        /// </summary>
        public const string PublicUrl = "https://downloads.example";
        /// <summary>
        /// Every key below starts with this prefix, and Relative removes it when the key has it.
        /// </summary>
        public const string Prefix = "windows/";

        public const string LatestKey = "windows/latest.json";
        /// <summary>
        /// The signature is kept as its own object next to latest.json, one suffix apart.
        /// </summary>
        public const string LatestSigKey = "windows/latest.json.sig";
        public const string LauncherName = "LunarProtocolSetup.exe";
        public const string LauncherKey = "windows/LunarProtocolSetup.exe";

        public const string UserAgent = "LunarProtocolLauncher/1.0";
        public const string ChunkPrefix = "windows/chunks/";
        public const string ChunkSuffix = ".bin";

        /// <summary>
        /// The version is inserted as given, with no check: 1.4.2 gives
        /// windows/builds/1.4.2/manifest.json.gz.
        /// </summary>
        public static string ManifestKey(string version)
        {
            return "windows/builds/" + version + "/manifest.json.gz";
        }

        /// <summary>
        /// Chunks are keyed by hash alone, so one chunk is stored once however many files or builds
        /// contain it: hash ab12 gives windows/chunks/ab12.bin.
        /// </summary>
        public static string ChunkKey(string hash)
        {
            return ChunkPrefix + hash + ChunkSuffix;
        }

        /// <summary>
        /// Each launcher binary gets its own key from its SHA-256, so publishing a new one never
        /// overwrites an old one.
        /// </summary>
        public static string LauncherBlobKey(string sha256)
        {
            return "windows/launchers/" + sha256 + ".exe";
        }

        public static string Relative(string key)
        {
            // Ordinal, case-sensitive match: windows/latest.json becomes latest.json, and a key
            // without the prefix comes back unchanged.
            return key.StartsWith(Prefix, StringComparison.Ordinal) ? key.Substring(Prefix.Length) : key;
        }
    }

    // Field names, types and order are the manifest's wire format, shared with the launcher. Changing
    // one changes every layout already downloaded, so extend with a new field rather than editing one.

    [DataContract]
    public sealed class Latest
    {
        [DataMember(Name = "version", Order = 1)] public string Version;
        [DataMember(Name = "released_at", Order = 2)] public string ReleasedAt;
        [DataMember(Name = "notes", Order = 3)] public List<string> Notes = new List<string>();
        [DataMember(Name = "launcher_size", Order = 4)] public long LauncherSize;
        [DataMember(Name = "launcher_sha256", Order = 5)] public string LauncherSha256;
        [DataMember(Name = "install_size", Order = 6)] public long InstallSize;
        /// <summary>
        /// Defaults to 2, the same value as Manifest.CurrentFormat.
        /// </summary>
        [DataMember(Name = "format", Order = 7)] public int Format = 2;
        [DataMember(Name = "manifest", Order = 8)] public string Manifest;
        [DataMember(Name = "manifest_sha256", Order = 9)] public string ManifestSha256;
        /// <summary>
        /// EmitDefaultValue=false leaves game_sha256 out of the JSON while it is null.
        /// </summary>
        [DataMember(Name = "game_sha256", Order = 10, EmitDefaultValue = false)] public string GameSha256;
        [DataMember(Name = "download_size", Order = 11)] public long DownloadSize;
        [DataMember(Name = "launcher", Order = 12)] public string Launcher;
    }

    [DataContract]
    public sealed class Manifest
    {
        public const int CurrentFormat = 2;

        /// <summary>
        /// DataContractJsonSerializer does not run constructors or field initializers, so a
        /// manifest read without a format member gets 0 here, not CurrentFormat.
        /// </summary>
        [DataMember(Name = "format", Order = 1)] public int Format = CurrentFormat;
        [DataMember(Name = "version", Order = 2)] public string Version;
        /// <summary>
        /// Size, Sha256 and Chunks are left out of the JSON at their defaults, so a format 2
        /// manifest written with only Files carries none of them.
        /// </summary>
        [DataMember(Name = "size", Order = 3, EmitDefaultValue = false)] public long Size; // the exe, format 1
        [DataMember(Name = "sha256", Order = 4, EmitDefaultValue = false)] public string Sha256;
        [DataMember(Name = "chunks", Order = 5, EmitDefaultValue = false)] public List<Chunk> Chunks; // format 1
        [DataMember(Name = "files", Order = 6, EmitDefaultValue = false)] public List<GameFile> Files; // format 2

        // Format 1 described one exe; this keeps that layout installable without a second code path.
        public const string LegacyExe = "LunarProtocolGame.exe";

        /// <summary>
        /// Returns Files when it has entries; otherwise it wraps the top-level Size, Sha256 and
        /// Chunks into one GameFile named LegacyExe, with null Chunks replaced by an empty list. An
        /// empty Files list takes the same fallback.
        /// </summary>
        public List<GameFile> AllFiles()
        {
            if (Files != null && Files.Count > 0)
            {
                return Files;
            }
            return new List<GameFile>
            {
                new GameFile { Path = LegacyExe, Size = Size, Sha256 = Sha256, Chunks = Chunks ?? new List<Chunk>() }
            };
        }

        /// <summary>
        /// Sums the sizes from AllFiles, so a format 1 manifest counts its single exe.
        /// </summary>
        public long TotalSize()
        {
            long sum = 0;
            foreach (GameFile file in AllFiles())
            {
                sum += file.Size;
            }
            return sum;
        }
    }

    [DataContract]
    public sealed class GameFile
    {
        [DataMember(Name = "path", Order = 1)] public string Path;
        [DataMember(Name = "size", Order = 2)] public long Size;
        [DataMember(Name = "sha256", Order = 3)] public string Sha256;
        /// <summary>
        /// Read from JSON without a chunks member, this is null, because deserialization skips the
        /// initializer.
        /// </summary>
        [DataMember(Name = "chunks", Order = 4)] public List<Chunk> Chunks = new List<Chunk>();
    }

    /// <summary>
    /// One piece of a file, stored under Paths.ChunkKey(Hash); Length and Stored are two byte
    /// counts carried as n and z.
    /// </summary>
    [DataContract]
    public sealed class Chunk
    {
        [DataMember(Name = "h", Order = 1)] public string Hash;
        [DataMember(Name = "n", Order = 2)] public int Length;
        [DataMember(Name = "z", Order = 3)] public int Stored;
    }

    public static class Json
    {
        /// <summary>
        /// A new serializer is built for each call; members are written in their DataMember Order.
        /// </summary>
        public static byte[] Write<T>(T value)
        {
            DataContractJsonSerializer dcs = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream body = new MemoryStream())
            {
                dcs.WriteObject(body, value);
                return body.ToArray();
            }
        }

        /// <summary>
        /// Malformed JSON throws from ReadObject; members missing from the JSON stay null or zero.
        /// </summary>
        public static T Read<T>(byte[] data)
        {
            DataContractJsonSerializer dcs = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream body = new MemoryStream(data))
            {
                return (T)dcs.ReadObject(body);
            }
        }

        public static byte[] Gzip(byte[] data)
        {
            using (MemoryStream output = new MemoryStream())
            {
                // leaveOpen is true so that output stays usable after the gzip stream is disposed;
                // disposing that stream first flushes the gzip trailer, which is why ToArray comes
                // after the inner using.
                using (GZipStream zip = new GZipStream(output, CompressionLevel.Optimal, true))
                {
                    zip.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        public static byte[] Gunzip(byte[] data)
        {
            // Input that is not gzip throws InvalidDataException while copying.
            using (GZipStream zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                zip.CopyTo(output);
                return output.ToArray();
            }
        }
    }

    public static class Semver
    {
        /// <summary>
        /// Accepts exactly three dot-separated unsigned integers: 1.4.2 gives {1,4,2}. Null, 1.4,
        /// 1.4.2-beta, +1 or a part above int.MaxValue give null, because NumberStyles.None rejects
        /// signs and whitespace.
        /// </summary>
        public static int[] Parts(string v)
        {
            string[] bits = (v ?? "").Split('.');
            if (bits.Length != 3)
            {
                return null;
            }
            int[] numbers = new int[3];
            for (int i = 0; i < 3; i++)
            {
                if (!int.TryParse(bits[i], System.Globalization.NumberStyles.None,
                                  System.Globalization.CultureInfo.InvariantCulture, out numbers[i]))
                {
                    return null;
                }
            }
            return numbers;
        }

        // Versions this build does not understand read as zero.
        public static int Major(string v)
        {
            int[] p = Parts(v) ?? new[] { 0, 0, 0 };
            return p[0];
        }

        /// <summary>
        /// Compares part by part as numbers: 1.10.0 against 1.9.3 is positive because 10 &gt; 9,
        /// although string order says otherwise. Any unparseable version counts as 0.0.0, so two
        /// malformed versions compare equal.
        /// </summary>
        public static int Compare(string a, string b)
        {
            int[] x = Parts(a) ?? new[] { 0, 0, 0 };
            int[] y = Parts(b) ?? new[] { 0, 0, 0 };
            for (int i = 0; i < 3; i++)
            {
                if (x[i] != y[i])
                {
                    return x[i].CompareTo(y[i]);
                }
            }
            return 0;
        }
    }

    public static class Bytes
    {
        // lower case, as written into manifests
        public static string Hex(byte[] hash)
        {
            // Each nibble is added to '0', plus 39 more when it is above 9: nibble 11 gives 48 +
            // 11 + 39 = 98, which is 'b'.
            char[] h = new char[hash.Length * 2];
            for (int i = 0; i < hash.Length; i++)
            {
                int v = hash[i];
                h[2 * i] = (char)('0' + (v >> 4) + ((v >> 4) > 9 ? 39 : 0));
                h[2 * i + 1] = (char)('0' + (v & 0xF) + ((v & 0xF) > 9 ? 39 : 0));
            }
            return new string(h);
        }

        // SHA256.Create() resolves to the managed SHA256Managed, which is slow; the Cng one is hardware
        // accelerated. Every chunk and file on both tools is hashed through here.
        public static HashAlgorithm NewSha256()
        {
            return new SHA256Cng();
        }

        public static string Sha256(byte[] data, int offset, int count)
        {
            using (HashAlgorithm sha = NewSha256())
            {
                return Hex(sha.ComputeHash(data, offset, count));
            }
        }

        public static string Sha256(byte[] data)
        {
            return Sha256(data, 0, data.Length);
        }

        public static string Sha256File(string path)
        {
            using (HashAlgorithm sha = NewSha256())
            using (FileStream body = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20))
            {
                return Hex(sha.ComputeHash(body));
            }
        }

        /// <summary>
        /// Raw deflate with no zlib or gzip header; leaveOpen keeps output readable after the
        /// deflate stream is disposed and flushed.
        /// </summary>
        public static byte[] Deflate(byte[] data, int offset, int count)
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (DeflateStream zip = new DeflateStream(output, CompressionLevel.Optimal, true))
                {
                    zip.Write(data, offset, count);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// The caller must pass the exact inflated length. Read may return fewer bytes than asked,
        /// so the loop keeps reading and throws InvalidDataException if the stream ends early. Data
        /// past length is neither read nor checked.
        /// </summary>
        public static byte[] Inflate(byte[] data, int length)
        {
            byte[] output = new byte[length];
            using (DeflateStream zip = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
            {
                int done = 0;
                while (done < length)
                {
                    int read = zip.Read(output, done, length - done);
                    if (read <= 0)
                    {
                        throw new InvalidDataException("a chunk inflated short");
                    }
                    done += read;
                }
            }
            return output;
        }
    }
}
