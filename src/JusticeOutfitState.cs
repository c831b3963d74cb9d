/*
 * Drives per-slot shader properties on character renderers from a byte outfit mask, and also
 * supplies expression choices, expression blend weights and a timed ship-pile trigger.
 * JusticeOutfitState builds its draws (renderer plus material slot) lazily in Initialize.
 * ApplyInternal then writes visibility, mask bits, UV offsets and eye glow into a shared
 * MaterialPropertyBlock for each draw. LateUpdate repeats this every frame; in play mode it first
 * syncs the hood blink state and resolves the mask through the network delegate.
 * JusticePersonalityProfiles maps signals to an expression and caches weight tables per character
 * id, and JusticeShipPileRule tracks one ship visit and its 3.5 second window.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JusticeSuit
{
    /// <summary>
    /// ExecuteAlways makes the lifecycle methods run in edit mode too, which is why Awake, OnEnable
    /// and LateUpdate each branch on Application.isPlaying.
    /// </summary>
    [ExecuteAlways]
    [DefaultExecutionOrder(550)]
    public sealed class JusticeOutfitState : MonoBehaviour
    {
        /// <summary>
        /// One serialized rule: the material on Renderer it targets, plus condition pairs (a mask
        /// and an expected value passed to JusticeOutfitProtocol.Matches) that gate visibility, the
        /// UV shift and the eye glow.
        /// </summary>
        [Serializable]
        public sealed class SlotBinding
        {
            public SkinnedMeshRenderer Renderer;
            /// <summary>
            /// Preferred slot index, used only if the material there also matches MaterialName;
            /// otherwise the first slot whose material name starts with MaterialName is used.
            /// </summary>
            public int MaterialSlot;
            public string MaterialName;
            public int ConditionMask;
            public int ConditionValue;
            public bool ShiftUV;
            public int UVConditionMask;
            public int UVConditionValue;
            /// <summary>
            /// Added to the texture offset (z and w of the ST vector) while the UV condition holds.
            /// </summary>
            public Vector2 UVOffset;
            public bool GlowEyes;
            public int GlowConditionMask;
            public int GlowConditionValue;
            public float GlowIntensity;
        }

        /// <summary>
        /// A resolved target. It holds the binding, the renderer it applies to (the bound renderer
        /// or one of its direct ink-outline children), the material slot, the material's original
        /// texture scale and offset, and whether the material is flagged as a face.
        /// </summary>
        private sealed class Draw
        {
            public SlotBinding Binding;
            public SkinnedMeshRenderer Renderer;
            public int Slot;
            public Vector4 BaseST;
            public bool Face;
        }

        public string CharacterId;
        public bool HasPlayerBinding;
        public ulong PlayerClientId;
        public byte AlternateMask => alternateMask;
        /// <summary>
        /// Reading this forces Initialize, so it reports the draw count even before any Apply.
        /// </summary>
        public int BoundDraws { get { Initialize(); return draws.Count; } }

        /// <summary>
        /// Resolver used by LateUpdate in play mode. It takes the client id, character id and
        /// current mask, and returns the mask to apply.
        /// </summary>
        private static readonly Func<ulong, string, byte, byte> networkResolve = JusticeOutfitNetwork.Mask;
        public SlotBinding[] slots = new SlotBinding[0];
        [SerializeField] private byte alternateMask;
        private MaterialPropertyBlock block;
        private bool initialized;
        /// <summary>
        /// Once SynchronizeHoodBlink sets this it stays set, and from then on the UV condition uses
        /// the blink state in place of mask bit 1.
        /// </summary>
        private bool hoodBlinkLinked;
        private bool hoodClosed;
        private SkinnedMeshRenderer hoodFace;
        /// <summary>
        /// -1 means no blink blend shape was found.
        /// </summary>
        private int hoodBlinkIndex = -1;
        private Transform gaze;
        private JusticeSecondaryMotion motion;
        /// <summary>
        /// Starts at -1, which no byte mask can equal, so the first ApplyInternal with motion sync
        /// always pushes the mask to secondary motion.
        /// </summary>
        private int previousMotionMask = -1;
        private static readonly int Visibility = Shader.PropertyToID("_JusticeOutfitVisibility");
        private static readonly int Bits = Shader.PropertyToID("_JusticeOutfitBits");
        private static readonly int ST = Shader.PropertyToID("_BaseColorMap_ST");
        private static readonly int GodEyesEmission = Shader.PropertyToID("_JusticeGodEyesEmission");
        private readonly List<Draw> draws = new List<Draw>();
        private readonly List<Material> materials = new List<Material>();

        /// <summary>
        /// Ordinal prefix test, so a runtime copy whose name carries a suffix still matches; a null
        /// material or an empty name never matches.
        /// </summary>
        private static bool SameName(Material material, string name) { return material && !string.IsNullOrEmpty(name) && material.name.StartsWith(name, StringComparison.Ordinal); }
        /// <summary>
        /// Adds at most one draw. Renderers without a mesh, and renderers with no matching
        /// material, are skipped silently.
        /// </summary>
        private void Add(SlotBinding binding, SkinnedMeshRenderer renderer)
        {
            if (!renderer || !renderer.sharedMesh) return;
            materials.Clear(); renderer.GetSharedMaterials(materials); int slot = -1;
            if (binding.MaterialSlot >= 0 && binding.MaterialSlot < materials.Count && SameName(materials[binding.MaterialSlot], binding.MaterialName)) slot = binding.MaterialSlot;
            if (slot < 0) for (int i = 0; i < materials.Count; i++) if (SameName(materials[i], binding.MaterialName)) { slot = i; break; }
            if (slot < 0) return;
            // Ink outline renderers read scale and offset from _InkTex, others from _BaseColorMap;
            // if the property is missing, scale falls back to one and offset to zero.
            Material material = materials[slot]; string texture = JusticeInkOutline.IsInk(renderer) ? "_InkTex" : "_BaseColorMap";
            Vector2 scale = material.HasProperty(texture) ? material.GetTextureScale(texture) : Vector2.one;
            Vector2 offset = material.HasProperty(texture) ? material.GetTextureOffset(texture) : Vector2.zero;
            draws.Add(new Draw { Binding = binding, Renderer = renderer, Slot = slot, BaseST = new Vector4(scale.x, scale.y, offset.x, offset.y), Face = material.HasProperty("_GflFace") && material.GetFloat("_GflFace") > 0.5f });
        }

        /// <summary>
        /// Runs once until Rebind clears the flag. Every public entry point calls it, so draws are
        /// built on first use.
        /// </summary>
        public void Initialize()
        {
            if (initialized) return;
            initialized = true; if (block == null) block = new MaterialPropertyBlock();
            // Takes the first transform named JusticeGazeFrame, inactive ones included, as the
            // source for the face forward direction.
            foreach (Transform transform in GetComponentsInChildren<Transform>(true)) if (transform.name == "JusticeGazeFrame") { gaze = transform; break; }
            motion = GetComponent<JusticeSecondaryMotion>(); hoodFace = null; hoodBlinkIndex = -1;
            // Runs only for the one hood character: the first non-ink skinned renderer with a
            // blink blend shape becomes hoodFace. hoodBlinkIndex is overwritten by each renderer
            // tested, but a search that finds nothing leaves hoodFace null, which
            // SynchronizeHoodBlink checks.
            if (CharacterId == "GigiMurin") foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (!JusticeInkOutline.IsInk(renderer) && renderer.sharedMesh) { int index = hoodBlinkIndex = renderer.sharedMesh.GetBlendShapeIndex("blink"); if (index >= 0) { hoodFace = renderer; break; } }
            foreach (SlotBinding binding in slots)
            {
                if (binding == null || !binding.Renderer) continue; Add(binding, binding.Renderer);
                // Outline renderers count only when they are direct children of the bound
                // renderer; each one gets its own draw sharing the same binding.
                foreach (SkinnedMeshRenderer outline in binding.Renderer.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (JusticeInkOutline.IsInk(outline) && outline.transform.parent == binding.Renderer.transform) Add(binding, outline);
            }
        }

        public void Rebind()
        {
            Rebind(true);
        }

        /// <summary>
        /// Rebuilds the draw list from slots and reapplies the stored mask. The edit-mode path
        /// passes false so secondary motion is left alone.
        /// </summary>
        private void Rebind(bool syncMotion)
        {
            draws.Clear(); initialized = false; Initialize(); ApplyInternal(alternateMask, syncMotion);
        }

        public void BindPlayer(ulong playerId, string character)
        {
            PlayerClientId = playerId;
            CharacterId = character;
            HasPlayerBinding = true;
        }

        public void Apply(byte mask)
        {
            ApplyInternal(mask, true);
        }

        /// <summary>
        /// The mask is first clipped to the bits the character allows, so disallowed bits never
        /// reach shaders or motion. Each draw's existing property block is read back before
        /// writing, which keeps properties set elsewhere, such as the face forward vector.
        /// </summary>
        private void ApplyInternal(byte mask, bool syncMotion)
        {
            int character = JusticeOutfitProtocol.CharacterIndex(CharacterId);
            alternateMask = (byte)(mask & JusticeOutfitProtocol.AllowedMask(character));
            Initialize();
            if (syncMotion && motion && previousMotionMask != alternateMask)
            {
                motion.SetOutfitMask(alternateMask);
                motion.SetOutfitVisibility(alternateMask, CharacterId);
                previousMotionMask = alternateMask;
            }
            foreach (Draw draw in draws)
            {
                if (!draw.Renderer || !draw.Renderer.sharedMesh) continue;
                draw.Renderer.GetPropertyBlock(block, draw.Slot); SlotBinding binding = draw.Binding;
                block.SetFloat(Visibility, JusticeOutfitProtocol.Matches(alternateMask, binding.ConditionMask, binding.ConditionValue) ? 1f : 0f); block.SetFloat(Bits, alternateMask);
                // For the hood character with blink linked, bit 1 is replaced by the blink state:
                // mask 3 with eyes open gives 1, and mask 0 with eyes closed gives 2. Only the UV
                // conditions use this value; visibility and glow use the stored mask.
                int effective = hoodBlinkLinked && CharacterId == "GigiMurin" ? (alternateMask & ~(1 << 1)) | (hoodClosed ? 1 << 1 : 0) : alternateMask;
                if (binding.ShiftUV && !JusticeInkOutline.IsInk(draw.Renderer))
                {
                    // Starts from the material's own ST on every pass, so offsets never accumulate
                    // across frames.
                    Vector4 value = draw.BaseST;
                    if (JusticeOutfitProtocol.Matches(effective, binding.UVConditionMask, binding.UVConditionValue)) { value.z += binding.UVOffset.x; value.w += binding.UVOffset.y; }
                    block.SetVector(ST, value);
                }
                if (binding.ShiftUV && JusticeInkOutline.IsInk(draw.Renderer))
                {
                    Vector4 value = draw.BaseST;
                    if (JusticeOutfitProtocol.Matches(effective, binding.UVConditionMask, binding.UVConditionValue)) { value.z += binding.UVOffset.x; value.w += binding.UVOffset.y; }
                    block.SetVector("_InkTex_ST", value);
                }
                // Glow applies only to non-ink draws and is written as either GlowIntensity or
                // zero, so a failing condition clears any earlier glow.
                if (binding.GlowEyes && !JusticeInkOutline.IsInk(draw.Renderer)) block.SetFloat(GodEyesEmission, JusticeOutfitProtocol.Matches(alternateMask, binding.GlowConditionMask, binding.GlowConditionValue) ? binding.GlowIntensity : 0f);
                draw.Renderer.SetPropertyBlock(block, draw.Slot);
            }
        }

        /// <summary>
        /// Acts only for the hood character. It samples the blink blend shape, treats a weight of
        /// 50 or more on the 0 to 100 scale as closed, and reapplies without touching secondary
        /// motion.
        /// </summary>
        public void SynchronizeHoodBlink()
        {
            Initialize(); if (CharacterId != "GigiMurin") return;
            hoodBlinkLinked = true; hoodClosed = hoodFace && hoodBlinkIndex >= 0 && hoodFace.GetBlendShapeWeight(hoodBlinkIndex) >= 50f;
            ApplyInternal(alternateMask, false);
        }

        /// <summary>
        /// Writes the direction only into draws whose material had _GflFace above 0.5.
        /// </summary>
        public void ApplyFaceForward(Vector4 direction)
        {
            Initialize();
            foreach (Draw draw in draws)
            {
                if (!draw.Renderer || !draw.Face) continue;
                draw.Renderer.GetPropertyBlock(block, draw.Slot); block.SetVector("_GflFaceForward", direction); draw.Renderer.SetPropertyBlock(block, draw.Slot);
            }
        }

        /// <summary>
        /// Uses the gaze frame's forward axis with w set to zero, and does nothing if no gaze frame
        /// was found.
        /// </summary>
        private void RefreshFaceForward()
        {
            if (!gaze) return; Vector3 direction = gaze.forward; ApplyFaceForward(new Vector4(direction.x, direction.y, direction.z, 0f));
        }

        /// <summary>
        /// When the component is bound to a player and a resolver is given, the resolver's result
        /// replaces the stored mask before it is applied; otherwise the stored mask is reapplied as
        /// it is.
        /// </summary>
        public void Refresh(Func<ulong, string, byte, byte> resolve)
        {
            if (HasPlayerBinding && resolve != null) alternateMask = resolve(PlayerClientId, CharacterId, alternateMask);
            Apply(alternateMask); RefreshFaceForward();
        }

        public void RefreshFromStore(JusticeOutfitStore store)
        {
            // A null store means no resolver, so only the current mask is reapplied.
            Refresh(store == null ? null : store.Mask);
        }
        private void Awake() { if (Application.isPlaying) Apply(alternateMask); }
        private void OnEnable() { if (!Application.isPlaying) Rebind(false); }
        /// <summary>
        /// In edit mode the mask is reapplied every frame without motion sync. In play mode the
        /// blink state is sampled first, so the Refresh that follows applies the UV conditions with
        /// the current blink.
        /// </summary>
        private void LateUpdate()
        {
            if (!Application.isPlaying) { ApplyInternal(alternateMask, false); RefreshFaceForward(); return; }
            SynchronizeHoodBlink();
            Refresh(networkResolve);
        }
    }

    /// <summary>
    /// Chooses expressions and weight tables by character id, matching ids against the four entries
    /// of Ids.
    /// </summary>
    public static class JusticePersonalityProfiles
    {
        public static readonly string[] Ids = { "ElizabethRoseBloodflame", "GigiMurin", "CeciliaImmergreen", "RaoraPanthera" };
        static JusticeExpressionWeight B(string s, float w) { return new JusticeExpressionWeight(s, w, false, false); }
        static JusticeExpressionWeight E(string s, float w) { return new JusticeExpressionWeight(s, w, true, false); }
        static JusticeExpressionWeight M(string s, float w) { return new JusticeExpressionWeight(s, w, false, true); }
        /// <summary>
        /// Returns the first id in Ids that occurs anywhere in name, or an empty string if none
        /// does.
        /// </summary>
        public static string Character(string name) { foreach (string id in Ids) if (name.IndexOf(id, StringComparison.Ordinal) >= 0) return id; return ""; }
        /// <summary>
        /// Overrides only a Neutral expression, and never for the hood character. The checks run in
        /// priority order, so a stunned player is Startled even while holding food; Seated gives
        /// Relaxed for every character because it is tested outside the food check.
        /// </summary>
        public static JusticeExpression Select(string id, JusticeExpression original, JusticePersonalitySignals c)
        {
            if (id == "GigiMurin" || original != JusticeExpression.Neutral) return original;
            if (c.Stunned) return JusticeExpression.Startled;
            if (c.FriendCritical) return JusticeExpression.Protective;
            if (c.ShipPile) return JusticeExpression.ShipCelebrate;
            if (c.Music) return JusticeExpression.Musical;
            if ((c.Book && (id == "ShioriNovella" || id == "CeciliaImmergreen")) || (c.InterestingScrap && id == "ShioriNovella")) return JusticeExpression.Curious;
            if (c.Food && id == "RaoraPanthera") return JusticeExpression.FoodDelight;
            if (c.Food && id == "CeciliaImmergreen" || c.Seated) return JusticeExpression.Relaxed;
            if ((c.Toy && (id == "KosekiBijou" || id == "MococoAbyssgard")) || (c.FriendVisible && id == "CeciliaImmergreen")) return JusticeExpression.Playful;
            if (c.Weapon && id == "ElizabethRoseBloodflame") return JusticeExpression.Determined;
            if (c.FriendVisible && id == "RaoraPanthera") return JusticeExpression.Playful;
            return original;
        }

        /// <summary>
        /// Built once when the type initializes: one table for the empty id and one for each entry
        /// of Ids.
        /// </summary>
        private static readonly Dictionary<string, JusticeExpressionWeight[][]> cached = BuildCache();
        private static Dictionary<string, JusticeExpressionWeight[][]> BuildCache()
        {
            Dictionary<string, JusticeExpressionWeight[][]> result = new Dictionary<string, JusticeExpressionWeight[][]>(StringComparer.Ordinal);
            Add("", result);
            foreach (string id in Ids) Add(id, result);
            return result;
        }

        private static void Add(string id, Dictionary<string, JusticeExpressionWeight[][]> result)
        {
            JusticeExpressionWeight[][] table = new JusticeExpressionWeight[9][];
            // Covers the nine states starting at Curious, each stored at its offset from Curious;
            // Weights reads them back with the same offset.
            for (int i = 0; i < table.Length; i++) table[i] = BuildWeights(id, (JusticeExpression)((int)JusticeExpression.Curious + i));
            result.Add(id, table);
        }

        /// <summary>
        /// States outside Curious through ShipCelebrate go to JusticeExpressionProfiles. A null or
        /// uncached id uses the empty-id table, so per-character tweaks for ids not in Ids never
        /// apply.
        /// </summary>
        public static JusticeExpressionWeight[] Weights(string id, JusticeExpression state)
        {
            if (state < JusticeExpression.Curious || state > JusticeExpression.ShipCelebrate)
                return JusticeExpressionProfiles.Weights(state);
            JusticeExpressionWeight[][] table;
            if (!cached.TryGetValue(id ?? "", out table)) table = cached[""];
            return table[state - JusticeExpression.Curious];
        }

        private static JusticeExpressionWeight[] BuildWeights(string id, JusticeExpression state)
        {
            switch (state)
            {
                case JusticeExpression.Curious: return new[] { B("brow_up", .45f), E("surprise", .32f), M("o", .18f) };
                case JusticeExpression.Relaxed: return new[] { B("happy_brows", .23f), E("smile_eyes", id == "MococoAbyssgard" ? .40f : .32f), M("smile", .35f) };
                case JusticeExpression.Startled: return new[] { B("worry", .60f), B("brow_up", .30f), E("surprise", .95f), M("triangle", .80f) };
                case JusticeExpression.Musical: return new[] { B("happy_brows", .60f), E("smile_eyes", id == "NerissaRavencroft" ? .65f : .80f), M("laugh", id == "ElizabethRoseBloodflame" ? .90f : .80f) };
                case JusticeExpression.Protective: return new[] { B("worry", id == "ElizabethRoseBloodflame" ? .60f : .85f), B("serious", .30f), E("focus", .35f), M("triangle", .30f) };
                case JusticeExpression.Playful: return new[] { B("happy_brows", .40f), E("focus", id == "CeciliaImmergreen" ? .45f : .25f), M("smile", .95f) };
                case JusticeExpression.FoodDelight: return new[] { B("happy_brows", .70f), E("smile_eyes", .75f), M("laugh", .70f) };
                case JusticeExpression.Determined: return new[] { B("serious", .80f), E("focus", .75f), M("clench", .35f) };
                case JusticeExpression.ShipCelebrate: return new[] { B("happy_brows", .60f), E("surprise", .35f), M("laugh", .80f) };
                default: return JusticeExpressionProfiles.Weights(state);
            }
        }
    }

    /// <summary>
    /// Tracks one player's stay in the ship room. The first pile sighting within 3.5 seconds of
    /// entering marks the visit used and reports true for the rest of that window; later entries
    /// stay closed until Reset.
    /// </summary>
    public sealed class JusticeShipPileRule
    {
        private bool seeded;
        private bool inside;
        /// <summary>
        /// -100 keeps the window closed, since any non-negative time is already past entered plus
        /// 3.5.
        /// </summary>
        private double entered = -100.0;
        private bool used;
        public bool Used { get { return used; } }

        public void Reset(bool isInside) { seeded = true; inside = isInside; entered = -100.0; used = false; }
        public void Observe(bool isInside, double now)
        {
            if (!seeded) { Reset(isInside); return; }
            // Only an outside-to-inside transition opens a window, and if the rule was already
            // used the window stays closed.
            if (isInside && !inside) entered = used ? -100.0 : now;
            inside = isInside;
        }
        public bool Open(double now) { return inside && !used && now >= entered && now < entered + 3.5; }
        /// <summary>
        /// Example: entering at 10.0 and seeing a pile at 11.2 marks the visit used; calls then
        /// return true until 13.5 and false after that, or as soon as the player leaves.
        /// </summary>
        public bool Evaluate(bool seesPile, double now)
        {
            if (Open(now) && seesPile) used = true;
            return inside && used && now >= entered && now < entered + 3.5;
        }
    }
}
