// Does the host's part: creates the plug-in as BepInEx does inside the game, passes each line of
// standard input to Unity's log as the game's own log lines reach it, and destroys it when input ends.
using System;
using System.Reflection;
using ValorantKillSoundMod;

namespace KillSoundExample
{
    public static class Program
    {
        public static void Main()
        {
            var plugin = new KillSoundPlugin();
            Call(plugin, "Awake");
            string line;
            while ((line = Console.ReadLine()) != null) UnityEngine.Debug.Log(line);
            Call(plugin, "OnDestroy");
        }

        private static void Call(KillSoundPlugin plugin, string method) =>
            typeof(KillSoundPlugin).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
    }
}
