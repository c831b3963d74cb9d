/*
 * These tests dress spawned players in each suit and drive the engine frame by frame. Wear is the
 * shared helper that RoundTests also calls. Each test first calls game.NewRound, so players and
 * suit lists start over. The checks cover the components each suit adds, how the model's bounds
 * and shadow are built, and how the suit list is filled. They also cover foot and hand alignment,
 * the death face and ragdoll, and lighting context. Hair motion, distance and crowd tiers, and the
 * held-item guard are checked last.
 */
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

    /// <summary>
    /// The new player's id is the current player count, and the second argument is true only when
    /// no player exists yet. The suit is picked by unlockable name: an unknown name gives FindIndex
    /// -1. Five frames run so the suit can be applied before the body component is read, which may
    /// then be null.
    /// </summary>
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
        // Zip pairs each suit name with its expected body type by position and stops at the
        // shorter sequence.
        foreach (var (name, type) in Plugin.Names.Zip(new[] { typeof(Elizabeth), typeof(Gigi), typeof(Cecilia), typeof(Raora) }))
        {
            var player = Wear(name, out var body);
            Assert.IsType(type, body);
            var model = body.replacementModel;
            foreach (var script in new System.Type[] { typeof(JusticeHeadTracking), typeof(JusticeFace), typeof(JusticeToonFrame), typeof(JusticeReactionFace), typeof(GarneNexLod), typeof(NaturalEyeSockets) })
                Assert.NotNull(model.GetComponent(script));
            // The expected bounds are the union of the active skinned renderers only. They are
            // taken before the prop exists.
            var skins = model.GetComponentsInChildren<SkinnedMeshRenderer>().Select(r => r.bounds).ToList();
            var bounds = skins[0];
            foreach (var b in skins) bounds.Encapsulate(b);
            // A MeshRenderer placed 10 units away under the model must not enlarge the bounds that
            // the private GetBounds returns.
            var prop = new GameObject("Prop").AddComponent<MeshRenderer>();
            prop.transform.SetParent(model.transform, false);
            prop.transform.localPosition = new Vector3(10, 0, 0);
            var getBounds = typeof(BodyReplacementBase).GetMethod("GetBounds", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            Assert.Equal(bounds, (Bounds)getBounds.Invoke(body, new object[] { model }));
            var shadow = body.replacementModelShadow;
            Assert.NotNull(shadow.GetComponent<JusticeShadowPose>());
            Assert.Null(shadow.GetComponent<JusticeFace>());
            var hips = model.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Hips);
            // The hips get a 30 degree yaw and blend shape 3 is set to 42. One Step must copy both
            // onto the shadow, whose bone is found by the name "Hips".
            hips.localRotation = Quaternion.Euler(0, 30, 0);
            model.GetComponentInChildren<SkinnedMeshRenderer>().SetBlendShapeWeight(3, 42f);
            shadow.GetComponent<JusticeShadowPose>().Step();
            Assert.Equal(hips.localRotation, shadow.GetComponentsInChildren<Transform>().First(t => t.name == "Hips").localRotation);
            Assert.Equal(42f, shadow.GetComponentInChildren<SkinnedMeshRenderer>().GetBlendShapeWeight(3));
            var pose = body.replacementViewModel.GetComponent<JusticeViewModelPose>();
            // BindingStatus is a string, and a bound view model reports it beginning with
            // "ready=True".
            Assert.StartsWith("ready=True", pose.BindingStatus);
        }
    }
}

[Collection("Plugin")]
public class RoundTests
{
    readonly PluginFixture game;
    public RoundTests(PluginFixture game) { this.game = game; }

