using System;
using System.IO;
using System.Text;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace REPO1v1.Tests;

/// <summary>Every test runs in the game the host has started.</summary>
public abstract class GameTest
{
    protected GameTest() => Host.Start();
}

/// <summary>
/// The host of every test, as the example is: the plugin loaded once the way the mod loader loads
/// it, then the game's content, with the console captured so the plugin's log can be read.
/// </summary>
internal static class Host
{
    static readonly StringBuilder Captured = new();

    internal static readonly string ConfigFile = Path.Combine(BepInEx.Paths.ConfigPath, "Zenrera.REPO1v1.cfg");

    static Host()
    {
        if (File.Exists(ConfigFile))
            File.Delete(ConfigFile);
        Console.SetOut(new Tee(Console.Out));
        new GameObject("BepInEx_Manager").AddComponent<REPO1v1>();
        GameContent.Load();
    }

    internal static void Start() { }

    /// <summary>Everything printed since the plugin was loaded.</summary>
    internal static string Log => Captured.ToString();

    internal static PlayerAvatar LocalPlayer => SemiFunc.PlayerAvatarLocal();

    /// <summary>The log printed from now on.</summary>
    internal static Func<string> LogFromHere()
    {
        int mark = Captured.Length;
        return () => Captured.ToString(mark, Captured.Length - mark);
    }

    /// <summary>Changes level as the game does after a completed level, and runs frames until it is built and settled.</summary>
    internal static void ChangeLevel(Level debugLevel = null)
    {
        RunManager.instance.debugLevel = debugLevel;
        RunManager.instance.ChangeLevel(true, false);
        while (!LevelGenerator.Instance.Generated)
            EngineLoop.Step();
        EngineLoop.Run(0.1f);
    }

    internal static void Frames(int count = 1)
    {
        for (int i = 0; i < count; i++)
            EngineLoop.Step();
    }

    /// <summary>Sets a setting for the length of a using block.</summary>
    internal static IDisposable Setting<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        entry.Value = value;
        return new Restore(() => entry.Value = old);
    }

    internal sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    sealed class Tee(TextWriter console) : TextWriter
    {
        public override Encoding Encoding => console.Encoding;

        public override void Write(char value)
        {
            lock (Captured)
                Captured.Append(value);
            console.Write(value);
        }

        public override void Write(string value)
        {
            lock (Captured)
                Captured.Append(value);
            console.Write(value);
        }
    }
}
