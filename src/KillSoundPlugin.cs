/*
 * Plays a WAV file from a KillSounds folder in the plugin directory whenever a Unity log line
 * reports a kill or death in the match log. A static handler attached to
 * Application.logMessageReceived reads every log message. Lines naming a new host identifier reset
 * the kill counter and set a seed from that identifier, and kill lines call TriggerKillSound. That
 * method walks the sorted file list in a shuffled order built from the seed and the counter, then
 * plays the chosen file on a thread-pool thread.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading;
using UnityEngine;

namespace ValorantKillSoundMod
{
    // Tu GUID válido de Thunderstore
    [BepInPlugin("Killsound", "Kill Sound Plugin", "14.10.0")]
    public class KillSoundPlugin : BaseUnityPlugin
    {
        public static KillSoundPlugin Instance;
        private static string soundsFolder;
        /// <summary>
        /// Sorted in Awake by lower-cased file name, so the same folder contents always give the
        /// same index order. When the list is empty, playback is skipped entirely.
        /// </summary>
        private static List<string> soundFilePaths = new List<string>();
        /// <summary>
        /// Counts sounds played since the last host change. Dividing it by the file count selects
        /// both the shuffle round and the slot within that round.
        /// </summary>
        private static int globalKillCount = 0;
        /// <summary>
        /// Zero means no host id has been parsed yet, and TriggerKillSound replaces it with a
        /// fallback in that case.
        /// </summary>
        private static int matchSeed = 0;
        
        // Variable para guardar el SteamID del anfitrión actual
        private static string currentHostSteamId = string.Empty;

        private void Awake()
        {
            Instance = this;
            soundsFolder = Path.Combine(Paths.PluginPath, "KillSounds");

            if (!Directory.Exists(soundsFolder)) { Directory.CreateDirectory(soundsFolder); }

            // Only files at the top level of the folder are read, and only names ending in .wav in
            // any letter case are kept.
            var allFiles = Directory.GetFiles(soundsFolder);
            soundFilePaths = allFiles
                .Where(f => f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => Path.GetFileName(f).ToLowerInvariant())
                .ToList();

            // OnDestroy removes this subscription. Because the handler is static, it would
            // otherwise keep receiving messages after this component is gone.
            Application.logMessageReceived += OnLogMessageReceived;

            Logger.LogInfo($"[KillSounds] Version 14.10.0 loaded. {soundFilePaths.Count} .WAV files ready.");
        }

        private void OnDestroy()
        {
            Application.logMessageReceived -= OnLogMessageReceived;
        }

        private static void OnLogMessageReceived(string condition, string stackTrace, LogType type)
        {
            try
            {
                if (string.IsNullOrEmpty(condition)) return;

                string lowerCondition = condition.ToLowerInvariant();

                // VARIANTE 1: Método HostAddress
                // Buscamos "hostaddress" y tomamos el ID del host tras el '='
                if (lowerCondition.Contains("hostaddress"))
                {
                    // The text between the first and second '=' is taken as the host id. A line
                    // with no '=' is skipped, and that includes the handler's own "via
                    // HostAddress" log message below.
                    string[] parts = condition.Split('=');
                    if (parts.Length > 1)
                    {
                        string hostIdStr = parts[1].Trim();
                        // Repeated announcements of the same host leave the counter alone. Only a
                        // different id restarts it at zero.
                        if (!string.IsNullOrEmpty(hostIdStr) && hostIdStr != currentHostSteamId)
                        {
                            currentHostSteamId = hostIdStr;
                            matchSeed = currentHostSteamId.GetHashCode();
                            globalKillCount = 0; // Reiniciamos contador al cambiar de host
                            UnityEngine.Debug.Log($"[KillSounds] [CHIVATO] Strict Host SteamID Locked via HostAddress -> Host: {currentHostSteamId} | Seed: {matchSeed}");
                        }
                    }
                }
                // VARIANTE 2: Método PlayerId: 0 (Servidor Dedicado)
                else if (lowerCondition.Contains("added new player | steamid:") && lowerCondition.Contains("playerid: 0"))
                {
                    int steamIdIndex = condition.IndexOf("steamid:", StringComparison.OrdinalIgnoreCase);
                    if (steamIdIndex != -1)
                    {
                        // The offset 8 is the length of "steamid:". Only the leading run of digits
                        // is kept, so " 7656 | PlayerId: 0" gives "7656".
                        string afterSteamId = condition.Substring(steamIdIndex + 8).Trim();
                        string numericId = new string(afterSteamId.TakeWhile(char.IsDigit).ToArray());
                        
                        if (!string.IsNullOrEmpty(numericId) && numericId != currentHostSteamId)
                        {
                            currentHostSteamId = numericId;
                            matchSeed = currentHostSteamId.GetHashCode();
                            globalKillCount = 0;
                            UnityEngine.Debug.Log($"[KillSounds] [CHIVATO] Strict Host SteamID Locked via PlayerId: 0 -> Host: {currentHostSteamId} | Seed: {matchSeed}");
                        }
                    }
                }

                // This check runs separately from the host branches, so one line could both set a
                // host and trigger a sound.
                if (lowerCondition.Contains("match log:") && 
                    (lowerCondition.Contains("was killed with") ||
                     lowerCondition.Contains("was headshot with") ||
                     lowerCondition.Contains("was slain") ||
                     lowerCondition.Contains("was slain by") ||
                     lowerCondition.Contains("was noscoped by") ||
                     lowerCondition.Contains("fell into the void") ||
                     lowerCondition.Contains("commited suicide")))
                {
                    if (soundFilePaths.Count > 0) TriggerKillSound();
                }
            }
            catch (Exception ex) { UnityEngine.Debug.LogError($"[KillSounds] Error reading console: {ex.Message}"); }
        }

        private static void TriggerKillSound()
        {
            if (soundFilePaths.Count == 0) return;

            // Fallback por seguridad si no hemos recibido la señal del host
            if (matchSeed == 0)
            {
                // This fallback is used when no host id has been parsed or its hash was zero, and
                // it stays in matchSeed afterwards.
                matchSeed = 1337;
            }

            // 1. Calcular en qué bucle/ronda estamos (Estrictamente idéntico al host)
            int shuffleIndex = globalKillCount / soundFilePaths.Count;
            // Both values are read before the increment, so the first kill uses round 0, slot 0.
            // For example, with 3 files and globalKillCount 4, shuffleIndex is 1 and
            // positionInCycle is 1. The second entry of the permutation seeded with matchSeed + 1
            // is then played, and every block of 3 kills plays each file once.
            int positionInCycle = globalKillCount % soundFilePaths.Count;
            
            // Incrementamos el contador GLOBAL en ESTA instancia para mantener el avance
            globalKillCount++;
            
            // 2. Re-generar el barajado usando EXACTAMENTE la misma matemática que el HOST
            System.Random shuffleRand = new System.Random(matchSeed + shuffleIndex);
            int[] indices = new int[soundFilePaths.Count];
            for (int i = 0; i < indices.Length; i++) indices[i] = i;

            // Fisher–Yates shuffle: each step swaps position i with a random index from 0 to i.
            // The resulting permutation depends only on the seed and the file count.
            for (int i = indices.Length - 1; i > 0; i--) {
                int swapIdx = shuffleRand.Next(i + 1);
                int temp = indices[swapIdx];
                indices[swapIdx] = indices[i];
                indices[i] = temp;
            }

            // 3. Extraer el archivo de la cola respetando la posición estricta
            int trackIdx = indices[positionInCycle];
            string targetFilePath = soundFilePaths[trackIdx];

            // The counter has already been incremented, so the number shown here is 1-based.
            UnityEngine.Debug.Log($"[KillSounds] [CHIVATO] Playing sound #{globalKillCount} -> File: {Path.GetFileName(targetFilePath)} (Seed: {matchSeed})");

            // PlaySync blocks until the clip ends, so it runs on a pool thread to keep the log
            // callback from waiting. Errors during playback are only logged.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    using (var player = new SoundPlayer(targetFilePath))
                    {
                        player.PlaySync();
                    }
                }
                catch (Exception ex) { UnityEngine.Debug.LogError($"[KillSounds] Error playing audio: {ex.Message}"); }
            });
        }
    }
}
