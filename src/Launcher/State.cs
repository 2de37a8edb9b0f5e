using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using Lunar.Delivery;

namespace Lunar.Launcher {

    // Kept in state.json: field names are fixed by the JSON.
    [DataContract]
    internal sealed class InstallState {
        [DataMember(Name = "version", Order = 1)] public string Version;
        /// <summary>
        /// With EmitDefaultValue false, 0 and null are left out of the JSON and read back as
        /// defaults.
        /// </summary>
        [DataMember(Name = "size", Order = 2, EmitDefaultValue = false)] public long Size;
        /// <summary>
        /// Ticks of the UTC write time, compared exactly by Intact.
        /// </summary>
        [DataMember(Name = "mtime", Order = 3, EmitDefaultValue = false)] public long MTime;
        [DataMember(Name = "sha256", Order = 4, EmitDefaultValue = false)] public string Sha256;
        [DataMember(Name = "installed_at", Order = 5)] public string InstalledAt;
        [DataMember(Name = "files", Order = 6, EmitDefaultValue = false)] public List<FileState> Files;
    }

    // Per file, so an install can be checked file by file.
    [DataContract]
    internal sealed class FileState {
        /// <summary>
        /// Relative to GameDir.
        /// </summary>
        [DataMember(Name = "path", Order = 1)] public string Path;
        [DataMember(Name = "size", Order = 2)] public long Size;
        /// <summary>
        /// UTC ticks, 100 ns units. Any touch of the file counts as a change.
        /// </summary>
        [DataMember(Name = "mtime", Order = 3)] public long MTime;
    }

    internal sealed class Where {
        public string File;
        public long Offset;
    }

    // ---------------------------------------------------------------- Layout

    /// <summary>
    /// The fixed tree of an install.
    /// </summary>
    internal sealed class Layout {
        public const string LauncherName = "LunarProtocol.exe";
        public const string GameName = "LunarProtocolGame.exe";

        public readonly string Root;
        public readonly string Launcher;   // Root/LunarProtocol.exe, beside manifest+state
        public readonly string GameDir;    // Root/game
        public readonly string Game;       // Root/game/LunarProtocolGame.exe
        public readonly string Cache;      // Root/cache
        public readonly string StateFile;  // state.json
        public readonly string ManifestFile;  // manifest.json.gz
        public readonly string LogFile;     // launcher.log
        public readonly bool Portable;      // not the default directory

        public Layout(string dir) {
            Root = Path.GetFullPath(dir ?? DefaultRoot);
            // Compared without the trailing backslash and ignoring case, as Windows paths are.
            Portable = !string.Equals(Root.TrimEnd('\\'), Path.GetFullPath(DefaultRoot).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);
            Launcher = Path.Combine(Root, LauncherName);
            GameDir = Path.Combine(Root, "game");
            Game = Path.Combine(GameDir, GameName);
            Cache = Path.Combine(Root, "cache");
            StateFile = Path.Combine(Root, "state.json");
            ManifestFile = Path.Combine(Root, "manifest.json.gz");
            LogFile = Path.Combine(Root, "launcher.log");
        }

        public static readonly string DefaultRoot =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "LunarProtocol");

        /// <summary>The directory the given launcher image is part of, or null when it is not a game directory.</summary>
        public static string InstallOf(string exe) {
            string dir = Path.GetDirectoryName(Path.GetFullPath(exe));
            // Null unless the exe is named LunarProtocol.exe and has a state.json beside it.
            return !string.Equals(Path.GetFileName(exe), LauncherName, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(Path.Combine(dir, "state.json")) ? null : dir;
        }

        public InstallState LoadState() {
            try {
                // A missing or unreadable state reads as null, the same as no install.
                return !File.Exists(StateFile) ? null
                    : Json.Read<InstallState>(File.ReadAllBytes(StateFile));
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>Everything the state promises is there, by size and time.</summary>
        public bool Intact(InstallState s) {
            // The game exe must exist even when a file list is present.
            if (s == null || !File.Exists(Game)) return false;
            // With a file list, every listed file must match size and time. Without one, only the
            // game exe is checked against the top-level size and mtime.
            if (s.Files != null && s.Files.Count > 0) {
                foreach (FileState f in s.Files) {
                    FileInfo fi = new FileInfo(Path.Combine(GameDir, f.Path));
                    if (!fi.Exists || fi.Length != f.Size || fi.LastWriteTimeUtc.Ticks != f.MTime)
                        return false;
                }
                return true;
            }
            FileInfo info = new FileInfo(Game);
            return info.Length == s.Size && info.LastWriteTimeUtc.Ticks == s.MTime;
        }

        /// <summary>Best effort: a process by the game's name is enough to say yes.</summary>
        public static bool GameRunning() {
            try {
                // Process names carry no ".exe".
                return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(GameName)).Length > 0;
            } catch (Exception) { return false; }
        }

        /// <summary>True once nothing holds the exe, so it can be replaced.</summary>
        public bool GameFree() {
            if (!File.Exists(Game)) return true;
            try {
                // Opening with FileShare.None fails while the image is loaded or open elsewhere.
                using (new FileStream(Game, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    return true;
            } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
        }
    }
}
