/*
 * Tests KillSoundPlugin by calling its private lifecycle methods through reflection, feeding it
 * game lines through Unity's log and reading back what it logs. Each test runs in a fresh
 * temporary working directory, so the plug-in's BepInEx/plugins/KillSounds folder is created
 * there. Start must write the files before it calls Awake. Played pulls file names out of the
 * "Playing sound" lines in the order they were logged. Dispose always unloads the plug-in, unhooks
 * the listener and deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using ValorantKillSoundMod;
using Xunit;

// The plug-in's state is static, so every test stays in this one class and uses its own host id.
public class KillSoundPluginTests : IDisposable
{
    /// <summary>
    /// The "Match log:" prefix is required: OtherLines_PlayNothing shows the same text without it
    /// plays nothing.
    /// </summary>
    private const string Kill = "Match log: A was killed with AK by B";
    /// <summary>
    /// Read before the constructor changes the working directory, so Dispose can put it back.
    /// </summary>
    private readonly string oldDirectory = Directory.GetCurrentDirectory();
    private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly List<string> log = new List<string>();
    private readonly List<string> errors = new List<string>();
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own plug-in object.
    /// </summary>
    private readonly KillSoundPlugin plugin = new KillSoundPlugin();

    public KillSoundPluginTests()
    {
        Directory.CreateDirectory(root);
        Directory.SetCurrentDirectory(root);
        // Hooked before any Awake, so messages logged while loading are caught too.
        Application.logMessageReceived += Collect;
    }

    public void Dispose()
    {
        // Runs even when the test already unloaded, so Unload_StopsListening calls OnDestroy
        // twice.
        Call("OnDestroy");
        Application.logMessageReceived -= Collect;
        Directory.SetCurrentDirectory(oldDirectory);
        Directory.Delete(root, true);
    }

    private void Collect(string condition, string stackTrace, LogType type)
    {
        // Errors can arrive from the playing thread, so one lock guards both lists.
        lock (log) (type == LogType.Error ? errors : log).Add(condition);
    }

    private void Call(string method) =>
        typeof(KillSoundPlugin).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

    private string SoundsFolder => Path.Combine(root, "BepInEx", "plugins", "KillSounds");

    // Empty .wav files: Mono plays them at once, so no playing thread is left busy.
    private void Start(params string[] files)
    {
        Directory.CreateDirectory(SoundsFolder);
        foreach (var file in files) File.WriteAllText(Path.Combine(SoundsFolder, file), "");
        // Awake counts only the files present at this moment.
        Call("Awake");
    }

    /// <summary>
    /// Three of these end in .wav in either case; notes.txt must be skipped.
    /// </summary>
    private void StartWithSounds() => Start("c.wav", "notes.txt", "B.WAV", "a.wav");

    private static void Say(params string[] lines)
    {
        foreach (var line in lines) UnityEngine.Debug.Log(line);
    }

    private List<string> Played() => log
        .Select(l => Regex.Match(l, @"Playing sound #\d+ -> File: (\S+)"))
        .Where(m => m.Success).Select(m => m.Groups[1].Value).ToList();

    [Fact]
    public void Load_MakesTheFolderAndCountsOnlyWavFiles()
    {
        // The load message is checked on standard output, not in the Unity log.
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            // With no folder yet, Awake creates it and reports 0 files, so the kill plays nothing.
            Call("Awake");
            Assert.True(Directory.Exists(SoundsFolder));
            Say(Kill);
            Call("OnDestroy");
            StartWithSounds();
        }
        finally { Console.SetOut(console); }

        Assert.Contains("[KillSounds] Version 14.10.0 loaded. 0 .WAV files ready.", output.ToString());
        Assert.Contains("[KillSounds] Version 14.10.0 loaded. 3 .WAV files ready.", output.ToString());
        Assert.Empty(Played());
    }

    [Fact]
    public void HostAddressLine_LocksTheHostAndStartsCountingAgain()
    {
        StartWithSounds();
        // The kill after the lock must be logged as sound #1 again, carrying the new seed.
        Say(Kill, "[Lobby] hostaddress = 2001", Kill);

        Assert.Contains($"[KillSounds] [CHIVATO] Strict Host SteamID Locked via HostAddress -> Host: 2001 | Seed: {"2001".GetHashCode()}", log);
        Assert.Contains(log, l => l.StartsWith("[KillSounds] [CHIVATO] Playing sound #1 -> File: ") && l.EndsWith($"(Seed: {"2001".GetHashCode()})"));
    }

    [Fact]
    public void DedicatedServerLine_LocksPlayerZeroOnly()
    {
        StartWithSounds();
        // The PlayerId 1 line is ignored, and the repeated PlayerId 0 line must not log a second
        // lock.
        Say("Added new player | SteamID: 3002 | PlayerId: 1", "Added new player | SteamID: 3001 | PlayerId: 0",
            "Added new player | SteamID: 3001 | PlayerId: 0");

        Assert.Single(log, l => l == $"[KillSounds] [CHIVATO] Strict Host SteamID Locked via PlayerId: 0 -> Host: 3001 | Seed: {"3001".GetHashCode()}");
        Assert.DoesNotContain(log, l => l.Contains("Host: 3002"));
    }

    [Fact]
    public void KillLines_PlayEachFileOnceARoundInTheOrderEveryPlayerShares()
    {
        StartWithSounds();
        // A new game process: no host seen yet.
        typeof(KillSoundPlugin).GetField("matchSeed", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0);
        typeof(KillSoundPlugin).GetField("globalKillCount", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0);
        Say(Kill, "Match log: A was headshot with AWP by B", "match log: A was slain by B",
            "Match log: A was noscoped by B", "Match log: A fell into the void", "Match log: A commited suicide");

        // Each round of three plays every file once in a new order; lowercase "match log", falls
        // and suicides count as kills too.
        Assert.Equal(new[] { "B.WAV", "c.wav", "a.wav", "B.WAV", "a.wav", "c.wav" }, Played());
        Assert.Contains("[KillSounds] [CHIVATO] Playing sound #6 -> File: c.wav (Seed: 1337)", log);
    }

    [Fact]
    public void HostLock_ResetsTheCountOnlyForAnotherHost()
    {
        StartWithSounds();
        // Locking the same host again keeps the count, so the two kills play different files.
        Say("HostAddress = 4001", Kill, "HostAddress = 4001", Kill);
        var first = Played();
        // Switching to 4002 and back resets the count, so the same two files repeat.
        Say("HostAddress = 4002", "HostAddress = 4001", Kill, Kill);

        Assert.NotEqual(first[0], first[1]);
        Assert.Equal(first.Concat(first), Played());
    }

    [Fact]
    public void OtherLines_PlayNothing()
    {
        StartWithSounds();
        Say("Match log: A joined the game", "A was killed with AK by B");

        Assert.Empty(Played());
    }

    [Fact]
    public void PlayingError_IsLogged()
    {
        // Awake counts the file, but playing it then fails because it is gone.
        Start("gone.wav");
        File.Delete(Path.Combine(SoundsFolder, "gone.wav"));
        Say(Kill);

        // Polls for up to 100 × 50 ms = 5 s, because the error is logged from the playing thread.
        for (int i = 0; i < 100 && errors.Count == 0; i++) Thread.Sleep(50);
        Assert.StartsWith("[KillSounds] Error playing audio: ", Assert.Single(errors));
    }

    [Fact]
    public void Unload_StopsListening()
    {
        StartWithSounds();
        Call("OnDestroy");
        Say(Kill);

        Assert.Empty(Played());
    }
}
