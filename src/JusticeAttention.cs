/*
 * Picks what a player's model should look toward: a speaking player, an enemy or a loose item.
 * JusticeAttention.Resolve rebuilds a candidate list at most every 0.1 seconds, keeping only
 * objects inside a view cone and with a clear raycast, and hands it to
 * JusticeAttentionSelection.Choose. Choose ranks speaking players first, then the non-player kind
 * with the lowest enum value, and holds the current choice against small changes. Enemy and item
 * lists are static and shared by every instance, refreshed once a second and reset when the
 * StartOfRound instance changes. Between scans the chosen object is kept, and its point is re-read
 * on each call.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace JusticeSuit
{
    public struct AttentionCandidate
    {
        /// <summary>
        /// The instance ID of the game object, used to map a choice back to the object.
        /// </summary>
        public int Key;
        public AttentionKind Kind;
        public float Distance;
        public bool Speaking;
        public bool Eligible;

        public AttentionCandidate(int key, AttentionKind kind, float distance,
            bool speaking = true, bool eligible = true)
        {
            Key = key;
            Kind = kind;
            Distance = distance;
            Speaking = speaking;
            Eligible = eligible;
        }
    }

    // Priority, hysteresis, speech pausing and visibility are pure decisions.
    // Callers supply only cached gameplay data and one raycast sink.
    public sealed class JusticeAttentionSelection
    {
        /// <summary>
        /// Time the currently selected player was last heard, used to hold a silent player briefly.
        /// </summary>
        private float lastSpeech;
        /// <summary>
        /// Time the current target was selected, which starts the short no-switch windows.
        /// </summary>
        private float selectedAt;

        public int CurrentKey { get; private set; }
        public bool HasTarget { get; private set; }
        public AttentionKind CurrentKind { get; private set; }

        public void Reset()
        {
            HasTarget = false;
            CurrentKey = 0;
            lastSpeech = selectedAt = 0f;
        }

        /// <summary>
        /// Returns the chosen key and keeps it in CurrentKey. It returns 0 and resets all state
        /// when no valid candidate is left.
        /// </summary>
        public int Choose(IList<AttentionCandidate> candidates, float now, float pauseHold = 1.2f)
        {
            var current = default(AttentionCandidate);
            var speaker = default(AttentionCandidate);
            var fallback = default(AttentionCandidate);
            var hasCurrent = false;
            var hasSpeaker = false;
            var hasFallback = false;

            foreach (var candidate in candidates)
            {
                // Candidates that are ineligible or have a NaN, infinite or negative distance are
                // ignored entirely.
                if (!candidate.Eligible || float.IsNaN(candidate.Distance) ||
                    float.IsInfinity(candidate.Distance) || candidate.Distance < 0f) continue;
                // The current target is matched on both key and kind, so an equal key under
                // another kind does not count.
                if (HasTarget && candidate.Key == CurrentKey && candidate.Kind == CurrentKind)
                {
                    current = candidate;
                    hasCurrent = true;
                }
                if (candidate.Kind == AttentionKind.Player)
                {
                    // Among players only speakers compete, and the nearest one wins. A silent
                    // player can still be the current target.
                    if (candidate.Speaking && (!hasSpeaker || candidate.Distance < speaker.Distance))
                    {
                        speaker = candidate;
                        hasSpeaker = true;
                    }
                }
                else if (!hasFallback || candidate.Kind < fallback.Kind ||
                    (candidate.Kind == fallback.Kind && candidate.Distance < fallback.Distance))
                {
                    fallback = candidate;
                    hasFallback = true;
                }
            }

            // The timer is refreshed while the current player keeps talking, so the pause hold
            // counts from the last frame of speech.
            if (hasCurrent && current.Kind == AttentionKind.Player && current.Speaking)
                lastSpeech = now;
            if (hasSpeaker)
            {
                // Hysteresis for a speaking current target. Within 0.65 s of selection it never
                // switches. After that, with the current target at 5 m, a speaker at 3.6 m (≥ 3.5)
                // does not take over but one at 3.4 m does.
                if (hasCurrent && current.Kind == AttentionKind.Player && current.Speaking &&
                    (now - selectedAt < 0.65f || speaker.Distance >= current.Distance * 0.7f))
                    return CurrentKey;
                return Select(speaker, now);
            }
            // With nobody speaking, a silent current player is kept for pauseHold seconds, clamped
            // to 0–5, after the last speech. The default is 1.2.
            if (hasCurrent && current.Kind == AttentionKind.Player &&
                now - lastSpeech <= Mathf.Clamp(pauseHold, 0f, 5f))
                return CurrentKey;
            if (hasFallback)
            {
                // The same hysteresis applies to a non-player target, with a 1.5 s window, but
                // only against a fallback of the same kind. A fallback of another kind replaces it
                // at once.
                if (hasCurrent && current.Kind == fallback.Kind && current.Kind != AttentionKind.Player &&
                    (now - selectedAt < 1.5f || fallback.Distance >= current.Distance * 0.7f))
                    return CurrentKey;
                return Select(fallback, now);
            }

            // With nothing to look at, the state is cleared so the next selection starts fresh
            // timers.
            Reset();
            return 0;
        }

        private int Select(AttentionCandidate candidate, float now)
        {
            // selectedAt moves only on a real change of target, so the hold windows measure time
            // since the switch.
            if (!HasTarget || candidate.Key != CurrentKey || candidate.Kind != CurrentKind)
                selectedAt = now;
            HasTarget = true;
            CurrentKey = candidate.Key;
            CurrentKind = candidate.Kind;
            if (candidate.Kind == AttentionKind.Player && candidate.Speaking) lastSpeech = now;
            return CurrentKey;
        }

        public static bool InView(Vector3 origin, Vector3 forward, Vector3 point, float radius)
        {
            var delta = point - origin;
            var sqrDistance = delta.sqrMagnitude;
            // 0.0225 is 0.15 squared, so points closer than 0.15 m or farther than the radius are
            // rejected.
            if (sqrDistance < 0.0225f || sqrDistance > radius * radius) return false;
            var horizontal = Vector3.ProjectOnPlane(delta, Vector3.up);
            var aim = Vector3.ProjectOnPlane(forward, Vector3.up);
            // Yaw is compared on the horizontal plane with a 65° limit. Pitch is measured from the
            // horizontal distance with a 60° limit.
            return Vector3.Angle(horizontal, aim) <= 65f &&
                Mathf.Abs(Mathf.Atan2(delta.y, horizontal.magnitude) * Mathf.Rad2Deg) <= 60f;
        }

        /// <summary>
        /// Speech counts only with a finite amplitude of at least 0.002.
        /// </summary>
        public static bool ActiveSpeech(bool speaking, float amplitude) =>
            speaking && !float.IsNaN(amplitude) && !float.IsInfinity(amplitude) && amplitude >= 0.002f;

        public static bool Visible(Vector3 origin, Vector3 point, int mask,
            Transform observer, Transform model, Transform target, RaycastHit[] hits)
        {
            var delta = point - origin;
            var distance = delta.magnitude;
            // Points within 5 cm are treated as visible without casting a ray.
            if (distance < 0.05f) return true;
            var count = Physics.RaycastNonAlloc(origin, delta / distance, hits, distance, mask,
                QueryTriggerInteraction.Ignore);
            // A full hit buffer counts as blocked, because hits beyond the buffer cannot be
            // checked.
            if (count == hits.Length) return false;
            for (var i = 0; i < count; i++)
            {
                var hit = hits[i].transform;
                // Any hit that is not part of the observer, the model or the target blocks the
                // line of sight.
                if (hit && !(observer && hit.IsChildOf(observer)) &&
                    !(model && hit.IsChildOf(model)) && !(target && hit.IsChildOf(target)))
                    return false;
            }
            return true;
        }
    }

    public sealed class JusticeAttention
    {
        /// <summary>
        /// Shared across all instances and refreshed by ScanScene at most once a second.
        /// </summary>
        private static EnemyAI[] enemies = new EnemyAI[0];
        private static GrabbableObject[] items = new GrabbableObject[0];
        private static float nextSceneScan;
        private static StartOfRound scene;
        /// <summary>
        /// Caches each item's first child renderer by instance ID, so Point avoids a component
        /// search every call.
        /// </summary>
        private static readonly Dictionary<int, ItemRenderer> itemRenderers = new Dictionary<int, ItemRenderer>();
        private static readonly HashSet<int> aliveItems = new HashSet<int>();
        private static readonly List<int> staleItems = new List<int>();
        private sealed class ItemRenderer { public GrabbableObject Item; public Renderer Renderer; }
        private readonly JusticeAttentionSelection selection = new JusticeAttentionSelection();
        private readonly List<AttentionCandidate> candidates = new List<AttentionCandidate>(64);
        /// <summary>
        /// Maps candidate keys from the latest scan back to objects. It is rebuilt on every scan.
        /// </summary>
        private readonly Dictionary<int, Object> objects = new Dictionary<int, Object>();
        private readonly RaycastHit[] hits = new RaycastHit[24];
        private Object target;
        private float nextScan;

        public void Reset()
        {
            selection.Reset();
            target = null;
            nextScan = 0f;
        }

        // Enemy/scrap lifetimes are independent of players; refresh them on a
        // second while still resolving the 0.1-second visibility plan.
        private static void ScanScene(float now)
        {
            // A new StartOfRound instance drops the renderer cache and forces an immediate rescan.
            if (scene != StartOfRound.Instance) { scene = StartOfRound.Instance; nextSceneScan = 0f; itemRenderers.Clear(); }
            if (now < nextSceneScan) return;
            nextSceneScan = now + 1f;
            enemies = JusticeSceneCache.Enemies(now);
            // A whole-scene search, which the one-second gate keeps infrequent.
            items = Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None);
            aliveItems.Clear();
            foreach (var item in items) if (item) aliveItems.Add(item.GetInstanceID());
            staleItems.Clear();
            // Renderer entries whose items no longer exist are collected first and removed
            // afterwards, because a dictionary cannot be modified while it is enumerated.
            foreach (var pair in itemRenderers)
                if (!aliveItems.Contains(pair.Key)) staleItems.Add(pair.Key);
            foreach (var key in staleItems) itemRenderers.Remove(key);
        }

        internal static void ClearSceneCache()
        {
            scene = null; nextSceneScan = 0f; enemies = new EnemyAI[0]; items = new GrabbableObject[0];
            itemRenderers.Clear(); aliveItems.Clear(); staleItems.Clear();
        }

        private static Vector3 Point(Object value)
        {
            // Players are aimed at their eye, or 1.6 m above the origin without one. Enemies are
            // aimed at their eye, or 1 m above the origin.
            if (value is PlayerControllerB player) return player.playerEye
                ? player.playerEye.position : player.transform.position + Vector3.up * 1.6f;
            if (value is EnemyAI enemy) return enemy.eye ? enemy.eye.position : enemy.transform.position + Vector3.up;
            if (value is GrabbableObject item)
            {
                var key = item.GetInstanceID();
                // The entry is rebuilt when the cached item differs, for example when an instance
                // ID is reused by another object.
                if (!itemRenderers.TryGetValue(key, out var cached) || cached.Item != item)
                    itemRenderers[key] = cached = new ItemRenderer
                    {
                        Item = item,
                        Renderer = item.GetComponentInChildren<Renderer>(),
                    };
                // Items are aimed at their renderer's bounds centre, falling back to their
                // position.
                return cached.Renderer ? cached.Renderer.bounds.center : item.transform.position;
            }
            // Any other type gives the world origin.
            return Vector3.zero;
        }

        private void Add(Component value, AttentionKind kind, Vector3 origin, Vector3 forward,
            float range, bool speaking, PlayerControllerB owner, Transform model)
        {
            var point = Point(value);
            // The cheap cone test runs before the raycast, so out-of-view objects cost no physics
            // query.
            if (!JusticeAttentionSelection.InView(origin, forward, point, range)) return;
            // The scene's collider mask is used when a StartOfRound exists, otherwise a fixed
            // mask.
            var mask = StartOfRound.Instance ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
            if (!JusticeAttentionSelection.Visible(origin, point, mask, owner.transform, model,
                value.transform, hits)) return;
            var key = value.GetInstanceID();
            objects[key] = value;
            candidates.Add(new AttentionCandidate(
                key, kind, Vector3.Distance(origin, point), speaking, true));
        }

        public bool Resolve(PlayerControllerB owner, Transform model, Vector3 origin,
            Vector3 forward, float now, out Vector3 direction)
        {
            // Direction defaults to forward, so callers get a usable value even when false is
            // returned.
            direction = forward;
            if (!owner || owner.isPlayerDead || !owner.isPlayerControlled || !StartOfRound.Instance)
            {
                Reset();
                return false;
            }
            // Candidate gathering and selection run at most every 0.1 s. Calls in between reuse
            // the last target.
            if (now >= nextScan)
            {
                nextScan = now + 0.1f;
                candidates.Clear();
                objects.Clear();
                ScanScene(now);
                foreach (var player in StartOfRound.Instance.allPlayerScripts)
                {
                    if (!player || player == owner || !player.isPlayerControlled || player.isPlayerDead ||
                        !player.gameObject.activeInHierarchy) continue;
                    var active = JusticeVoiceActivity.IsSpeaking(player);
                    // Silent players are considered only if already selected, which lets the
                    // speech pause hold keep them.
                    if (active || (selection.HasTarget && selection.CurrentKind == AttentionKind.Player &&
                        selection.CurrentKey == player.GetInstanceID()))
                        Add(player, AttentionKind.Player, origin, forward, Plugin.TalkingPlayersRange.Value,
                            active, owner, model);
                }
                foreach (var enemy in enemies)
                    if (enemy && !enemy.isEnemyDead && enemy.isActiveAndEnabled)
                        Add(enemy, AttentionKind.Enemy, origin, forward, Plugin.EnemiesRange.Value,
                            false, owner, model);
                foreach (var item in items)
                    if (item && !item.isHeld && !item.isPocketed && !item.isHeldByEnemy && item.isActiveAndEnabled)
                        Add(item, AttentionKind.Item, origin, forward, Plugin.ItemsRange.Value,
                            false, owner, model);

                var key = selection.Choose(candidates, now, Plugin.SpeechPauseHold.Value);
                // A key missing from this scan's map leaves no target even if the selection
                // reports one.
                target = selection.HasTarget && objects.TryGetValue(key, out var chosen)
                    ? chosen : null;
            }
            if (!target) return false;
            // A target that died or was picked up is dropped and a new plan is made at once.
            if (target is PlayerControllerB targetPlayer && (!targetPlayer.isPlayerControlled || targetPlayer.isPlayerDead) ||
                target is EnemyAI targetEnemy && targetEnemy.isEnemyDead ||
                target is GrabbableObject targetItem && (targetItem.isHeld || targetItem.isPocketed || targetItem.isHeldByEnemy))
            {
                target = null;
                selection.Reset();
                nextScan = 0f;
                return false;
            }
            // The direction is not normalised. False is returned when the target sits at the
            // origin.
            direction = Point(target) - origin;
            return direction.sqrMagnitude > 1e-6f;
        }
    }
}
