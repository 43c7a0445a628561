/*
 * Stand-in for BepInEx.Logging, written from the mod's calls: a log source whose every line goes
 * to standard output and to <BepInEx root>/LogOutput.log. The first line of a process starts the
 * file anew, as each start of the game does.
 */
using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        static readonly object Gate = new object();
        static bool _started;

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            lock (Gate)
            {
                System.Console.WriteLine(line);
                Directory.CreateDirectory(Paths.BepInExRootPath);
                string file = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                if (!_started) File.WriteAllText(file, "");
                _started = true;
                File.AppendAllText(file, line + Environment.NewLine);
            }
        }
    }
}
