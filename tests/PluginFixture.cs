using System;
using System.IO;
using BepInEx;
using JusticeSuit;
using UnityEngine;
using Xunit;

// Loads the plugin once per process as the start does: a BepInEx folder with an old .cfg, ModelReplacementAPI, then Plugin,
// frames until its load coroutine ends. The log is kept for the tests to read.
public sealed class PluginFixture
{
    /// <summary>
    /// A fresh folder per run, so no .cfg left from an earlier run is read.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "JusticeSuitTests-" + Guid.NewGuid().ToString("N"));
    public readonly StringWriter Log = new StringWriter();
    public string ConfigPath => Path.Combine(Paths.ConfigPath, "GarneNex.hololive.English.Justice.cfg");

    public PluginFixture()
    {
        Paths.SetPaths(Root);
        // Written before the plugin loads, so its first config read sees these values; the voice
        // check in ReactionTests relies on VoiceGain 20.
        File.WriteAllText(ConfigPath, "[Performance]\nBudget = 4\n\n[Benchmark]\nEnabled = true\n\n[Face]\nVoiceGain = 20\n");
        var output = Console.Out;
        // Console output still reaches the real console and is also copied into Log.
        Console.SetOut(new Tee(output, Log));
        new GameObject("meow.ModelReplacementAPI").AddComponent<ModelReplacement.ModelReplacementAPI>();
        new GameObject("GarneNex.hololive.English.Justice").AddComponent<Plugin>();
        // Waits at most 1000 frames; a load still running after that is left running.
        for (int frame = 0; frame < 1000 && Engine.RunningCoroutines > 0; frame++) Engine.RunFrame();
    }

    // A new round: the old one and its players go, a StartOfRound with the vanilla suits starts.
    public StartOfRound NewRound()
    {
        if (StartOfRound.Instance)
        {
            foreach (var player in StartOfRound.Instance.allPlayerScripts) if (player) UnityEngine.Object.Destroy(player.gameObject);
            UnityEngine.Object.Destroy(StartOfRound.Instance.gameObject);
            // Unity destroys objects at the end of the frame, so this frame lets the old round go
            // before the new one is made.
            Engine.RunFrame();
        }
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        // Gives the new round a frame to start before the tests use it.
        Engine.RunFrame();
        return round;
    }

    sealed class Tee : StringWriter
    {
        readonly TextWriter a, b;
        public Tee(TextWriter a, TextWriter b) { this.a = a; this.b = b; }
        public override void WriteLine(string value) { a.WriteLine(value); lock (b) b.WriteLine(value); }
        public override void Write(string value) { a.Write(value); lock (b) b.Write(value); }
    }
}

/// <summary>
/// Every class in the "Plugin" collection shares this one fixture, and xUnit runs their tests one
/// after another.
/// </summary>
[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }
