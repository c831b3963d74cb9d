/*
 * Each test starts a fresh round from the shared fixture, puts suits on players through Wear,
 * changes the player or the round, then reads blend-shape weights, component state or bone
 * directions from the replacement model. Time moves only through Engine.RunFrame, and Run turns
 * seconds into frames at 60 per second, so every timed check is a frame count. Objects the tests
 * place are children of the current StartOfRound, so the next NewRound destroys them along with
 * the round and no test sees an earlier test's enemies, items or walls.
 */
using System.Linq;
using Dissonance;
using JusticeSuit;
using ModelReplacement;
using UnityEngine;
using Xunit;
using static Xunit.Assert;
using static WearingTests;
using X = JusticeSuit.JusticeExpression;

// Jobs 4-7 and 9: the worn model reacting to the round around its wearer, frame by frame.
[Collection("Plugin")]
public class ReactionTests
{
    /// <summary>
    /// One fixture is shared by the whole "Plugin" collection, so the plugin is loaded once and
    /// these tests run one after another, not in parallel.
    /// </summary>
    readonly PluginFixture game;
    public ReactionTests(PluginFixture game) { this.game = game; }

    /// <summary>
    /// Run(1.5f) runs 90 frames, and Run(0.5f) runs 30.
    /// </summary>
    static void Run(float seconds) { for (int i = 0; i < seconds * 60; i++) Engine.RunFrame(); }
    static float Shape(BodyReplacementBase body, string name)
    {
        // The first skinned mesh that is not an ink outline is taken as the face, and blend shapes
        // are looked up on it by name.
        var face = body.replacementModel.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => !JusticeInkOutline.IsInk(r));
        return face.GetBlendShapeWeight(face.sharedMesh.GetBlendShapeIndex(name));
    }
    // Eye shapes fade while blinking: the highest weight over a few frames.
    static float Peak(BodyReplacementBase body, string name) => Enumerable.Range(0, 20).Max(_ => { Engine.RunFrame(); return Shape(body, name); });
    /// <summary>
    /// Passing true also finds components on inactive objects, for example parts hidden until a
    /// reaction turns them on.
    /// </summary>
    static T Get<T>(BodyReplacementBase body) where T : Component => body.replacementModel.GetComponentInChildren<T>(true);
    static void Shows(BodyReplacementBase body, X face, float after) { Run(after); Equal(face, Get<JusticeReactionFace>(body).Current); }

    // Things placed in the round go with it.
    static T Spawn<T>(string name, Vector3 at) where T : Component
    {
        // Parenting with worldPositionStays false and then setting the world position puts the
        // object at the given spot while tying its lifetime to the round.
        var thing = new GameObject(name).AddComponent<T>();
        thing.transform.SetParent(StartOfRound.Instance.transform, false); thing.transform.position = at;
        return thing;
    }
    static GrabbableObject Item(string name, Vector3 at, int value)
    {
        // Items are marked as scrap and given a value, because the pickup and loot reactions
        // compare scrapValue against a threshold.
        var item = Spawn<GrabbableObject>(name, at);
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.itemName = name; item.itemProperties.isScrap = true; item.scrapValue = value;
        return item;
    }

    // Horizontal angle between where the head's attention points and a thing.
    static float Off(JusticeHeadTracking tracking, Component at) => Vector3.Angle(Vector3.ProjectOnPlane(tracking.AttentionDirection, Vector3.up),
        Vector3.ProjectOnPlane(at.transform.position - tracking.transform.position, Vector3.up));

    [Fact]
    public void FaceBlinksAndTheMouthFollowsTheVoice()
    {
        // At an amplitude of 0.02 the mouth weight must equal 0.02 × VoiceGain × 85 to the nearest
        // whole number, for example 34 at a gain of 20. Over 480 frames (8 s), at least one frame
        // must pass 90 and only 1 to 60 frames may show any blink, so the eyes blink but stay open
        // most of the time.
        game.NewRound();
        var player = Wear("Raora Panthera", out var body);
        player.voicePlayerState = new VoicePlayerState { IsSpeaking = true, Amplitude = 0.02f };
        var blinks = Enumerable.Range(0, 480).Select(_ => { Engine.RunFrame(); return Shape(body, "blink"); }).ToList();
        Equal(0.02f * Plugin.VoiceGain.Value * 85f, Shape(body, "speech_open"), 0);
        Contains(blinks, w => w > 90f); InRange(blinks.Count(w => w > 0f), 1, 60);
        player.voicePlayerState.IsSpeaking = false; Run(1.5f); Equal(0f, Shape(body, "speech_open"), 1);
    }

    [Fact]
    public void HeadAndEyesTurnToASpeakerInViewButNotThroughAWall()
    {
        // The speaker joins through the DissonanceComms module under the name set as
        // voicePlayerName, so speech is found by name rather than through voicePlayerState.
        var round = game.NewRound();
        round.voiceChatModule = Spawn<DissonanceComms>("Voice", Vector3.zero);
        var player = Wear("Elizabeth Rose Bloodflame", out var body);
        var speaker = Wear("Orange suit", out _);
        speaker.voicePlayerName = "Speaker";
        var voice = round.voiceChatModule.Join("Speaker");
        voice.IsSpeaking = true; voice.Amplitude = 0.05f;
        var tracking = Get<JusticeHeadTracking>(body);
        // Directly behind at 3 m the speaker is ignored. At 55° off to the side the speaker is
        // tracked, but the head yaw stops at 50° and the eyes cover the rest to within 5°.
        speaker.transform.position = new Vector3(0, 0, -3); Run(1.5f); False(tracking.HasAttentionTarget);
        speaker.transform.position = Quaternion.Euler(0, 55, 0) * Vector3.forward * 3; Run(1.5f);
        True(tracking.HasAttentionTarget); Equal(50f, tracking.CurrentYaw, 0);
        var eye = Get<Animator>(body).GetBoneTransform(HumanBodyBones.LeftEye);
        InRange(Vector3.Angle(eye.forward, speaker.playerEye.position - eye.position), 0f, 5f);
        // A 3 × 3 m wall halfway to the speaker, turned to face the line of sight, blocks it.
        // Tracking is then dropped, the correction angle falls under 0.5° and the eyes return to
        // within 1° of LookForward.
        var wall = Spawn<BoxCollider>("Wall", speaker.transform.position * 0.5f + Vector3.up);
        wall.transform.rotation = Quaternion.Euler(0, 55, 0); wall.size = new Vector3(3, 3, 0.2f); Run(1.5f);
        False(tracking.HasAttentionTarget); InRange(tracking.LastCorrectionAngle, 0f, 0.5f);
        InRange(Vector3.Angle(eye.forward, tracking.LookForward), 0f, 1f);
    }

    [Fact]
    public void AttentionPutsSpeakersBeforeEnemiesBeforeItemsAndHoldsThroughAPause()
    {
        // The speaker at about 3.6 m wins over the nearer enemy (2.8 m) and the much nearer item
        // (1.5 m). After speech stops, the head stays on the speaker for at least 1 s and moves to
        // the enemy by 1.5 s. A dead enemy hands attention to the item, and an item in hand is no
        // longer a target.
        game.NewRound();
        var player = Wear("Elizabeth Rose Bloodflame", out var body);
        var speaker = Wear("Orange suit", out _);
        speaker.voicePlayerState = new VoicePlayerState { IsSpeaking = true, Amplitude = 0.05f };
        speaker.transform.position = new Vector3(2, 0, 3);
        var enemy = Spawn<EnemyAI>("Enemy", new Vector3(-2, 0, 2));
        var item = Item("Bolt", new Vector3(0.3f, 0, 1.5f), 20);
        var tracking = Get<JusticeHeadTracking>(body);
        Run(1.5f); InRange(Off(tracking, speaker), 0f, 2f);
        speaker.voicePlayerState.IsSpeaking = false; Run(1f); InRange(Off(tracking, speaker), 0f, 2f);
        Run(0.5f); InRange(Off(tracking, enemy), 0f, 2f);
        enemy.isEnemyDead = true; Run(0.2f); InRange(Off(tracking, item), 0f, 2f);
        player.GrabItem(item); Run(0.2f); False(tracking.HasAttentionTarget);
    }

    [Fact]
    public void ReactionsFollowDamageFearEnemiesPickupsDancingFoodAndDeath()
    {
        // Taking 30 damage shows Hurt with the clench shape at 75 to 80, and Hurt is gone 2 s
        // later. Round fear and an enemy 5 m away both show Frightened. A 150 scrap then a 120
        // scrap alternate Surprised and VeryHappy. The 3.5 s run lets the pickup face end before
        // the emote is checked.
        var round = game.NewRound();
        var player = Wear("Raora Panthera", out var body);
        player.DamagePlayer(30); Shows(body, X.Hurt, 0.5f); InRange(Shape(body, "expr_clench"), 75f, 80f);
        Shows(body, X.Neutral, 2f);
        round.fearLevel = 0.4f; Shows(body, X.Frightened, 0.2f);
        round.fearLevel = 0f; var enemy = Spawn<EnemyAI>("Enemy", new Vector3(0, 0, 5)); Shows(body, X.Frightened, 1.2f);
        Object.Destroy(enemy.gameObject); Shows(body, X.Neutral, 1.2f);
        player.GrabItem(Item("Gold bar", Vector3.zero, 150)); Shows(body, X.Surprised, 0.5f);
        player.GrabItem(Item("Ring", Vector3.zero, 120)); Shows(body, X.VeryHappy, 0.5f);
        Run(3.5f);
        player.performingEmote = true; player.playerBodyAnimator.SetCurrentState(1, "Emotes.Emote1"); Shows(body, X.Happy, 0.2f);
        player.performingEmote = false; player.playerBodyAnimator.SetCurrentState(1, "Emotes.None");
        // The pickles are worth 40, under the 100 pickup threshold, so the face comes from the
        // food personality rule rather than a pickup reaction.
        player.GrabItem(Item("Jar of pickles", Vector3.zero, 40)); Shows(body, X.FoodDelight, 0.5f); InRange(Shape(body, "expr_laugh"), 68f, 70f);
        player.KillPlayer(Vector3.zero); Shows(body, X.Dead, 0.1f);
    }

    [Fact]
    public void GigiGetsStarEyesForValuableScrapAndAShipPile()
    {
        game.NewRound();
        var player = Wear("Gigi Murin", out var body);
        // The gold bar is only placed nearby, not picked up. Peak is used because the star shape
        // fades while blinking, and Neutral returns 3.5 s later.
        Item("Gold bar", new Vector3(0, 0, 1.5f), 150);
        Shows(body, X.Stars, 1.2f); True(Peak(body, "expr_stars") > 95f);
        Shows(body, X.Neutral, 3.5f);
        // Six items worth 90 each add up to 540 in the ship room. This shows Stars when the player
        // enters the ship.
        for (int i = 0; i < 6; i++) Item("Scrap " + i, new Vector3(i * 0.2f, 0, 3), 90).isInShipRoom = true;
        player.isInHangarShipRoom = true; Shows(body, X.Stars, 1.2f);
    }

    [Fact]
    public void GigiGetsHeartEyesBesideAConfiguredSuitWithChestGazeAndBelowAClimber()
    {
        game.NewRound();
        var player = Wear("Gigi Murin", out var body);
        var friend = Wear("Elizabeth Rose Bloodflame", out var friendBody);
        // The friend stands 1 m in front, turned 180° to face the wearer.
        friend.transform.SetPositionAndRotation(new Vector3(0, 0, 1), Quaternion.Euler(0, 180, 0));
        var eye = Get<Animator>(body).GetBoneTransform(HumanBodyBones.LeftEye);
        var chest = Get<Animator>(friendBody).GetBoneTransform(HumanBodyBones.UpperChest);
        float Gaze() => Vector3.Angle(eye.forward, chest.position - eye.position);
        // The chest gaze holds steady for the first 1.3 s. It then turns toward the chest by more
        // than 5° and keeps closing by more than 3°, so the eyes ramp in after a dwell instead of
        // snapping.
        Shows(body, X.Hearts, 0.3f); True(Peak(body, "expr_hearts") > 95f);
        var before = Gaze();
        Run(1.3f); Equal(before, Gaze(), 1);
        Run(1.5f); var ramping = Gaze();
        Run(3f); True(ramping < before - 5f && Gaze() < ramping - 3f);
        friend.transform.position = new Vector3(0, 0, 5); Shows(body, X.Neutral, 0.3f);
        // Both players are on the same ladder, with the climber 1.5 m above and 0.2 m to the side.
        // Within the ladder limits checked in GigiLadderAndPileLimits, this brings back Hearts
        // after the friend moved 5 m away.
        var ladder = Spawn<InteractTrigger>("Ladder", Vector3.zero); ladder.isLadder = true;
        var climber = Wear("Orange suit", out _); climber.transform.position = new Vector3(0, 1.5f, 0.2f);
        foreach (var p in new[] { player, climber }) { p.isClimbingLadder = true; p.currentTriggerInAnimationWith = ladder; }
        Shows(body, X.Hearts, 0.3f);
    }

    [Fact]
    public void ElizabethsFlameFlickersAndFadesOutAfterDeath()
    {
        game.NewRound();
        var player = Wear("Elizabeth Rose Bloodflame", out var body);
        var light = Get<JusticeFlameLight>(body).target;
        // Over 30 frames the intensity must take more than 20 distinct values and stay within 6.5
        // to 13.5, so it flickers every frame within a band.
        var living = Enumerable.Range(0, 30).Select(_ => { Engine.RunFrame(); return light.intensity; }).ToList();
        True(light.enabled && living.Distinct().Count() > 20); All(living, i => InRange(i, 6.5f, 13.5f));
        // A turned-off billboard keeps its spherical copy hidden while the flipbook and flame go on.
        var billboard = Get<JusticeSourceBillboard>(body);
        billboard.sphericalTarget = Spawn<MeshRenderer>("Sphere", Vector3.zero); Run(0.1f); True(billboard.sphericalTarget.enabled);
        billboard.enabled = false; Run(0.1f); False(billboard.sphericalTarget.enabled);
        // After death the living light turns off at once. The copy on the dead body dims below 5
        // within 1.2 s, and by 2.2 s it is off at zero intensity.
        player.KillPlayer(Vector3.zero); Run(0.1f); False(light.enabled);
        var corpse = body.replacementDeadBody.GetComponentInChildren<JusticeFlameLight>().target;
        Run(1.2f); True(corpse.enabled && corpse.intensity < 5f);
        Run(1f); False(corpse.enabled); Equal(0f, corpse.intensity);
    }

    [Fact]
    public void CeciliasGearSpeedsUpWithLongTalkingFearAndANearEnemy()
    {
        var round = game.NewRound();
        var player = Wear("Cecilia Immergreen", out var body);
        var gear = Get<JusticeSourceGearRotation>(body);
        player.voicePlayerState = new VoicePlayerState { IsSpeaking = true, Amplitude = 0.05f };
        // After 2.5 s of talking the speed is still the base 300, to whole units. Only after about
        // 8.5 s of talking does it reach 320 to 360, and 8 s of silence brings it back to within 1
        // of 300.
        Run(2.5f); Equal(300f, gear.CurrentSpeed, 0);
        Run(6f); InRange(gear.CurrentSpeed, 320f, 360f);
        player.voicePlayerState.IsSpeaking = false; Run(8f); InRange(gear.CurrentSpeed, 300f, 301f);
        // With an enemy 2 m away, the upper bound is 300 × (1 + 1.4 × (1 − 0.5 / 4.5)), about
        // 673.3. Adding fear 0.3 then lifts the speed to 1400 to 1440.
        Spawn<EnemyAI>("Enemy", new Vector3(0, 0, 2)); Run(6f); InRange(gear.CurrentSpeed, 670f, 300f * (1f + 1.4f * (1f - 0.5f / 4.5f)));
        round.fearLevel = 0.3f; Run(1f); InRange(gear.CurrentSpeed, 1400f, 1440f);
    }

    [Fact]
    public void GigisFeetPropellersSpinOnlyWhileJumpingOrSprinting()
    {
        game.NewRound();
        var player = Wear("Gigi Murin", out var body);
        var propellers = Get<JusticeGigiPropellers>(body);
        var foot = body.replacementModel.GetComponentsInChildren<Transform>().First(t => t.name == "Propeller.Foot.L");
        // DeltaAngle wraps into ±180°, so the 100 to 150° per 0.1 s expected while jumping stays
        // below the point where a faster spin would read as slower or reversed.
        float Spin() { var a = propellers.FootAngle; Run(0.1f); return Mathf.DeltaAngle(a, propellers.FootAngle); }
        var jacket = propellers.JacketAngle;
        // At rest the foot propellers do not turn while the jacket angle still changes. The foot
        // bone's local rotation must match FootAngle about the up axis to within a degree, and the
        // spin stops within 0.1 s of the last jump state clearing.
        Equal(0f, Spin()); NotEqual(jacket, propellers.JacketAngle);
        player.isJumping = true; InRange(Spin(), 100f, 150f);
        Equal(0f, Quaternion.Angle(foot.localRotation, Quaternion.AngleAxis(propellers.FootAngle, Vector3.up)), 1);
        player.isJumping = false; player.isFallingFromJump = true; True(Spin() > 100f);
        player.isFallingFromJump = false; Run(0.1f); Equal(0f, Spin());
        player.isSprinting = true; True(Spin() > 100f);
    }
}
