/*
 * Drives per-player expression state for a suit overlay: star eyes for valuable scrap and ship
 * piles, heart eyes near players in listed suits or sharing a ladder, and an eye-only drift toward
 * a nearby target's chest. Static state is shared by all contexts and cleared when the
 * StartOfRound instance changes: a ledger of rule objects keyed by player client id, a cache of
 * target rigs, and a once-per-second scan of items and ladders. Each context's Evaluate runs Tick,
 * rebinds its ledger entry if needed, and rescans every 0.1 s. It feeds loot and ship observations
 * into its rules and picks the nearest qualifying player, then reports that target to the rules on
 * every call. Gaze and ChestPoint are static helpers that read a target's chest through its cached
 * rig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace JusticeSuit
{
    // Client overlay. Client reactions derive from public replicated state.
    internal sealed class JusticeGigiContext
    {
        /// <summary>
        /// These are null until Configure binds them, so Configure must run before any context is
        /// built or its properties are read.
        /// </summary>
        internal static ConfigEntry<bool> StarsEnabled, HeartsEnabled, LadderHearts, ChestGaze;
        internal static ConfigEntry<string> HeartSuits;
        internal static ConfigEntry<int> LootValue, PileCount, PileValue;
        internal static ConfigEntry<float> Duration, NearRange, GazeDelay, GazeRamp, PileRadius, LadderRange;
        private readonly PlayerControllerB player;
        private readonly Transform model;
        /// <summary>
        /// Owner holds the OwnerClientId at creation. A later mismatch with the player's current
        /// owner is treated as a different occupant and the entry is replaced, so rule state does
        /// not carry across occupants of one player slot.
        /// </summary>
        private sealed class Entry { internal ulong Owner; internal PlayerControllerB Player; internal JusticeGigiRules Rules = new JusticeGigiRules(); }
        /// <summary>
        /// Keyed by playerClientId and shared by all contexts, so a context rebuilt for the same
        /// player and owner reuses the existing rules object.
        /// </summary>
        private static readonly Dictionary<ulong, Entry> ledger = new Dictionary<ulong, Entry>();
        /// <summary>
        /// Keyed by the target PlayerControllerB's instance id, not by owner.
        /// </summary>
        private static readonly Dictionary<int, Rig> rigs = new Dictionary<int, Rig>();
        /// <summary>
        /// If the field is not found this is null, suit stays null in TargetRig, and chest lookup
        /// falls back to the player's own body animator.
        /// </summary>
        private static readonly FieldInfo sourceField = AccessTools.Field(typeof(BodyReplacementBase), "replacementModel");
        /// <summary>
        /// Suit stores currentSuitID at build time so a suit change invalidates the cached rig.
        /// </summary>
        private sealed class Rig { internal GameObject Model; internal Transform[] Breasts; internal Transform Chest; internal JusticeChestGazeTarget Authored; internal int Suit; }
        private static StartOfRound scene;
        /// <summary>
        /// phaseSeeded keeps the first phase observed after a clear from counting as a transition.
        /// </summary>
        private static bool phaseSeeded, inShipPhase;
        private static float nextObjects;
        private static GrabbableObject[] items = Array.Empty<GrabbableObject>();
        private static InteractTrigger[] ladders = Array.Empty<InteractTrigger>();
        /// <summary>
        /// Raycast buffer owned by this context and reused by every visibility test to avoid
        /// allocations.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[24];
        private float nextScan;
        /// <summary>
        /// The last split string, so the token list is rebuilt only when the config value changes.
        /// </summary>
        private static string suitConfig;
        private static string[] suitTokens = Array.Empty<string>();
        private PlayerControllerB nearPlayer;
        private bool ladderHeart;

        internal bool Heart => HeartsEnabled.Value && (nearPlayer != null || ladderHeart);
        internal bool Stars => StarsEnabled.Value && rules.Stars(Time.unscaledTime);
        /// <summary>
        /// ulong.MaxValue marks no target. Gaze then searches for a player with that id.
        /// </summary>
        internal ulong GazePlayerId => nearPlayer == null ? ulong.MaxValue : nearPlayer.playerClientId;
        internal float GazeWeight => Plugin.Eyes.Value && ChestGaze.Value && nearPlayer != null ? rules.GazeWeight : 0f;

        /// <summary>
        /// All entries share one section. LadderHeartEyes is bound with no description.
        /// </summary>
        internal static void Configure(ConfigFile config)
        {
            StarsEnabled = config.Bind("Gigi expressions", "StarEyes", true, "Star eyes for newly discovered valuable scrap, first pickup, and a qualifying visible ship pile on entry.");
            HeartsEnabled = config.Bind("Gigi expressions", "HeartEyes", true, "Heart eyes beside configured suits or below another climber on the same ladder.");
            LadderHearts = config.Bind("Gigi expressions", "LadderHeartEyes", true, (ConfigDescription)null);
            ChestGaze = config.Bind("Gigi expressions", "GradualChestGaze", true, "Allow only Gigi's eyes to drift toward the nearby target's authored breast bones, with humanoid chest fallback.");
            HeartSuits = config.Bind("Gigi expressions", "HeartSuitNames", "Elizabeth Rose Bloodflame;Raora Panthera;Fuwawa Abyssgard;Mori Calliope;Shiori Novella;Nerissa Ravencroft;Kronii;Botan", "Semicolon-separated case-insensitive suit-name fragments. Spaces and punctuation are ignored. Empty list disables proximity hearts; ladder hearts remain independent.");
            LootValue = config.Bind("Gigi expressions", "HighValueLootThreshold", 100, new ConfigDescription("Value must be strictly greater than this threshold.", new AcceptableValueRange<int>(0, 10000)));
            PileCount = config.Bind("Gigi expressions", "ShipPileMinimumItems", 6, new ConfigDescription("Minimum dropped scrap items in a ship pile.", new AcceptableValueRange<int>(2, 100)));
            PileValue = config.Bind("Gigi expressions", "ShipPileMinimumValue", 500, new ConfigDescription("Minimum total value of that pile.", new AcceptableValueRange<int>(0, 100000)));
            Duration = config.Bind("Gigi expressions", "StarSeconds", 3.5f, new ConfigDescription("Ship reaction ends this many seconds after entry, at most once per round.", new AcceptableValueRange<float>(1, 8)));
            NearRange = config.Bind("Gigi expressions", "HeartProximityMeters", 1.25f, new ConfigDescription("Very-close player distance; requires front view and a clear line of sight.", new AcceptableValueRange<float>(0.3f, 3f)));
            GazeDelay = config.Bind("Gigi expressions", "ChestGazeDelaySeconds", 2f, new ConfigDescription("Continuous time beside the same target before gaze starts.", new AcceptableValueRange<float>(0, 10)));
            GazeRamp = config.Bind("Gigi expressions", "ChestGazeRampSeconds", 1.5f, new ConfigDescription("Exponential eye-only drift time constant.", new AcceptableValueRange<float>(0.1f, 5)));
            PileRadius = config.Bind("Gigi expressions", "ShipPileRadiusMeters", 2f, new ConfigDescription("Scrap must cluster within this radius of a pile item.", new AcceptableValueRange<float>(0.25f, 5)));
            LadderRange = config.Bind("Gigi expressions", "LadderAboveMeters", 2.5f, new ConfigDescription("Maximum distance above Gigi on the same ladder.", new AcceptableValueRange<float>(0.5f, 5)));
        }

        /// <summary>
        /// Runs from both the constructor and Evaluate, so it can run several times per frame. A
        /// new StartOfRound instance clears all static state first.
        /// </summary>
        internal static void Tick()
        {
            StartOfRound current = StartOfRound.Instance;
            if (scene != current)
            {
                Clear();
                scene = current;
            }
            if (current == null) return;
            bool isShip = current.inShipPhase;
            // Only the change from ship phase to not-ship-phase starts a new round in every entry,
            // and only once a phase has been recorded since the last clear.
            if (phaseSeeded && inShipPhase && !isShip)
                foreach (var entry in ledger.Values)
                    entry.Rules.NewRound(entry.Player != null && entry.Player.isInHangarShipRoom);
            inShipPhase = isShip;
            phaseSeeded = true;
            // Entries whose controller now has a different owner are skipped. Each remaining entry
            // reports ship-room presence with no pile sighting.
            foreach (var entry in ledger.Values)
                if (entry.Player != null && entry.Player.OwnerClientId == entry.Owner)
                    entry.Rules.Ship(entry.Player.isInHangarShipRoom, false, Time.unscaledTime, Duration.Value);
        }

        internal JusticeGigiContext(PlayerControllerB p, Transform avatar)
        {
            // Tick first, so a scene change clears the ledger before lookup and an entry from the
            // previous scene is not reused.
            Tick();
            player = p; model = avatar;
            // An existing entry with the same owner is adopted, so rule state survives the context
            // being rebuilt.
            if (!ledger.TryGetValue(p.playerClientId, out Entry entry) || entry.Owner != p.OwnerClientId)
            {
                entry = new Entry { Owner = p.OwnerClientId, Player = p };
                entry.Rules.SeedShip(p.isInHangarShipRoom);
                ledger[p.playerClientId] = entry;
            }
            rules = entry.Rules;
        }

        private JusticeGigiRules rules;

        /// <summary>
        /// nextObjects is static, so all contexts together scan the scene at most once per second
        /// and share the resulting arrays.
        /// </summary>
        private static void ScanObjects(float now)
        {
            if (now < nextObjects) return;
            nextObjects = now + 1f;
            items = UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None);
            ladders = UnityEngine.Object.FindObjectsByType<InteractTrigger>(FindObjectsSortMode.None).Where(t => t != null && t.isLadder).ToArray();
        }

        /// <summary>
        /// Accepts only active scrap with positive value that is lying loose: not held, pocketed,
        /// or held by an enemy.
        /// </summary>
        private static bool Scrap(GrabbableObject item)
        {
            return item != null && item.isActiveAndEnabled && item.itemProperties != null && item.itemProperties.isScrap && item.scrapValue > 0 && !item.isHeld && !item.isPocketed && !item.isHeldByEnemy;
        }

        internal void Pickup(GrabbableObject item, float now)
        {
            if (item != null && item.itemProperties != null && item.itemProperties.isScrap && StarsEnabled.Value)
                rules.NoticeLoot(item.GetInstanceID(), item.scrapValue, LootValue.Value, now, Duration.Value);
        }

        /// <summary>
        /// Two stages: a view test from the eye along the player's forward within range, then a
        /// line-of-sight test. Without a playerEye, the eye falls back to 1.6 m above the player's
        /// position.
        /// </summary>
        private bool Visible(Vector3 point, Transform root, float range)
        {
            Vector3 eye = player.playerEye != null ? player.playerEye.position : player.transform.position + Vector3.up * 1.6f;
            if (!JusticeAttentionSelection.InView(eye, player.transform.forward, point, range))
                return false;
            return JusticeAttentionSelection.Visible(eye, point,
                scene != null ? scene.collidersAndRoomMaskAndDefault : -5,
                player.transform, model, root, hits);
        }

        /// <summary>
        /// Returns an empty string when there is no round, no unlockables list, or the suit id is
        /// out of range.
        /// </summary>
        private static string Suit(PlayerControllerB p)
        {
            StartOfRound round = StartOfRound.Instance;
            var unlocks = round != null ? round.unlockablesList?.unlockables : null;
            return unlocks != null && p.currentSuitID >= 0 && p.currentSuitID < unlocks.Count ? unlocks[p.currentSuitID].unlockableName : "";
        }

        /// <summary>
        /// A cached rig is reused only while the model object and suit id are unchanged and either
        /// there is no model or a chest was found. A model without a found chest is therefore
        /// rebuilt on every call.
        /// </summary>
        private static Rig TargetRig(PlayerControllerB p)
        {
            BodyReplacementBase body = p.GetComponent<BodyReplacementBase>();
            GameObject suit = body != null ? sourceField?.GetValue(body) as GameObject : null;
            int id = p.GetInstanceID();
            if (rigs.TryGetValue(id, out Rig cached) && cached.Model == suit && cached.Suit == p.currentSuitID &&
                (cached.Model == null || cached.Chest != null))
                return cached;
            Rig rig = new Rig { Model = suit, Suit = p.currentSuitID, Breasts = Array.Empty<Transform>() };
            if (suit != null)
            {
                // An authored target component overrides every name and skeleton heuristic below.
                rig.Authored = suit.GetComponent<JusticeChestGazeTarget>();
                if (rig.Authored != null)
                {
                    rig.Chest = rig.Authored.chest;
                    rig.Breasts = rig.Authored.breasts;
                }
                else
                {
                // Distinct bones across all skinned renderers of the model, including inactive
                // ones.
                Transform[] bones = suit.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .SelectMany(s => s.bones)
                    .Where(b => b != null)
                    .Distinct()
                    .ToArray();
                // Name matching is case-insensitive. The CJK-character match is dropped for names
                // that also contain "upper". The two shortest names win, so "breast.l" is
                // preferred to "breast.l_end".
                rig.Breasts = bones
                    .Where(b =>
                    {
                        string name = b.name.ToLowerInvariant();
                        return name.Contains("breast") || name.Contains("bust") || name.Contains("boob") ||
                               (name.Contains("胸") && !name.Contains("upper"));
                    })
                    .OrderBy(b => b.name.Length)
                    .Take(2)
                    .ToArray();
                Animator animator = suit.GetComponentInChildren<Animator>();
                // UpperChest is tried first and Chest only when UpperChest is absent.
                if (animator != null && animator.isHuman)
                    rig.Chest = animator.GetBoneTransform(HumanBodyBones.UpperChest) ??
                                animator.GetBoneTransform(HumanBodyBones.Chest);
                // Two fixed spine bone names are the last fallback inside the model.
                if (rig.Chest == null)
                    rig.Chest = bones.FirstOrDefault(b => b.name == "spine_04.x" || b.name == "DEF-spine.003");
                }
            }
            // When the model yields no chest, the player's own humanoid body animator is used.
            if (rig.Chest == null && p.playerBodyAnimator != null && p.playerBodyAnimator.isHuman)
                rig.Chest = p.playerBodyAnimator.GetBoneTransform(HumanBodyBones.UpperChest) ??
                            p.playerBodyAnimator.GetBoneTransform(HumanBodyBones.Chest);
            // The rig is cached even without a chest. The cache check above then forces a rebuild
            // next time.
            rigs[id] = rig;
            return rig;
        }

        /// <summary>
        /// Priority: authored Point, then the mean of the breast bones that still exist, then the
        /// chest bone, then 1.3 m above the player's position. Example: breasts at y 1.40 and 1.42
        /// give y 1.41.
        /// </summary>
        internal static Vector3 ChestPoint(PlayerControllerB p)
        {
            Rig rig = TargetRig(p);
            if (rig.Authored != null) return rig.Authored.Point;
            Vector3 point = Vector3.zero;
            int count = 0;
            foreach (Transform breast in rig.Breasts)
                if (breast != null) { point += breast.position; count++; }
            if (count > 0) return point / count;
            return rig.Chest != null ? rig.Chest.position : p.transform.position + Vector3.up * 1.3f;
        }

        /// <summary>
        /// Uses the trigger the player is animating with when it is a ladder. Otherwise it picks
        /// the nearest cached ladder within 0.75 m horizontally whose bottom-to-top span, widened
        /// by 0.5 m at each end, contains the player's height.
        /// </summary>
        private static InteractTrigger LadderOf(PlayerControllerB p)
        {
            if (!p.isClimbingLadder) return null;
            if (p.currentTriggerInAnimationWith != null && p.currentTriggerInAnimationWith.isLadder)
                return p.currentTriggerInAnimationWith;
            InteractTrigger best = null;
            // Kept squared so it compares directly with sqrMagnitude.
            float bestHorizontal = 0.75f * 0.75f;
            foreach (InteractTrigger ladder in ladders)
            {
                if (ladder == null || ladder.ladderHorizontalPosition == null || ladder.bottomOfLadderPosition == null || ladder.topOfLadderPosition == null) continue;
                float y = p.transform.position.y;
                if (y < Mathf.Min(ladder.bottomOfLadderPosition.position.y, ladder.topOfLadderPosition.position.y) - .5f ||
                    y > Mathf.Max(ladder.bottomOfLadderPosition.position.y, ladder.topOfLadderPosition.position.y) + .5f) continue;
                float horizontal = Vector3.ProjectOnPlane(p.transform.position - ladder.ladderHorizontalPosition.position, Vector3.up).sqrMagnitude;
                if (horizontal < bestHorizontal)
                { best = ladder; bestHorizontal = horizontal; }
            }
            return best;
        }

        /// <summary>
        /// For each visible ship scrap item within 8 m, counts every ship scrap item within
        /// PileRadius of it, itself included, and passes count and total value to Pile with the
        /// configured minimums. The first qualifying cluster ends the search.
        /// </summary>
        private bool SeesPile()
        {
            // Skipped outside the ship room and once the rules report the ship reaction as used.
            if (!player.isInHangarShipRoom || rules.ShipReactionUsed) return false;
            foreach (GrabbableObject item in items)
            {
                if (!Scrap(item) || !item.isInShipRoom || !Visible(item.transform.position, item.transform, 8)) continue;
                int count = 0, value = 0;
                foreach (GrabbableObject other in items)
                    if (Scrap(other) && other.isInShipRoom && (other.transform.position - item.transform.position).sqrMagnitude <= PileRadius.Value * PileRadius.Value)
                    { count++; value += other.scrapValue; }
                if (JusticeGigiRules.Pile(count, value, PileCount.Value, PileValue.Value)) return true;
            }
            return false;
        }

        internal void Evaluate(float now, float delta)
        {
            Tick();
            // The ledger entry may have been removed or replaced by Clear, RemoveOwner, or an
            // owner change. The owning client then creates and adopts a fresh entry, so Tick keeps
            // reaching this player's rules.
            if (player != null && player.IsOwner && (!ledger.TryGetValue(player.playerClientId, out Entry current) ||
                current.Owner != player.OwnerClientId || !ReferenceEquals(current.Rules, rules)))
            {
                Entry replacement = new Entry { Owner = player.OwnerClientId, Player = player };
                replacement.Rules.SeedShip(player.isInHangarShipRoom);
                ledger[player.playerClientId] = replacement;
                rules = replacement.Rules;
            }
            // Non-owners and dead or uncontrolled players clear both heart sources and still call
            // Near with target 0.
            if (player == null || !player.IsOwner || player.isPlayerDead || !player.isPlayerControlled)
            {
                nearPlayer = null; ladderHeart = false;
                rules.Near(0, false, now, delta, GazeDelay.Value, GazeRamp.Value);
                return;
            }
            // Per-context 0.1 s throttle. Revived sets nextScan to 0 to force a scan on the next
            // call.
            if (now >= nextScan)
            {
                nextScan = now + .1f;
                ScanObjects(now);
                if (suitConfig != HeartSuits.Value)
                {
                    suitConfig = HeartSuits.Value;
                    suitTokens = suitConfig.Split(';');
                }
                if (StarsEnabled.Value)
                {
                    // Loot counts only outside the ship, strictly above the threshold, and when
                    // visible within 3 m.
                    foreach (GrabbableObject item in items)
                        if (Scrap(item) && !item.isInShipRoom && item.scrapValue > LootValue.Value && Visible(item.transform.position, item.transform, 3))
                            rules.NoticeLoot(item.GetInstanceID(), item.scrapValue, LootValue.Value, now, Duration.Value);
                    // SeesPile, and so the ship report with a pile sighting, runs only while star
                    // eyes are enabled.
                    rules.Ship(player.isInHangarShipRoom, SeesPile(), now, Duration.Value);
                }
                nearPlayer = null; ladderHeart = false;
                // Starting at the squared range admits only players within NearRange. Each
                // accepted player lowers it, so the nearest wins. Example: 1.25 m gives 1.5625.
                float best = NearRange.Value * NearRange.Value;
                InteractTrigger myLadder = LadderOf(player);
                if (scene != null && scene.allPlayerScripts != null)
                    foreach (PlayerControllerB other in scene.allPlayerScripts)
                    {
                        if (other == null || other == player || !other.isPlayerControlled || other.isPlayerDead || !other.gameObject.activeInHierarchy) continue;
                        Vector3 offset = other.transform.position - player.transform.position;
                        // Any other player passing the ladder test sets the flag, regardless of
                        // suit or line of sight.
                        if (HeartsEnabled.Value && LadderHearts.Value && JusticeGigiRules.Ladder(
                            player.isClimbingLadder, other.isClimbingLadder,
                            myLadder != null && myLadder == LadderOf(other),
                            Vector3.ProjectOnPlane(offset, Vector3.up).magnitude, offset.y, LadderRange.Value))
                            ladderHeart = true;
                        float distance = offset.sqrMagnitude;
                        // Suit match uses the cached tokens. Visibility is tested against the
                        // target's chest point with a range one metre beyond NearRange.
                        if (HeartsEnabled.Value && distance <= best && JusticeGigiRules.SuitMatches(Suit(other), suitTokens) &&
                            Visible(ChestPoint(other), other.transform, NearRange.Value + 1))
                        { nearPlayer = other; best = distance; }
                    }
            }
            // Rechecked on every call, so a target that dies, loses control, or leaves range drops
            // immediately instead of at the next scan.
            if (nearPlayer != null && (nearPlayer.isPlayerDead || !nearPlayer.isPlayerControlled ||
                (nearPlayer.transform.position - player.transform.position).sqrMagnitude > NearRange.Value * NearRange.Value))
                nearPlayer = null;
            // The target is passed as its instance id, 0 for none. Gaze permission requires the
            // hearts, eyes, and chest-gaze options together.
            rules.Near(nearPlayer != null ? nearPlayer.GetInstanceID() : 0,
                HeartsEnabled.Value && Plugin.Eyes.Value && ChestGaze.Value && nearPlayer != null,
                now, delta, GazeDelay.Value, GazeRamp.Value);
        }

        internal void SuppressGaze()
        {
            // Passes zero delta along with no target and gaze disallowed.
            rules.Near(0, false, Time.unscaledTime, 0, GazeDelay.Value, GazeRamp.Value);
        }

        internal void Revived()
        {
            nearPlayer = null; ladderHeart = false; rules.ResetTransient(); nextScan = 0;
        }

        /// <summary>
        /// Leaves direction at baseline and returns false when weight is not positive or the target
        /// is missing, the wearer, dead, or uncontrolled. Otherwise it slerps from the normalized
        /// baseline toward the chest by the clamped weight; weight 0.5 gives the halfway direction.
        /// </summary>
        internal static bool Gaze(PlayerControllerB wearer, ulong targetId, float weight, Vector3 origin, Vector3 baseline, out Vector3 direction)
        {
            direction = baseline;
            if (weight <= 0 || StartOfRound.Instance == null) return false;
            PlayerControllerB target = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(x => x != null && x.playerClientId == targetId);
            if (target == null || target == wearer || target.isPlayerDead || !target.isPlayerControlled) return false;
            Vector3 desired = ChestPoint(target) - origin;
            // Rejects a chest point almost coinciding with origin, whose direction could not be
            // normalized.
            if (desired.sqrMagnitude < 0.00000001f) return false;
            direction = Vector3.Slerp(baseline.normalized, desired.normalized, Mathf.Clamp01(weight));
            return true;
        }

        internal static void RemoveOwner(ulong owner)
        {
            // Every entry with this owner is removed, whatever its player id. The rig cache is
            // cleared entirely because it is keyed by instance id, not owner.
            foreach (ulong key in ledger.Where(e => e.Value.Owner == owner).Select(e => e.Key).ToArray()) ledger.Remove(key);
            rigs.Clear();
        }
        /// <summary>
        /// Also resets nextObjects so the next scan runs immediately, and clears phaseSeeded so the
        /// next phase seen is not taken as a transition.
        /// </summary>
        internal static void Clear()
        {
            ledger.Clear(); rigs.Clear(); scene = null; phaseSeeded = false;
            nextObjects = 0; items = Array.Empty<GrabbableObject>(); ladders = Array.Empty<InteractTrigger>();
        }
    }
}
