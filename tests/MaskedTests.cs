/*
 * Checks what a masked enemy shows when it copies a player: a copy of that player's worn model, or
 * the vanilla masked renderers, or a copy built through ModelReplacementAPI for another mod's
 * body. Each test starts a fresh round through the shared fixture, dresses players with
 * WearingTests.Wear, spawns enemies and then advances the engine frame by frame, since the copy,
 * its retry and the face driving all happen over frames rather than at spawn. The first test
 * counts error entries in the fixture log before and after its whole sequence to show that none
 * were added.
 */
using System.Linq;
using JusticeSuit;
using ModelReplacement;
using ModelReplacement.Monobehaviors.Enemies;
using UnityEngine;
using Xunit;

/// <summary>
/// Sharing the "Plugin" collection gives every test the same PluginFixture, and xUnit does not run
/// tests of one collection in parallel.
/// </summary>
[Collection("Plugin")]
public class MaskedTests
{
    readonly PluginFixture game;
    public MaskedTests(PluginFixture game) { this.game = game; }

    /// <summary>
    /// Runs count engine frames in a row; the tests pick counts such as 61 or 65 so that timed work
    /// has had its turn before they assert.
    /// </summary>
    static void Frames(int count) { for (int i = 0; i < count; i++) Engine.RunFrame(); }

    /// <summary>
    /// True only when all three LOD renderers are enabled and the enemy's MaskedReplacementBase
    /// reports it is not active.
    /// </summary>
    static bool Vanilla(MaskedPlayerEnemy enemy) =>
        new[] { enemy.rendererLOD0, enemy.rendererLOD1, enemy.rendererLOD2 }.All(r => r.enabled) && !enemy.GetComponent<MaskedReplacementBase>().IsActive;

