/*
 * Samples situational signals for the locally owned player on a character, for use in expression
 * selection. Static state is shared by all instances and reset when the StartOfRound instance
 * changes: a ledger of ship-pile rules keyed by player client id, and a scene object list
 * refreshed at most once a second. Each instance resamples its signals at most every 0.15 seconds,
 * using view and occlusion checks from the player's camera. The ship-pile result is recomputed on
 * every Gather call.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace JusticeSuit
{
    internal sealed class JusticePersonalityContext
    {
        private sealed class Entry
        {
            public PlayerControllerB Player;
            public ulong Owner;
            public readonly JusticeShipPileRule Rule = new JusticeShipPileRule();
        }

        /// <summary>
        /// One entry per playerClientId; Owner records the owning client, so a reassigned player
        /// gets a fresh rule.
        /// </summary>
        private static readonly Dictionary<ulong, Entry> ledger = new Dictionary<ulong, Entry>();
        private static StartOfRound scene;
        private static bool inShipPhase;
        private static bool seeded;
        private static GrabbableObject[] objects = new GrabbableObject[0];
        private static float nextObjects;

        private readonly PlayerControllerB player;
        private readonly Transform model;
        private readonly string character;
        /// <summary>
        /// Reused raycast buffer for occlusion checks, which avoids an allocation on each test.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[24];
        private float nextSample;
        private JusticePersonalitySignals sample;

        internal JusticePersonalityContext(PlayerControllerB player, Transform model, string character) { this.player = player; this.model = model; this.character = character; }

        private static bool Contains(string name, params string[] words)
        {
            foreach (string word in words) if (name.IndexOf(word, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static string ItemName(GrabbableObject item) { return !item || !item.itemProperties ? "" : item.itemProperties.itemName ?? ""; }

        /// <summary>
        /// The camera falls back to the eye, then to the player transform. The result is true only
        /// when the point passes the view test within distance and the occlusion test; without a
        /// scene a fixed fallback layer mask is used.
        /// </summary>
        private bool Visible(Vector3 point, Transform target, float distance)
        {
            Transform camera = player.gameplayCamera ? player.gameplayCamera.transform : player.playerEye ? player.playerEye : player.transform;
            return JusticeAttentionSelection.InView(camera.position, camera.forward, point, distance) &&
                   JusticeAttentionSelection.Visible(camera.position, point, scene ? scene.collidersAndRoomMaskAndDefault : -5, player.transform, model, target, hits);
        }

        /// <summary>
        /// Matches loose scrap only: active, marked as scrap, with positive value, and not held,
        /// pocketed or held by an enemy.
        /// </summary>
        private static bool Scrap(GrabbableObject item) { return item && item.isActiveAndEnabled && item.itemProperties && item.itemProperties.isScrap && item.scrapValue > 0 && !item.isHeld && !item.isPocketed && !item.isHeldByEnemy; }

        /// <summary>
        /// Called from every Gather, so the shared state advances once per call by whichever
        /// instances run.
        /// </summary>
        private static void Tick(float now)
        {
            if (scene != StartOfRound.Instance) { scene = StartOfRound.Instance; ledger.Clear(); objects = new GrabbableObject[0]; nextObjects = 0f; seeded = false; }
            if (!scene) return;
            bool ship = scene.inShipPhase;
            // When the ship phase ends, every rule restarts from the player's current ship-room
            // state, which clears any used visit.
            if (seeded && inShipPhase && !ship) foreach (Entry entry in ledger.Values) entry.Rule.Reset(entry.Player && entry.Player.isInHangarShipRoom);
            inShipPhase = ship; seeded = true;
            foreach (Entry entry in ledger.Values) if (entry.Player && entry.Player.OwnerClientId == entry.Owner) entry.Rule.Observe(entry.Player.isInHangarShipRoom, now);
            if (now >= nextObjects) { nextObjects = now + 1f; objects = Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None); }
        }

        /// <summary>
        /// Tests at most eight visible in-ship scrap items within 8 units. Around each one it
        /// counts in-ship scrap within 2 units (squared distance 4), the item itself included. Six
        /// items worth 90 each total 540 and count as a pile; five items worth 200 each do not.
        /// </summary>
        private bool SeesPile()
        {
            int checks = 0;
            foreach (GrabbableObject primary in objects)
            {
                if (!Scrap(primary) || !primary.isInShipRoom || !Visible(primary.transform.position, primary.transform, 8f)) continue;
                int neighbours = 0, value = 0;
                foreach (GrabbableObject secondary in objects) if (Scrap(secondary) && secondary.isInShipRoom && (secondary.transform.position - primary.transform.position).sqrMagnitude <= 4f) { neighbours++; value += secondary.scrapValue; if (neighbours >= 6 && value >= 500) return true; }
                if (++checks >= 8) break;
            }
            return false;
        }

        internal JusticePersonalitySignals Gather(float now)
        {
            // Non-owners, dead or uncontrolled players, and the hood character always get empty
            // signals.
            if (!player || !player.IsOwner || player.isPlayerDead || !player.isPlayerControlled || character == "GigiMurin") return default(JusticePersonalitySignals);
            Tick(now);
            Entry entry;
            if (!ledger.TryGetValue(player.playerClientId, out entry) || entry.Owner != player.OwnerClientId) { entry = new Entry { Player = player, Owner = player.OwnerClientId }; entry.Rule.Reset(player.isInHangarShipRoom); ledger[player.playerClientId] = entry; }
            entry.Rule.Observe(player.isInHangarShipRoom, now);
            // Throttled block: between refreshes, every signal except ShipPile keeps its previous
            // sampled value.
            if (now >= nextSample)
            {
                nextSample = now + 0.15f; sample = default(JusticePersonalitySignals);
                GrabbableObject held = player.currentlyHeldObjectServer ? player.currentlyHeldObjectServer : player.currentlyHeldObject; string itemName = ItemName(held);
                sample.Weapon = held && held.itemProperties && held.itemProperties.isDefensiveWeapon;
                sample.Food = Contains(itemName, "pizza", "pickle", "candy", "tea", "coffee", "potato", "mug");
                sample.Toy = Contains(itemName, "toy", "duck", "cube", "controller");
                sample.Book = Contains(itemName, "book", "journal", "clipboard", "manual");
                float stun;
                // These fields are read by name; when a read fails, the flag stays false.
                if (JusticeRuntimeMembers.TryRead(player, "stunNormalizedTimer", out stun)) sample.Stunned = stun > 0f;
                bool inAnimation;
                if (JusticeRuntimeMembers.TryRead(player, "inSpecialInteractAnimation", out inAnimation) && inAnimation)
                {
                    InteractTrigger seat = player.currentTriggerInAnimationWith;
                    // Seated is set only during a special interaction whose trigger name mentions
                    // a chair, seat or sofa.
                    sample.Seated = seat && Contains(seat.name, "chair", "seat", "sofa");
                }
                if (scene && scene.allPlayerScripts != null)
                    foreach (PlayerControllerB other in scene.allPlayerScripts)
                        if (other && other != player && !other.isPlayerDead && other.isPlayerControlled)
                        {
                            Transform eye = other.playerEye ? other.playerEye : other.transform;
                            if (!Visible(eye.position, other.transform, 8f)) continue;
                            if (other.criticallyInjured || other.health < 10) sample.FriendCritical = true;
                            // FriendCritical needs a visible player within 8 units. FriendVisible
                            // also needs them within 3 units (squared distance 9), and for one
                            // character it counts only players whose suit name contains the tested
                            // text.
                            if ((other.transform.position - player.transform.position).sqrMagnitude <= 9f && (character != "CeciliaImmergreen" || Contains(Suit(other), "Gigi"))) sample.FriendVisible = true;
                        }
                foreach (GrabbableObject item in objects)
                {
                    if (!item || !item.isActiveAndEnabled) continue;
                    bool playingMusic;
                    // Music is matched by type name and a reflected field, so no compile-time
                    // boombox type is needed.
                    if (item.GetType().Name == "BoomboxItem" && JusticeRuntimeMembers.TryRead(item, "isPlayingMusic", out playingMusic) && playingMusic && Visible(item.transform.position, item.transform, 10f)) sample.Music = true;
                    if (character == "ShioriNovella" && Scrap(item) && !item.isInShipRoom && Visible(item.transform.position, item.transform, 3f)) sample.InterestingScrap = true;
                }
                // The pile scan runs only while the window is open and not yet used; the
                // Evaluate(false) that follows then reports whether the window is still active
                // after a sighting.
                if (entry.Rule.Open(now)) entry.Rule.Evaluate(SeesPile(), now);
            }
            sample.ShipPile = entry.Rule.Evaluate(false, now);
            return sample;
        }

        private static string Suit(PlayerControllerB player)
        {
            // Returns an empty string when there is no scene or unlockable list, or when the suit
            // id is out of range.
            List<UnlockableItem> unlockables = scene ? scene.unlockablesList?.unlockables : null;
            if (unlockables == null || player.currentSuitID < 0 || player.currentSuitID >= unlockables.Count) return "";
            return unlockables[player.currentSuitID].unlockableName;
        }
    }
}
