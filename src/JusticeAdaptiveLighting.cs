/*
 * Drives two shader properties, an ambient floor and an ink colour, on every child material that
 * exposes either one, based on whether a player or corpse counts as inside the factory or ship.
 * JusticeLightingControl uses Harmony patches to attach a JusticeAdaptiveLighting to each
 * replacement model, shadow, view model and ragdoll. Each component gets a delegate that reads the
 * live context. Deaths are recorded in a static dictionary keyed by player, so a ragdoll created
 * later starts from where the player died; that dictionary is emptied once players are revived.
 * Each component re-reads its delegate and rewrites per-slot property blocks every LateUpdate.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace JusticeSuit
{
    [Serializable]
    public struct JusticeLightingContext
    {
        public bool InsideFactory;
        public bool InsideShip;

        public JusticeLightingContext(bool factory, bool ship)
        {
            InsideFactory = factory;
            InsideShip = ship;
        }

        public bool Indoors => InsideFactory || InsideShip;
        /// <summary>
        /// Value written to _GflAmbientFloor: 0 whenever either indoor flag is set, otherwise
        /// 0.075, so the default context gives 0.075.
        /// </summary>
        public float Floor => Indoors ? 0f : 0.075f;
    }

    // Corpse lighting starts from the context captured at death.
    // A held corpse follows the grabber's state.
    public sealed class JusticeCorpseLightingContext
    {
        /// <summary>
        /// Starts as the death context and is overwritten by whoever or whatever later carries the
        /// body.
        /// </summary>
        private JusticeLightingContext context;
        /// <summary>
        /// Becomes true the first time a holder is seen. Only after that do the item's own flags
        /// replace the context, so a body that was never picked up keeps its death context.
        /// </summary>
        private bool trackedItem;

        public JusticeCorpseLightingContext(JusticeLightingContext death) => context = death;

        public JusticeLightingContext Observe(
            bool bodyInShip,
            bool hasHolder,
            JusticeLightingContext holder,
            bool hasItem,
            JusticeLightingContext item)
        {
            // A holder's context is copied in, not referenced, so after the body is dropped it
            // keeps the last holder's state until the item flags take over.
            if (hasHolder) { context = holder; trackedItem = true; }
            else if (hasItem && trackedItem) context = item;
            // Being in the ship overrides the result but leaves the stored context alone. A body
            // carried out of the ship returns to whatever was stored, for example the factory
            // state of its last holder.
            return bodyInShip
                ? new JusticeLightingContext(false, true)
                : context;
        }
    }

    /// <summary>
    /// Order 600 makes Unity run this component's LateUpdate after scripts with lower execution
    /// order values in the same frame.
    /// </summary>
    [DefaultExecutionOrder(600)]
    public sealed class JusticeAdaptiveLighting : MonoBehaviour
    {
        /// <summary>
        /// One entry per renderer material slot that has the floor property, the ink property or
        /// both.
        /// </summary>
        private struct Draw
        {
            public Renderer Renderer;
            public int Slot;
            public bool Floor;
            public bool Ink;
            /// <summary>
            /// The material's own ink colour, kept so it can be restored outdoors after being
            /// blacked out indoors.
            /// </summary>
            public Color InkColor;
        }

        private static readonly int FloorId = Shader.PropertyToID("_GflAmbientFloor");
        private static readonly int InkId = Shader.PropertyToID("_InkColor");
        private readonly List<Draw> draws = new List<Draw>();
        /// <summary>
        /// A single block is reused for every slot and cleared before each read.
        /// </summary>
        private MaterialPropertyBlock block;
        /// <summary>
        /// When null, ReadContext falls back to the last applied Context.
        /// </summary>
        private Func<JusticeLightingContext> contextReader;
        private bool initialized;

        public Renderer[] receivers;
        public JusticeLightingContext Context { get; private set; }
        public float CurrentFloor => Context.Floor;
        public int FloorSlots { get; private set; }
        public int InkSlots { get; private set; }

        private void Awake()
        {
            Rebind();
            Refresh();
        }

        private void OnEnable()
        {
            // Skipped until Rebind has run, so re-enabling only reapplies values and never rescans
            // renderers.
            if (initialized) Refresh();
        }

        /// <summary>
        /// Rescans all child renderers, inactive ones included, and rebuilds the slot list and
        /// counts from scratch. Call it again after materials or children change.
        /// </summary>
        public void Rebind()
        {
            block ??= new MaterialPropertyBlock();
            draws.Clear();
            InkSlots = FloorSlots = 0;
            receivers = GetComponentsInChildren<Renderer>(true);
            foreach (var r in receivers)
            {
                // sharedMaterials is read rather than materials, so Unity does not create
                // per-renderer material copies.
                var materials = r.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                {
                    var m = materials[i];
                    // Empty material slots are skipped but keep their index, so Slot still lines
                    // up with the renderer's material array.
                    if (!m) continue;
                    var floor = m.HasProperty(FloorId);
                    var ink = m.HasProperty(InkId);
                    if (!floor && !ink) continue;
                    draws.Add(new Draw
                    {
                        Renderer = r,
                        Slot = i,
                        Floor = floor,
                        Ink = ink,
                        InkColor = ink ? m.GetColor(InkId) : Color.black,
                    });
                    if (floor) FloorSlots++;
                    if (ink) InkSlots++;
                }
            }
            initialized = true;
            // Reapplies the last context rather than calling the delegate, so a rescan does not
            // depend on the bound reader.
            Apply(Context);
        }

        public void BindContext(Func<JusticeLightingContext> reader)
        {
            contextReader = reader;
            Refresh();
        }

        /// <summary>
        /// Calling this does not store the result. Context changes only inside Apply.
        /// </summary>
        public JusticeLightingContext ReadContext() =>
            contextReader == null ? Context : contextReader();

        public void InheritContext(JusticeAdaptiveLighting source)
        {
            // Follows the source's delegate, or the source's last applied context if it has none.
            // A missing source leaves the current binding untouched.
            if (source) BindContext(source.ReadContext);
        }

        public void Refresh() => Apply(ReadContext());

        public void Apply(JusticeLightingContext context)
        {
            // Apply can run before Awake, for example through BindContext on a fresh component, so
            // the slots are gathered on demand.
            if (!initialized) Rebind();
            Context = context;
            foreach (var draw in draws)
            {
                if (!draw.Renderer) continue;
                block.Clear();
                // Reading the slot's existing block first keeps any other properties set on it,
                // and only these two are overwritten.
                draw.Renderer.GetPropertyBlock(block, draw.Slot);
                if (draw.Floor) block.SetFloat(FloorId, context.Floor);
                if (draw.Ink)
                {
                    var color = draw.InkColor;
                    // Indoors the ink turns black and keeps its alpha, e.g. (1, 0.5, 0, 0.8)
                    // becomes (0, 0, 0, 0.8). Outdoors the cached colour is written back.
                    if (context.Indoors) color = new Color(0f, 0f, 0f, color.a);
                    block.SetColor(InkId, color);
                }
                draw.Renderer.SetPropertyBlock(block, draw.Slot);
            }
        }

        private void LateUpdate() => Refresh();
    }

    internal static class JusticeLightingControl
    {
        /// <summary>
        /// Holds the context captured at each player's death until players are revived. Bind reads
        /// it when the ragdoll is created.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, Death> deaths =
            new Dictionary<PlayerControllerB, Death>();

        /// <summary>
        /// Private ModelReplacement fields are read by name, and a field that is not found stays
        /// null and is skipped in Created.
        /// </summary>
        private static readonly System.Reflection.FieldInfo sourceField =
            AccessTools.Field(typeof(BodyReplacementBase), "replacementModel");
        private static readonly System.Reflection.FieldInfo shadowField =
            AccessTools.Field(typeof(BodyReplacementBase), "replacementModelShadow");
        private static readonly System.Reflection.FieldInfo viewField =
            AccessTools.Field(typeof(BodyReplacementBase), "replacementViewModel");

        private sealed class Death
        {
            /// <summary>
            /// The owner at death time. A record is ignored if the player object has since changed
            /// owner.
            /// </summary>
            internal ulong Owner;
            internal JusticeLightingContext Context;
        }

        private static JusticeLightingContext Native(PlayerControllerB player)
        {
            // A missing player yields the default context, which counts as outdoors.
            if (!player) return default;
            return new JusticeLightingContext(
                player.isInsideFactory,
                player.isInHangarShipRoom);
        }

        internal static void Install(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(BodyReplacementBase), "Awake"),
                postfix: new HarmonyMethod(typeof(JusticeLightingControl), "Created"));
            var ragdoll = AccessTools.Method(
                typeof(BodyReplacementBase),
                "LoadRagdollReplacement");
            // The ragdoll hook is optional and is patched only when the method exists.
            if (ragdoll != null)
                harmony.Patch(
                    ragdoll,
                    postfix: new HarmonyMethod(
                        typeof(JusticeLightingControl),
                        "Ragdoll"));
            // A prefix runs before the kill changes the player's state, so the flags still
            // describe where the player stood.
            harmony.Patch(
                AccessTools.Method(typeof(PlayerControllerB), "KillPlayer"),
                prefix: new HarmonyMethod(
                    typeof(JusticeLightingControl),
                    "CaptureDeath"));
            harmony.Patch(
                AccessTools.Method(typeof(PlayerControllerB), "SpawnDeadBody"),
                prefix: new HarmonyMethod(
                    typeof(JusticeLightingControl),
                    "CaptureRemoteDeath"));
            harmony.Patch(
                AccessTools.Method(typeof(StartOfRound), "ReviveDeadPlayers"),
                postfix: new HarmonyMethod(
                    typeof(JusticeLightingControl),
                    nameof(Clear)));
        }

        private static void CaptureDeath(PlayerControllerB __instance)
        {
            // Skipped for a player who is already dead, so a second kill call cannot overwrite the
            // first record.
            if (!__instance || __instance.isPlayerDead) return;
            deaths[__instance] = new Death
            {
                Owner = __instance.OwnerClientId,
                Context = Native(__instance),
            };
        }

        private static void CaptureRemoteDeath(PlayerControllerB deadPlayerController)
        {
            // Covers players this client does not own. Owned players are recorded by the
            // KillPlayer prefix instead.
            if (!deadPlayerController || deadPlayerController.IsOwner) return;
            deaths[deadPlayerController] = new Death
            {
                Owner = deadPlayerController.OwnerClientId,
                Context = Native(deadPlayerController),
            };
        }

        private static void Created(BodyReplacementBase __instance)
        {
            // Only JusticeBody replacements that have a controller are handled. A field value that
            // is not a GameObject is rejected by Bind.
            if (!(__instance is JusticeBody body) || !body.controller) return;
            foreach (var field in new[] { sourceField, shadowField, viewField })
            {
                Bind(field?.GetValue(body) as GameObject, body.controller);
            }
        }

        // Share the controller's resolved context with the view model.
        internal static void AttachView(GameObject playerObject, GameObject view)
        {
            // Only a view that already carries the component is bound, so this never adds lighting
            // to an arbitrary view.
            if (!playerObject || !view ||
                !view.GetComponent<JusticeAdaptiveLighting>()) return;
            Bind(view, playerObject.GetComponent<PlayerControllerB>());
        }

        /// <summary>
        /// __result is the ragdoll model returned by the patched method, bound in corpse mode.
        /// </summary>
        private static void Ragdoll(BodyReplacementBase __instance, GameObject __result)
        {
            if (__instance is JusticeBody body && body.controller)
                Bind(__result, body.controller, corpse: true);
        }

        private static void Bind(GameObject model, PlayerControllerB player, bool corpse = false)
        {
            if (!model || !player) return;
            var lighting = model.GetComponent<JusticeAdaptiveLighting>() ??
                model.AddComponent<JusticeAdaptiveLighting>();
            // Rescans even when the component already existed, because the model's renderers may
            // have changed since it was created.
            lighting.Rebind();
            var owner = player.OwnerClientId;
            if (!corpse)
            {
                // The live reader returns the default outdoor context once the player object is
                // gone or its owner differs from the one captured here.
                lighting.BindContext(() =>
                    player && player.OwnerClientId == owner ? Native(player) : default);
                return;
            }
            // A stored death context is used only if it was recorded under the same owner.
            // Otherwise the player's current flags stand in.
            var death = deaths.TryGetValue(player, out var stored) && stored.Owner == owner
                ? stored.Context
                : Native(player);
            var corpseContext = new JusticeCorpseLightingContext(death);
            // The body is captured once. If it is missing or later destroyed, Observe runs with no
            // holder or item and returns the stored context.
            var nativeBody = player.deadBody;
            lighting.BindContext(() => !nativeBody
                ? corpseContext.Observe(false, false, default, false, default)
                : Resolve(corpseContext, nativeBody));
        }

        private static JusticeLightingContext Resolve(
            JusticeCorpseLightingContext context,
            DeadBodyInfo body)
        {
            var grab = body.grabBodyObject;
            // Only a grab object that is currently held yields a holder. A loose grab object still
            // supplies its own flags as the item context.
            var holder = grab && grab.isHeld ? grab.playerHeldBy : null;
            return context.Observe(
                body.isInShip || body.parentedToShip,
                holder,
                Native(holder),
                grab,
                grab ? new JusticeLightingContext(
                    grab.isInFactory,
                    grab.isInShipRoom) : default);
        }

        /// <summary>
        /// Runs after ReviveDeadPlayers, so stale death records never carry into the next life.
        /// </summary>
        internal static void Clear() => deaths.Clear();
    }
}
