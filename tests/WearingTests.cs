using System.Linq;
using GameNetcodeStuff;
using JusticeSuit;
using ModelReplacement;
using UnityEngine;
using Xunit;

[Collection("Plugin")]
public class WearingTests
{
    readonly PluginFixture game;
    public WearingTests(PluginFixture game) { this.game = game; }

    internal static PlayerControllerB Wear(string suit, out BodyReplacementBase body)
    {
        var round = StartOfRound.Instance;
        var player = round.SpawnPlayer((ulong)round.allPlayerScripts.Length, round.allPlayerScripts.Length == 0);
        player.currentSuitID = round.unlockablesList.unlockables.FindIndex(u => u.unlockableName == suit);
        for (int i = 0; i < 5; i++) Engine.RunFrame();
        body = player.GetComponent<BodyReplacementBase>();
        return player;
    }

    [Fact]
    public void EachSuitGivesItsWearerTheBodyWithShadowAndArmsOnlyViewModel()
    {
        game.NewRound();
        foreach (var (name, type) in Plugin.Names.Zip(new[] { typeof(Elizabeth), typeof(Gigi), typeof(Cecilia), typeof(Raora) }))
        {
            var player = Wear(name, out var body);
            Assert.IsType(type, body);
            var model = body.replacementModel;
            foreach (var script in new System.Type[] { typeof(JusticeHeadTracking), typeof(JusticeFace), typeof(JusticeToonFrame), typeof(JusticeReactionFace), typeof(GarneNexLod), typeof(NaturalEyeSockets) })
                Assert.NotNull(model.GetComponent(script));
            var shadow = body.replacementModelShadow;
            Assert.NotNull(shadow.GetComponent<JusticeShadowPose>());
            Assert.Null(shadow.GetComponent<JusticeFace>());
            var pose = body.replacementViewModel.GetComponent<JusticeViewModelPose>();
            Assert.StartsWith("ready=True", pose.BindingStatus);
            System.Console.WriteLine(name + ": " + model.name + " " + pose.BindingStatus);
        }
    }
}
