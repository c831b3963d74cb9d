/*
 * These xUnit tests share one started plugin through the "Plugin" collection fixture and only
 * inspect what start-up left behind. They check the fixture's log, the config file it wrote and
 * the registry that ModelReplacementAPI keeps in a private static field. They also check the
 * first-person meshes built for each model id. None of them starts the plugin again, so they
 * depend on the fixture having done so.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using JusticeSuit;
using UnityEngine;
using Xunit;

[Collection("Plugin")]
public class StartTests
{
    readonly PluginFixture game;
    public StartTests(PluginFixture game) { this.game = game; }

    [Fact]
    public void StartLoadsTheBundleDirectlyRegistersFourSuitsAndWritesTheConfig()
    {
        var log = game.Log.ToString();
        Assert.Contains("Embedded model checksum differs; loading directly.", log);
        Assert.Contains("All four Justice suits loaded and registered.", log);
        // The private static "suits" dictionary is read by reflection. Its keys are lower-case
        // joined names, and each value is the body type registered for that key.
        var suits = (Dictionary<string, System.Type>)typeof(ModelReplacement.ModelReplacementAPI)
            .GetField("suits", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // Assert.Equal compares the two sequences pairwise, so each key must map to the type at
        // the same position.
        Assert.Equal(new[] { typeof(Elizabeth), typeof(Gigi), typeof(Cecilia), typeof(Raora) },
            new[] { "elizabethrosebloodflame", "gigimurin", "ceciliaimmergreen", "raorapanthera" }.Select(s => suits[s]));
        // Only section header lines, which begin with "[", are kept. Key lines cannot match a
        // section name by accident.
        var sections = File.ReadAllLines(game.ConfigPath).Where(l => l.StartsWith("[")).ToList();
        foreach (var section in new[] { "[Face]", "[Attention]", "[Gigi expressions]", "[Internal]", "[Outfits.ElizabethRoseBloodflame]",
            "[Outfits.GigiMurin]", "[Outfits.CeciliaImmergreen]", "[Outfits.RaoraPanthera]" })
            Assert.Contains(section, sections);
    }

    [Fact]
    public void ObsoleteSectionsLeaveTheConfigAndKeptValuesStay()
    {
        var text = File.ReadAllText(game.ConfigPath);
        Assert.DoesNotContain("[Performance]", text);
        Assert.DoesNotContain("[Benchmark]", text);
        // A kept option must still hold its value of 20 after the obsolete sections are dropped.
        Assert.Equal(20f, Plugin.VoiceGain.Value);
        Assert.Contains("Removed obsolete Performance/Benchmark options", game.Log.ToString());
    }

    [Fact]
    public void FirstPersonMeshesArePrimedWithArmTrianglesOnly()
    {
        Assert.Equal(4, JusticeFirstPersonMesh.CachedMeshes);
        foreach (var id in Plugin.Ids)
        {
            var model = Plugin.Models[id];
            var source = model.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh;
            var view = JusticeFirstPersonMesh.Convert(Object.Instantiate(model));
            // Ink outline renderers are skipped so the mesh checked is the body itself.
            var renderer = view.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => !JusticeInkOutline.IsInk(r));
            var mesh = renderer.sharedMesh;
            // The triangle index counts of all submeshes are summed. The converted mesh must have
            // strictly fewer than the source.
            Assert.True(Enumerable.Range(0, mesh.subMeshCount).Sum(s => mesh.GetTriangles(s).Length)
                < Enumerable.Range(0, source.subMeshCount).Sum(s => source.GetTriangles(s).Length));
            var animator = view.GetComponent<Animator>();
            var arms = new[] { HumanBodyBones.LeftShoulder, HumanBodyBones.RightShoulder }.Select(animator.GetBoneTransform).ToArray();
            // Only each vertex's first bone index is checked. It must lie under the left or right
            // shoulder bone.
            Assert.All(mesh.boneWeights, w => Assert.Contains(arms, a => renderer.bones[w.boneIndex0].IsChildOf(a)));
            Assert.NotNull(view.GetComponent<JusticeViewModelPose>());
        }
    }
}
