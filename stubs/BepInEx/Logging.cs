// Stand-in for BepInEx's logging (ManualLogSource): each line goes to the console and to
// BepInEx/LogOutput.log, tagged with its level and source.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        static readonly object gate = new object();
        internal static string FilePath => Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Write("Info   ", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error  ", data); }

        void Write(string level, object data)
        {
            string line = "[" + level + ": " + SourceName + "] " + data;
            // Plug-in threads (downloads) log too: one line at a time.
            lock (gate)
            {
                Console.WriteLine(line);
                try { File.AppendAllText(FilePath, line + Environment.NewLine); } catch { }
            }
        }
    }
}
