// Stand-in for the plugin loader's (BepInEx 5) log: one line on standard output a message.
using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes each message straight to standard output, unlike BepInEx, which hands it to
    /// registered log listeners.
    /// </summary>
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogError(object data)
        {
            Log("Error", data);
        }

        public void LogDebug(object data)
        {
            Log("Debug", data);
        }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + _sourceName + "] " + data);
        }
    }
}