    [Fact]
    public void SuitListGetsTheFourSuitsOnceInPlaceOfMoreSuitsPlaceholdersAndNeedsATemplate()
    {
        var round = game.NewRound();
        var suits = round.unlockablesList.unlockables;
        // The first four entries are left alone. The suits follow them in Plugin.Names order.
        Assert.Equal(Plugin.Names, suits.Skip(4).Select(s => s.unlockableName));
        // Each added suit is already unlocked and has a textured material of its own, distinct
        // from the first entry's.
        Assert.All(suits.Skip(4), s => Assert.True(s.alreadyUnlocked && s.suitMaterial.mainTexture != null && s.suitMaterial != suits[0].suitMaterial));
        // Ensure returns how many suits it added, so a list that already holds them gets none.
        Assert.Equal(0, JusticeSuitAvailability.Ensure(suits));
        // Three entries go in: the first suit and two "More Suits" placeholders of type 753. Five
        // come out, with the placeholders gone and the four suits after the first entry.
        var placeholders = new System.Collections.Generic.List<UnlockableItem> { suits[0], new UnlockableItem { unlockableName = "More Suits 1", unlockableType = 753 }, new UnlockableItem { unlockableName = "More Suits 2", unlockableType = 753 } };
        Assert.Equal(4, JusticeSuitAvailability.Ensure(placeholders));
        Assert.Equal(new[] { "Orange suit", "Elizabeth Rose Bloodflame", "Gigi Murin", "Cecilia Immergreen", "Raora Panthera" }, placeholders.Select(s => s.unlockableName));
        // A list holding only suits[1] makes Ensure throw InvalidOperationException.
        Assert.Throws<System.InvalidOperationException>(() => JusticeSuitAvailability.Ensure(new System.Collections.Generic.List<UnlockableItem> { suits[1] }));
    }

