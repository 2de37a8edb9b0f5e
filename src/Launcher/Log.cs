/*
 * Appends UTC-timestamped lines to one text file and empties the file at construction when it has
 * grown past one megabyte. Every file error is swallowed, so logging never stops the caller.
 */
using System;
using System.IO;

namespace Lunar.Launcher {

    /// <summary>
    /// A file that should not grow forever: past a megabyte it starts again.
    /// </summary>
    internal sealed class Log {
        private readonly string _path;
        private readonly object _lock = new object();

        public Log(string path) {
            _path = path;
            try {
                FileInfo fi = new FileInfo(path);
                if (fi.Exists && fi.Length > 1024 * 1024) fi.Delete();
            } catch (Exception) { }
        }

        public void Write(string line) {
            // The lock serializes writes from threads sharing one instance.
            lock (_lock) {
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    File.AppendAllText(_path, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
                } catch (Exception) { }
            }
        }
    }
}
