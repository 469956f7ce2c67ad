// Stand-in for BepInEx's logging: named log sources whose lines go to stdout and to
// <BepInEx root>/LogOutput.log (started afresh per process and root), formatted as
// "[Info   :Crawl Online] text".
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        static readonly object s_lock = new object();
        static StreamWriter s_file;
        static string s_filePath;

        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }

        /// <summary>
        /// Every level goes straight to stdout and the file, whereas BepInEx passes log events to
        /// registered listeners, each of which filters by its own configured levels.
        /// </summary>
        internal static void Write(LogLevel level, string source, object data)
        {
            string line = string.Format("[{0,-7}:{1,10}] {2}", level, source, data);
            lock (s_lock)
            {
                Console.Out.WriteLine(line);
                string path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                try
                {
                    if (s_file == null || s_filePath != path)
                    {
                        if (s_file != null) s_file.Dispose();
                        Directory.CreateDirectory(Paths.BepInExRootPath);
                        s_file = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete));
                        s_file.AutoFlush = true;
                        s_filePath = path;
                    }
                    s_file.WriteLine(line);
                }
                catch (IOException) { }
            }
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; private set; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) { Logger.Write(level, SourceName, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }
}