    [Fact]
    public void FeetAndHandsFollowTheEmployeeRigAndDeathGivesARagdollWithTheDeadFace()
    {
        game.NewRound();
        var player = WearingTests.Wear("Cecilia Immergreen", out var body);
        var model = body.replacementModel;
        var feet = model.GetComponent<JusticeFootAlignment>();
        var employeeFoot = player.thisPlayerModel.bones.First(b => b.name == "foot.L");
        // The reference point is local to the employee foot. Once mapped to world space, its
        // height must match the suit sole's to three decimal places.
        var reference = model.GetComponentsInChildren<Transform>(true).First(t => t.name == "EmployeeSoleReference.L").localPosition;
        var sole = model.GetComponentsInChildren<Transform>(true).First(t => t.name == "JusticeSole.L");
        Assert.Equal(employeeFoot.TransformPoint(reference).y, sole.position.y, 3);
        var animator = model.GetComponent<Animator>();
        // These are the lower-arm-to-hand directions of the employee rig and of the suit. They
        // must differ by under half a degree.
        var hand = player.thisPlayerModel.bones.First(b => b.name == "hand.L").position - player.thisPlayerModel.bones.First(b => b.name == "arm.L_lower").position;
        var suitHand = animator.GetBoneTransform(HumanBodyBones.LeftHand).position - animator.GetBoneTransform(HumanBodyBones.LeftLowerArm).position;
        Assert.True(Vector3.Angle(hand, suitHand) < 0.5f);
        // 150 damage kills the player. Three frames then pass so the ragdoll exists.
        player.DamagePlayer(150);
        for (int i = 0; i < 3; i++) Engine.RunFrame();
        var ragdoll = body.replacementDeadBody;
        Assert.NotNull(ragdoll.GetComponent<JusticeDeathFace>());
        var face = ragdoll.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => !JusticeInkOutline.IsInk(r));
        // On the corpse, blink is fully closed and expr_worry is above 60.
        Assert.Equal(100f, face.GetBlendShapeWeight(face.sharedMesh.GetBlendShapeIndex("blink")));
        Assert.True(face.GetBlendShapeWeight(face.sharedMesh.GetBlendShapeIndex("expr_worry")) > 60f);
    }

    [Fact]
    public void LightingFollowsTheWearersPlaceAndTheCorpseKeepsItsDeathContext()
    {
        game.NewRound();
        var player = WearingTests.Wear("Elizabeth Rose Bloodflame", out var body);
        var lighting = body.replacementModel.GetComponent<JusticeAdaptiveLighting>();
        Engine.RunFrame();
        // Outside, the lighting floor is 0.075. Inside the factory it drops to 0 for both the
        // model and its shadow.
        Assert.Equal(0.075f, lighting.CurrentFloor);
        player.isInsideFactory = true;
        Engine.RunFrame();
        Assert.Equal(0f, lighting.CurrentFloor);
        Assert.Equal(0f, body.replacementModelShadow.GetComponent<JusticeAdaptiveLighting>().CurrentFloor);
        player.KillPlayer(Vector3.zero);
        for (int i = 0; i < 3; i++) Engine.RunFrame();
        var corpse = body.replacementDeadBody.GetComponent<JusticeAdaptiveLighting>();
        // The wearer leaves the factory after death, yet the corpse still reports InsideFactory. A
        // later isInShip on the dead body is still picked up.
        player.isInsideFactory = false;
        Engine.RunFrame();
        Assert.True(corpse.Context.InsideFactory);
        player.deadBody.isInShip = true;
        Engine.RunFrame();
        Assert.True(corpse.Context.InsideShip);
    }

    [Fact]
    public void HairSwingsUnderGravityAndSettles()
    {
        game.NewRound();
        var player = WearingTests.Wear("Gigi Murin", out var body);
        var motion = body.replacementModel.GetComponent<JusticeSecondaryMotion>();
        var hair = motion.nodes[0].bone;
        var rest = motion.nodes[0].restRotation;
        // A half-unit step and two frames must swing the first hair node more than 0.5 degrees
        // from rest. After 300 more frames it must be closer to rest.
        player.transform.position += Vector3.forward * 0.5f;
        Engine.RunFrame();
        Engine.RunFrame();
        var moved = Quaternion.Angle(rest, hair.localRotation);
        Assert.True(moved > 0.5f);
        for (int i = 0; i < 300; i++) Engine.RunFrame();
        Assert.True(Quaternion.Angle(rest, hair.localRotation) < moved);
    }

    [Fact]
    public void RemoteBodiesTierByDistanceAndCrowdAndTheItemGuardSkipsBadSlots()
    {
        var round = game.NewRound();
        var local = WearingTests.Wear("Gigi Murin", out _);
        // Five Raora wearers stand at x = 1, 1.5, 2, 2.5 and 3. The last is then moved to x = 40,
        // and 60 frames run before the tiers are read.
        var bodies = Enumerable.Range(0, 5).Select(i => { var p = WearingTests.Wear("Raora Panthera", out var b); p.transform.position = new Vector3(i * 0.5f + 1, 0, 0); return b; }).ToList();
        var far = bodies[4];
        far.controller.transform.position = new Vector3(40, 0, 0);
        for (int i = 0; i < 60; i++) Engine.RunFrame();
        // The far body is at tier 2 and the nearest at tier 0. The fourth, at x = 2.5, is at tier
        // 1 and marked crowded.
        Assert.Equal(2, far.replacementModel.GetComponent<GarneNexLod>().Tier);
        Assert.Equal(0, bodies[0].replacementModel.GetComponent<GarneNexLod>().Tier);
        Assert.Equal(1, bodies[3].replacementModel.GetComponent<GarneNexLod>().Tier);
        Assert.True(bodies[3].replacementModel.GetComponent<GarneNexLod>().Crowded);
        var item = new GameObject("Shovel").AddComponent<GrabbableObject>();
        var player = bodies[0].controller;
        player.ItemSlots[0] = item;
        player.currentlyHeldObjectServer = item;
        // Slot 7 is outside the held slots, and the frame must log no IndexOutOfRange. Back on
        // slot 0, the item must sit exactly at the suit's right hand.
        player.currentItemSlot = 7;
        Engine.RunFrame();
        Assert.DoesNotContain("IndexOutOfRange", game.Log.ToString());
        player.currentItemSlot = 0;
        Engine.RunFrame();
        var hand = bodies[0].replacementModel.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.RightHand);
        Assert.Equal(hand.position, item.transform.position);
    }
}
