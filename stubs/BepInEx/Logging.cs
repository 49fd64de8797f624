// Stand-in for the mod loader's logging (BepInEx.Logging): a named source that writes lines to the console; only what src/ uses.
// Every line written is also kept in Logger.Lines, for a run or a test to read.

using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data;
            lock (Logger.Lines)
            {
                Logger.Lines.Add(line);
            }
            Console.WriteLine(line);
        }
    }

    public static class Logger
    {
        public static readonly List<string> Lines = new List<string>();
    }
}
