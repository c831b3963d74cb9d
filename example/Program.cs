// The start: does BepInEx's part for the plugin inside the stand-in game. It sets the BepInEx folder (the first argument,
// else BepInEx/ beside the program), loads ModelReplacementAPI and then the plugin as the chainloader does (each on a new
// GameObject), and runs frames until the plugin's load coroutine ends.
using System;
using System.IO;
using BepInEx;
using UnityEngine;

Paths.SetPaths(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "BepInEx"));
new GameObject("meow.ModelReplacementAPI").AddComponent<ModelReplacement.ModelReplacementAPI>();
new GameObject("GarneNex.hololive.English.Justice").AddComponent<JusticeSuit.Plugin>();
for (int frame = 0; frame < 1000 && Engine.RunningCoroutines > 0; frame++) Engine.RunFrame();
Console.WriteLine("Config: " + Path.Combine(Paths.ConfigPath, "GarneNex.hololive.English.Justice.cfg"));