    [Fact]
    public void AMaskedMimickingAWearerWearsACopyOfTheModelWithItsOwnFaceLookingAtItsTarget()
    {
        game.NewRound();
        var target = WearingTests.Wear("Orange suit", out _);
        target.transform.position = new Vector3(-3, 0, 4);
        // Splitting on "[Error" gives one more piece than there are error entries; the same count
        // is compared at the end, so any error logged in between fails the test.
        int errors = game.Log.ToString().Split("[Error").Length;
        target.voicePlayerState = new Dissonance.VoicePlayerState { IsSpeaking = true, Amplitude = 0.05f }; // wearers turn toward it
        // One wearer per name in Plugin.Names, each paired with the body it wears so every copy
        // can later be compared with its source.
        var wearers = Plugin.Names.Select(name => (wearer: WearingTests.Wear(name, out var wornBody), wornBody)).ToList();
        foreach (var (wearer, _) in wearers) wearer.voicePlayerState = new Dissonance.VoicePlayerState { IsSpeaking = true, Amplitude = 0.05f };
        // 65 frames pass with all wearers speaking before any enemy is spawned.
        Frames(65);
        // Select is lazy, so ToList is what runs each move, the two frames and the spawn, one
        // wearer after another; enemies stand 2 units apart on x by index (0, 2, 4 and so on).
        var masked = wearers.Select((worn, i) =>
        {
            worn.wearer.transform.position += new Vector3(0, 0, .5f); // its hair and garments swing as it moves
            Frames(2);
            return (worn.wearer, worn.wornBody, enemy: MaskedPlayerEnemy.Spawn(worn.wearer, new Vector3(2 * i, 0, 0)));
        }).ToList();
        Frames(2);
        foreach (var (wearer, wornBody, each) in masked)
        {
            var model = each.GetComponent<MaskedReplacementBase>().replacementModel;
            // The copy's name is the source model's name with " (Masked)" appended.
            Assert.Equal(wornBody.replacementModel.name + " (Masked)", model.name);
            Assert.Same(wearer, model.GetComponent<MaskedModelFaceDriver>().SourcePlayer);
            var motion = wornBody.replacementModel.GetComponent<JusticeSecondaryMotion>();
            // Even though the source was swinging when copied, every motion node's rest rotation
            // matches the source's within .01 degrees; Zip pairs nodes by index and stops at the
            // shorter list.
            Assert.All(model.GetComponent<JusticeSecondaryMotion>().nodes.Zip(motion.nodes), n => Assert.True(Quaternion.Angle(n.First.restRotation, n.Second.restRotation) < .01f));
            // The neck is compared with the plugin's stored model for the body's CharacterId, and
            // the cast requires every name in Plugin.Names to yield a JusticeBody.
            var neck = Plugin.Models[((JusticeBody)wornBody).CharacterId].GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Neck);
            Assert.Equal(neck.localRotation, model.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Neck).localRotation);
            // The face renderer is the first non-ink skinned mesh with a "blink" shape; its
            // speech_open weight must be 0 although the source player was speaking.
            var mouth = model.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => !JusticeInkOutline.IsInk(r) && r.sharedMesh.GetBlendShapeIndex("blink") >= 0);
            Assert.Equal(0f, mouth.GetBlendShapeWeight(mouth.sharedMesh.GetBlendShapeIndex("speech_open")));
        }
        // Keeps the second entry, so Plugin.Names needs at least two names; every other wearer and
        // enemy is destroyed.
        var (player, body, enemy) = masked[1];
        foreach (var (wearer, _, each) in masked.Where(m => m.enemy != enemy)) { Object.Destroy(wearer.gameObject); Object.Destroy(each.gameObject); }
        var host = enemy.GetComponent<MaskedReplacementBase>();
        var copy = host.replacementModel;
        Assert.True(host.IsActive && copy.activeInHierarchy);
        // The true argument includes inactive components, so none of these player-side behaviours
        // may exist on the copy at all, while the source body still has its JusticeFace.
        Assert.DoesNotContain(copy.GetComponentsInChildren<MonoBehaviour>(true), c => c is JusticeFace || c is JusticeHeadTracking || c is JusticeReactionFace
            || c is JusticePlayerReaction || c is GarneNexLod || c is JusticeFootAlignment || c is JusticeHandAlignment);
        Assert.NotNull(body.replacementModel.GetComponent<JusticeFace>());
        // Each vanilla LOD renderer must be both disabled and casting no shadow.
        Assert.All(new[] { enemy.rendererLOD0, enemy.rendererLOD1, enemy.rendererLOD2 },
            r => Assert.True(!r.enabled && r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.Off));
        // Calling SetReplacement again with the same player keeps the existing copy object.
        host.SetReplacement(player);
        Assert.Same(copy, host.replacementModel);

        // The copy stands on the enemy and follows its rig.
        enemy.transform.position = new Vector3(0, 0, 1);
        // Turns the enemy's left upper arm bone 40 degrees about z; one frame later the copy's
        // humanoid left upper arm must share its world rotation.
        var arm = enemy.rendererLOD0.bones.First(b => b.name == "arm.L_upper");
        arm.localRotation = Quaternion.Euler(0, 0, 40);
        Frames(1);
        Assert.Equal(enemy.transform.position, copy.transform.position);
        Assert.True(Quaternion.Angle(arm.rotation, copy.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.LeftUpperArm).rotation) < 0.01f);

        // Its face blinks and its eyes turn toward the enemy's target, not the source player's.
        var sockets = copy.GetComponent<NaturalEyeSockets>();
        var face = copy.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => !JusticeInkOutline.IsInk(r) && r.sharedMesh.GetBlendShapeIndex("blink") >= 0);
        float blink = 0;
        // Only the highest blink weight seen over 260 frames must pass 90, so a single full blink
        // in that window is enough.
        for (int i = 0; i < 260; i++) { Engine.RunFrame(); blink = Mathf.Max(blink, face.GetBlendShapeWeight(face.sharedMesh.GetBlendShapeIndex("blink"))); }
        Assert.True(blink > 90);
        var rest = sockets.eyes[0].rotation;
        enemy.targetPlayer = target;
        Frames(30);
        var look = sockets.Look * Vector3.forward;
        var toTarget = target.playerEye.position - sockets.head.position;
        // Applies the eye's change since rest to the look direction; the result must point at
        // least 20 degrees closer to the target's eye than the rest look did.
        var turned = sockets.eyes[0].rotation * Quaternion.Inverse(rest) * look;
        Assert.True(Vector3.Angle(turned, toTarget) < Vector3.Angle(look, toTarget) - 20);
        enemy.isEnemyDead = true;
        Frames(61);
        // After the enemy dies and 61 frames pass, both the copy's face driver and the enemy's
        // retry component are disabled.
        Assert.False(copy.GetComponent<MaskedModelFaceDriver>().enabled || enemy.GetComponent<MaskedAppearanceRetry>().enabled);
        Assert.Equal(errors, game.Log.ToString().Split("[Error").Length);
    }

    [Fact]
    public void AWearerWhoseModelIsNotReadyKeepsTheVanillaMaskedUntilTheRetrySucceeds()
    {
        game.NewRound();
        // Taking the model off the body before the spawn means the enemy finds no model to copy.
        var player = WearingTests.Wear("Raora Panthera", out var body);
        var model = body.replacementModel;
        body.replacementModel = null;
        var enemy = MaskedPlayerEnemy.Spawn(player, new Vector3(2, 0, 0));
        Frames(2);
        Assert.True(Vanilla(enemy));
        // With the model back, 61 frames give the retry time to build the copy.
        body.replacementModel = model;
        Frames(61);
        var copy = enemy.GetComponent<MaskedReplacementBase>().replacementModel;
        Assert.Equal(model.name + " (Masked)", copy.name);
        Assert.NotNull(copy.GetComponent<MaskedModelFaceDriver>());
        Assert.False(enemy.rendererLOD0.enabled);
    }

    /// <summary>
    /// A minimal body that is not from this plugin: one inactive GameObject with a single "Body"
    /// child holding an empty SkinnedMeshRenderer, kept in a static field so every instance returns
    /// the same asset.
    /// </summary>
    sealed class OtherModBody : BodyReplacementBase
    {
        static GameObject asset;
        protected override GameObject LoadAssetsAndReturnModel()
        {
            if (asset) return asset;
            asset = new GameObject("OtherModel");
            new GameObject("Body").AddComponent<SkinnedMeshRenderer>().transform.SetParent(asset.transform, false);
            asset.SetActive(false);
            return asset;
        }
        /// <summary>
        /// Adds no scripts, so a copy of this model has nothing the plugin would attach.
        /// </summary>
        protected override void AddModelScripts() { }
    }

    [Fact]
    public void AMaskedMimickingAVanillaSuitOrAnotherModsModelIsLeftToModelReplacementAPI()
    {
        var round = game.NewRound();
        var vanilla = MaskedPlayerEnemy.Spawn(WearingTests.Wear("Orange suit", out _), Vector3.zero);
        // Adds an already unlocked suit and registers OtherModBody for it through the API.
        round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Other mod suit", alreadyUnlocked = true });
        ModelReplacementAPI.RegisterSuitModelReplacement("Other mod suit", typeof(OtherModBody));
        var other = MaskedPlayerEnemy.Spawn(WearingTests.Wear("Other mod suit", out var body), Vector3.right);
        Frames(70);
        Assert.True(Vanilla(vanilla));
        var copy = other.GetComponent<MaskedReplacementBase>().replacementModel;
        // Unlike the plugin's own copies, this name has no space before "(Masked)" and the copy
        // has no face driver, yet the vanilla renderers are still hidden.
        Assert.Equal("OtherModel(Clone)(Masked)", copy.name);
        Assert.Null(copy.GetComponent<MaskedModelFaceDriver>());
        Assert.False(other.rendererLOD0.enabled);
    }
}
