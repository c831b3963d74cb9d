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

// A round with a local player, who puts on each of the four suits in turn.
new GameObject("StartOfRound").AddComponent<StartOfRound>();
Engine.RunFrame();
var player = StartOfRound.Instance.SpawnPlayer(0, true);
foreach (var suit in new[] { "Elizabeth Rose Bloodflame", "Gigi Murin", "Cecilia Immergreen", "Raora Panthera" })
{
    player.currentSuitID = StartOfRound.Instance.unlockablesList.unlockables.FindIndex(u => u.unlockableName == suit);
    for (int frame = 0; frame < 60; frame++) Engine.RunFrame();
    var body = player.GetComponent<ModelReplacement.BodyReplacementBase>();
    var tracking = body.replacementModel.GetComponent<JusticeSuit.JusticeHeadTracking>();
    var face = body.replacementModel.GetComponent<JusticeSuit.JusticeFace>();
    Console.WriteLine(suit + ": " + body.replacementModel.name + ", head tracking ready " + tracking.Ready + " (yaw " + tracking.CurrentYaw.ToString("0.0")
        + "), face " + (face && face.enabled ? "on" : "off") + ", view model " + body.replacementViewModel.GetComponent<JusticeSuit.JusticeViewModelPose>().BindingStatus);
}
