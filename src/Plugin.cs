/*
 * Adds four character suits to the game through the ModelReplacement API. On startup the plugin
 * binds its settings, installs Harmony patches and starts a coroutine. That coroutine loads an
 * embedded asset bundle, stores each model by id, primes it and registers one body class per suit.
 * Each body returns its stored model and attaches face, head-tracking, toon-frame and reaction
 * components. Those components run in LateUpdate in a fixed order: face at 250, rotation grants at
 * 275, toon frame at 400. Separate patches wrap the API's per-frame avatar update and insert
 * matching unlockable suit entries before the round starts.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ModelReplacement;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace JusticeSuit
{
    /// <summary>
    /// Runs after JusticeFace (250) and before JusticeToonFrame (400), so grants act on the face's
    /// eye pose and are finished before the gaze frame is read.
    /// </summary>
    [DefaultExecutionOrder(275)]
    public sealed class JusticeSourceRotationGrant : MonoBehaviour
    {
        /// <summary>
        /// One bone that copies how far its source has turned away from the source's rest rotation,
        /// scaled by Weight; both rest values are captured in Configure.
        /// </summary>
        [Serializable]
        public sealed class Grant
        {
            public Transform Bone;
            public Transform Source;
            /// <summary>
            /// Apply uses SlerpUnclamped, so 1 copies the full change, 0 keeps the bone at rest,
            /// and values above 1 or below 0 extrapolate; NaN or infinite weights are skipped.
            /// </summary>
            public float Weight = 1;
            public Quaternion RestRotation = Quaternion.identity;
            public Quaternion SourceRestRotation = Quaternion.identity;
        }

        public Grant[] grants = new Grant[0];

        /// <summary>
        /// Takes the current local rotations as rest, so it must be called while the rig is in its
        /// rest pose. Null input becomes an empty array, and grants with a missing transform keep
        /// their earlier rest values. The same array object is then handed to
        /// JusticeSecondaryMotion, if present, and applied once straight away.
        /// </summary>
        public void Configure(Grant[] source)
        {
            grants = source ?? new Grant[0];
            foreach (var grant in grants)
            {
                if (grant == null || !grant.Bone || !grant.Source)
                {
                    continue;
                }
                grant.RestRotation = grant.Bone.localRotation;
                grant.SourceRestRotation = grant.Source.localRotation;
            }
            GetComponent<JusticeSecondaryMotion>()?.ConfigureSourceRotationGrants(grants);
            Step();
        }

        /// <summary>
        /// Recomputes every bone from its stored rest each call, so repeated calls never build up
        /// drift. Example: source rest is identity and the source is now turned 40° about X with
        /// Weight 0.5. The delta is 40°, the slerp gives 20°, and the bone ends at rest times 20°
        /// about X.
        /// </summary>
        public static void Apply(Grant[] source)
        {
            if (source == null)
            {
                return;
            }
            foreach (var grant in source)
            {
                if (grant == null || !grant.Bone || !grant.Source || float.IsNaN(grant.Weight) || float.IsInfinity(grant.Weight))
                {
                    continue;
                }
                // The delta is taken in the source's local space relative to its rest and is then
                // applied on the right of the bone's rest, that is, in the bone's own local frame.
                var delta = Quaternion.Inverse(grant.SourceRestRotation) * grant.Source.localRotation;
                grant.Bone.localRotation = grant.RestRotation * Quaternion.SlerpUnclamped(Quaternion.identity, delta, grant.Weight);
            }
        }

        public void Step()
        {
            Apply(grants);
        }

        /// <summary>
        /// Reapplied every frame because the bone would otherwise keep whatever pose the other
        /// updaters left on it.
        /// </summary>
        void LateUpdate()
        {
            Step();
        }
    }

    /// <summary>
    /// Both dependencies are hard, so the loader will not start this plugin unless the
    /// ModelReplacement API and More_Suits are present.
    /// </summary>
    [BepInPlugin("GarneNex.hololive.English.Justice", "hololive English -Justice-", "1.0.8")]
    [BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Filled by Load under each entry of Ids and read by JusticeBody when a suit is applied.
        /// </summary>
        internal static readonly Dictionary<string, GameObject> Models = new Dictionary<string, GameObject>();

        /// <summary>
        /// Ids, Names and the types array in Load are matched by index. Names is also used for
        /// unlockable names and colour lookup in JusticeSuitAvailability, so all of them must keep
        /// the same order.
        /// </summary>
        internal static readonly string[] Ids = new[]
        {
            "ElizabethRoseBloodflame", "GigiMurin", "CeciliaImmergreen", "RaoraPanthera"
        };

        internal static readonly string[] Names = new[]
        {
            "Elizabeth Rose Bloodflame", "Gigi Murin", "Cecilia Immergreen", "Raora Panthera"
        };

        internal static ConfigEntry<bool> Eyes, Mouth, Blink, HeadTracking;
        internal static ConfigEntry<float> TalkingPlayersRange, EnemiesRange, ItemsRange, SpeechPauseHold;

        /// <summary>
        /// Limited to 1–60; JusticeFace multiplies raw voice amplitude by it before clamping to
        /// 0–1.
        /// </summary>
        internal static ConfigEntry<float> VoiceGain;
        internal static AssetBundle Bundle;
        internal static Stream Resource;
        private Harmony harmony;

        /// <summary>
        /// Settings are bound before any patch is installed or Load starts, so the static entries
        /// are set by the time patched methods or face components read them.
        /// </summary>
        void Awake()
        {
            GarneNexPerformance.Install(Config, Logger);
            Eyes = Config.Bind("Face", "EyeTracking", true, "Look toward the current attention target.");
            Mouth = Config.Bind("Face", "AudioReactiveMouth", true, "Move the mouth using player voice amplitude.");
            Blink = Config.Bind("Face", "Blinking", true, "Blink at natural randomized intervals.");
            HeadTracking = Config.Bind("Face", "HeadTracking", true,
                "Look toward nearby speaking players, enemies, and items.");
            VoiceGain = Config.Bind("Face", "VoiceGain", 18f,
                new ConfigDescription("Voice amplitude multiplier.",
                new AcceptableValueRange<float>(1f, 60f)));
            TalkingPlayersRange = Config.Bind("Attention", "TalkingPlayersRange", 8f);
            EnemiesRange = Config.Bind("Attention", "EnemiesRange", 6f);
            ItemsRange = Config.Bind("Attention", "ItemsRange", 3f);
            SpeechPauseHold = Config.Bind("Attention", "SpeechPauseHold", 1.2f);
            JusticeOutfitControl.Configure(Config);
            JusticeGigiContext.Configure(Config);
            harmony = new Harmony("GarneNex.hololive.English.Justice");
            MaskedAppearanceCompatibility.Install(harmony);
            JusticeSuitAvailability.Install(harmony);
            JusticeTrackingPatch.Install(harmony);
            JusticeFirstPersonPatch.Install(harmony);
            JusticeOutfitControl.Install(harmony);
            JusticeReactionControl.Install(harmony);
            JusticeLightingControl.Install(harmony);
            JusticeExpressionEvents.Install(harmony);
            StartCoroutine(Load());
        }

        /// <summary>
        /// Spreads loading over several frames and stops at the first failure, so suits after a
        /// missing model are never registered. For example, if GigiMurin is missing, only Elizabeth
        /// stays registered.
        /// </summary>
        System.Collections.IEnumerator Load()
        {
            Resource = typeof(Plugin).Assembly.GetManifestResourceStream("JusticeSuit.justicesuits");
            if (Resource == null)
            {
                Logger.LogError("Missing embedded Justice models. Reinstall JusticeSuit.dll.");
                yield break;
            }

            var modelsCache = new JusticeBundleCache();
            // Waits for the cache loader, which uses a folder named by the plugin GUID under the
            // loader's cache path, before Bundle is read.
            yield return modelsCache.Load(Resource, Path.Combine(BepInEx.Paths.CachePath, Info.Metadata.GUID));
            Bundle = modelsCache.Bundle;
            // The warning is logged only when the loader reports that it used its fallback and has
            // text to show.
            if (modelsCache.UsedFallback && !string.IsNullOrEmpty(modelsCache.Warning))
            {
                Logger.LogWarning(modelsCache.Warning);
            }
            if (!Bundle)
            {
                Logger.LogError("Justice asset bundle failed to load.");
                yield break;
            }

            // Body classes in the same order as Ids, so types[i] is registered under Names[i] for
            // model Ids[i].
            var types = new[] { typeof(Elizabeth), typeof(Gigi), typeof(Cecilia), typeof(Raora) };
            for (int i = 0; i < Ids.Length; i++)
            {
                var asset = Bundle.LoadAssetAsync<GameObject>("Justice_" + Ids[i]);
                yield return asset;
                var model = asset.asset as GameObject;
                if (!model)
                {
                    Logger.LogError("Missing model " + Ids[i]);
                    yield break;
                }
                // Stored before registration, so a body of this suit always finds its model in
                // LoadAssetsAndReturnModel.
                Models[Ids[i]] = model;
                yield return JusticeFirstPersonMesh.PrimeIncremental(model);
                ModelReplacementAPI.RegisterSuitModelReplacement(Names[i], types[i]);
                // Yields once more so each model's registration lands on its own frame.
                yield return null;
            }
            Logger.LogInfo("All four Justice suits loaded and registered.");
        }

        /// <summary>
        /// Ticks the shared static controllers once per frame in this fixed order.
        /// </summary>
        void Update()
        {
            JusticeGigiContext.Tick();
            JusticeOutfitControl.Tick();
            JusticeReactionControl.Tick();
            JusticeExpressionNetwork.Tick();
        }

        /// <summary>
        /// Releases static state held by the helper classes and empties the model table when the
        /// plugin object is destroyed.
        /// </summary>
        void OnDestroy()
        {
            GarneNexPerformance.Shutdown();
            JusticeOutfitControl.Clear();
            JusticeReactionControl.Clear();
            JusticeLightingControl.Clear();
            JusticeExpressionNetwork.Clear();
            JusticeReactionFace.Clear();
            JusticeGigiContext.Clear();
            JusticeFirstPersonMesh.Clear();
            JusticeRuntimeMembers.Clear();
            JusticeVoiceActivity.Clear();
            JusticeAttention.ClearSceneCache();
            JusticeSceneCache.Clear();
            Models.Clear();
        }
    }

    /// <summary>
    /// Shared base of the four suits. AssetId selects the model in Plugin.Models and is also passed
    /// as the character id to the reaction face.
    /// </summary>
    public abstract class JusticeBody : BodyReplacementBase
    {
        protected abstract string AssetId { get; }
        public string CharacterId { get { return AssetId; } }

        protected override GameObject LoadAssetsAndReturnModel()
        {
            // The dictionary indexer throws KeyNotFoundException for an id that was never stored.
            return Plugin.Models[AssetId];
        }

        /// <summary>
        /// Assumes the model has an Animator under it. The Animator is switched off here, while
        /// JusticeFace still uses it to look up eye and head bones.
        /// </summary>
        protected override void AddModelScripts()
        {
            GarneNexLod.Ensure(replacementModel, controller);
            NaturalEyeSockets.Ensure(replacementModel);
            var animator = replacementModel.GetComponentInChildren<Animator>();
            animator.enabled = false;
            var secondaryMotion = replacementModel.GetComponent<JusticeSecondaryMotion>();
            if (secondaryMotion)
            {
                // Only the replacement belonging to the locally owned player is forced visible;
                // other players get false.
                secondaryMotion.ForceVisible = controller && controller.IsOwner;
            }
            replacementModel.AddComponent<JusticeHeadTracking>().Player = controller;
            replacementModel.AddComponent<JusticeFace>().Player = controller;
            replacementModel.AddComponent<JusticeToonFrame>();
            replacementModel.AddComponent<JusticeReactionFace>().Initialize(this, controller, CharacterId);
        }
    }

    public class Elizabeth : JusticeBody
    {
        protected override string AssetId { get { return "ElizabethRoseBloodflame"; } }
    }

    public class Gigi : JusticeBody
    {
        protected override string AssetId { get { return "GigiMurin"; } }
    }

    public class Cecilia : JusticeBody
    {
        protected override string AssetId { get { return "CeciliaImmergreen"; } }
    }

    public class Raora : JusticeBody
    {
        protected override string AssetId { get { return "RaoraPanthera"; } }
    }

    /// <summary>
    /// Drives blink and speech blend shapes and rotates the eye bones from voice level, a timer and
    /// the attention direction.
    /// </summary>
    [DefaultExecutionOrder(250)]
    public class JusticeFace : MonoBehaviour
    {
        /// <summary>
        /// Only renderers with a "blink" shape are kept. indices[i] holds the indices of blink,
        /// speech_open and speech_round for faces[i], which are slots 0, 1 and 2 for Weight, with
        /// -1 where a shape is missing.
        /// </summary>
        SkinnedMeshRenderer[] faces;
        int[][] indices;
        JusticeHeadTracking tracking;
        Transform[] eyes;
        Quaternion[] bases;
        Transform head;
        Quaternion headFrame;
        /// <summary>
        /// blinkStart starts at -10 so no blink is under way at spawn; nextResolve starts at 0 so
        /// the voice is looked up on the first sample.
        /// </summary>
        float openness, x, y, nextBlink, nextResolve, blinkStart = -10;
        object voice;
        GarneNexFaceBudget faceBudget;
        float nextVoiceSample, cachedVoiceLevel;
        public GameNetcodeStuff.PlayerControllerB Player;
        internal static object Read(object o, string n) { return JusticeRuntimeMembers.Read(o, n); }

        /// <summary>
        /// headFrame is the offset from the head's world rotation to the model root's at start, so
        /// head.rotation * headFrame later gives a root-aligned frame that follows the head. The
        /// integer Random.Range excludes its maximum, so the first blink comes after 2, 3 or 4
        /// seconds.
        /// </summary>
        void Start()
        {
            faces = GetComponentsInChildren<SkinnedMeshRenderer>()
                .Where(r => r.sharedMesh && !JusticeInkOutline.IsInk(r) && r.sharedMesh.GetBlendShapeIndex("blink") >= 0).ToArray();
            indices = faces.Select(r => new[] {
                r.sharedMesh.GetBlendShapeIndex("blink"),
                r.sharedMesh.GetBlendShapeIndex("speech_open"),
                r.sharedMesh.GetBlendShapeIndex("speech_round")}).ToArray();
            tracking = GetComponent<JusticeHeadTracking>();
            var animator = GetComponentInChildren<Animator>();
            eyes = new[] { animator.GetBoneTransform(HumanBodyBones.LeftEye), animator.GetBoneTransform(HumanBodyBones.RightEye) };
            bases = eyes.Select(t => t ? t.localRotation : Quaternion.identity).ToArray();
            head = animator.GetBoneTransform(HumanBodyBones.Head);
            headFrame = Quaternion.Inverse(head.rotation) * transform.rotation;
            nextBlink = Time.time + UnityEngine.Random.Range(2, 5);
        }

        /// <summary>
        /// Writes one slot on every face that still exists and has that shape.
        /// </summary>
        void Weight(int slot, float value) { for (int i = 0; i < faces.Length; i++) if (faces[i] && indices[i][slot] >= 0) faces[i].SetBlendShapeWeight(indices[i][slot], value); }
        /// <summary>
        /// Tries the player's own voice-state fields first, then asks the voice module to find the
        /// player by name. A thrown exception leaves voice null until the next attempt, which comes
        /// at most once per second.
        /// </summary>
        void ResolveVoice()
        {
            voice = Read(Player, "voicePlayerState") ?? Read(Read(Player, "currentVoiceChatIngameSettings"), "_playerState");
            if (voice != null) return;
            var module = Read(StartOfRound.Instance, "voiceChatModule");
            if (module == null) return;
            var name = Player.IsOwner ? Read(module, "LocalPlayerName") as string : Read(Player, "voicePlayerName") as string;
            if (!string.IsNullOrEmpty(name))
            {
                try { voice = JusticeRuntimeMembers.CallString(module, "FindPlayer", name); }
                catch { voice = null; }
            }
        }

        void LateUpdate()
        {
            if (!Player || faces == null) return;
            float dt = Time.deltaTime;
            bool visible;
            // When the budget declines this frame but reports the face as visible, all three
            // shapes are zeroed and the eyes return to their rest rotations.
            if (!faceBudget.Begin(this, ref dt, out visible))
            {
                if (visible) { Weight(0, 0); Weight(1, 0); Weight(2, 0);
                    if (eyes != null) for (int i = 0; i < eyes.Length; i++) if (eyes[i]) eyes[i].localRotation = bases[i]; }
                return;
            }

            float target = 0;
            if (Plugin.Mouth.Value && !Player.isPlayerDead)
            {
                // Voice is sampled at 15 Hz and the cached level is reused in between. Example:
                // amplitude 0.03 with gain 18 gives 0.54, while 0.08 gives 1.44, which is clamped
                // to 1.
                if (Time.unscaledTime >= nextVoiceSample)
                {
                    nextVoiceSample = Time.unscaledTime + (1f / 15f);
                    if (Time.unscaledTime >= nextResolve)
                    {
                        nextResolve = Time.unscaledTime + 1f;
                        ResolveVoice();
                    }
                    bool speaking;
                    float amplitude;
                    if (JusticeRuntimeMembers.TryRead(voice, "IsSpeaking", out speaking) && speaking
                        && JusticeRuntimeMembers.TryRead(voice, "Amplitude", out amplitude)
                        && !float.IsNaN(amplitude) && !float.IsInfinity(amplitude))
                    {
                        target = Mathf.Clamp01(amplitude * Plugin.VoiceGain.Value);
                    }
                    cachedVoiceLevel = target;
                }
                target = cachedVoiceLevel;
            }
            // Frame-rate independent easing: it opens at rate 24 and closes at rate 12, with dt
            // capped at 0.1. At 60 fps an opening mouth covers 1 - e^-0.4 ≈ 33% of the gap per
            // frame.
            openness = Mathf.Lerp(openness, target, 1 - Mathf.Exp(-Mathf.Min(dt, 0.1f) * (target > openness ? 24 : 12)));
            // speech_open runs from 0 to 85. speech_round is 0 when closed or fully open and peaks
            // at openness 0.5 with 0.25 × 30 = 7.5.
            Weight(1, openness * 85);
            Weight(2, openness * (1 - openness) * 30);

            // Blinks every 2.5–6 s and each lasts 0.18 s. The weight follows a half sine, so at p
            // = 0.09 it reaches 100.
            if (Time.time >= nextBlink) { blinkStart = Time.time; nextBlink = Time.time + UnityEngine.Random.Range(2.5f, 6); }
            float p = Time.time - blinkStart;
            Weight(0, Plugin.Blink.Value && !Player.isPlayerDead && p >= 0 && p < 0.18f ? Mathf.Sin(p / 0.18f * Mathf.PI) * 100 : 0);

            float targetX = 0, targetY = 0;
            // Offsets are computed only when tracking has a target or the reaction face supplies a
            // direction; otherwise the target stays (0,0) and the eyes ease back to centre.
            if (Plugin.Eyes.Value && !Player.isPlayerDead)
            {
                Vector3 direction;
                bool reaction = tracking && tracking.HasAttentionTarget;
                if (reaction)
                {
                    direction = tracking.AttentionDirection;
                }
                else
                {
                    // Keep gaze on the same smooth, logically stabilized frame as the head.
                    direction = head.rotation * headFrame * Vector3.forward;
                }
                JusticeReactionFace reactionFace;
                if (JusticeReactionFace.Players.TryGetValue(Player, out reactionFace) && reactionFace)
                {
                    reaction |= reactionFace.EyeDirection(head.position, direction, out direction);
                }
                if (reaction)
                {
                    // The direction is turned into the local space of the look frame, which is the
                    // tracker's if ready and the head frame otherwise, before
                    // NaturalEyeMath.Target maps it to 2D offsets.
                    var local = NaturalEyeMath.Target(Quaternion.Inverse(tracking && tracking.Ready
                        ? Quaternion.LookRotation(tracking.LookForward, tracking.LookUp)
                        : head.rotation * headFrame) * direction);
                    targetX = local.x;
                    targetY = local.y;
                }
            }
            // Smoothing and eye placement run even when eye tracking is off or the player is dead,
            // so the eyes drift back to centre instead of freezing.
            var gaze = NaturalEyeMath.Smooth(new Vector2(x, y), new Vector2(targetX, targetY), dt);
            x = gaze.x;
            y = gaze.y;
            var looking = tracking && tracking.Ready
                ? Quaternion.LookRotation(tracking.LookForward, tracking.LookUp)
                : head.rotation * headFrame;
            for (int i = 0; i < eyes.Length; i++) if (eyes[i])
                NaturalEyeMath.Apply(eyes[i], bases[i], looking * Vector3.forward, looking * Vector3.up, new Vector2(x, y));
        }
    }

    /// <summary>
    /// Wraps the API's per-frame UpdateModel; if that method cannot be found, nothing is patched.
    /// </summary>
    public static class JusticeTrackingPatch
    {
        public static void Install(Harmony harmony)
        {
            var update = AccessTools.Method(typeof(ModelReplacement.AvatarBodyUpdater.AvatarUpdater), "UpdateModel");
            if (update != null)
            {
                harmony.Patch(update,
                    prefix: new HarmonyMethod(typeof(JusticeTrackingPatch), "Before"),
                    postfix: new HarmonyMethod(typeof(JusticeTrackingPatch), "After"));
            }
        }
        /// <summary>
        /// Harmony fills ___replacement from the patched instance's field of that name. Only
        /// objects whose name starts with "Justice_", the prefix Load uses for asset names, are
        /// handled.
        /// </summary>
        internal static void Before(GameObject ___replacement)
        {
            if (!___replacement || !___replacement.name.StartsWith("Justice_", StringComparison.Ordinal)) return;
            var secondaryMotion = ___replacement.GetComponent<JusticeSecondaryMotion>();
            if (secondaryMotion) secondaryMotion.PrepareForAvatarPose();
            var tr = ___replacement.GetComponent<JusticeHeadTracking>();
            if (tr) tr.PrepareForAvatarPose();
        }
        /// <summary>
        /// Feet, then hands, are aligned against the player's renderer after the avatar pose is
        /// written, and head tracking steps last so it works on the aligned pose. Alignment
        /// components are added on first use.
        /// </summary>
        static void After(GameObject ___replacement, SkinnedMeshRenderer ___playerModelRenderer)
        {
            if (!___replacement || !___replacement.name.StartsWith("Justice_", StringComparison.Ordinal)) return;
            var feet = ___replacement.GetComponent<JusticeFootAlignment>() ?? ___replacement.AddComponent<JusticeFootAlignment>();
            feet.Align(___playerModelRenderer);
            var hands = ___replacement.GetComponent<JusticeHandAlignment>() ?? ___replacement.AddComponent<JusticeHandAlignment>();
            hands.Align(___playerModelRenderer);
            var tracking = ___replacement.GetComponent<JusticeHeadTracking>();
            if (tracking) tracking.Step();
        }
    }

    // Add the four visual suits to the game's unlockable list only if the list
    // has no entry for them already.
    public static class JusticeSuitAvailability
    {
        /// <summary>
        /// A missing StartOfRound.Start throws, which aborts the plugin's Awake before later
        /// patches and loading.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            var start = AccessTools.Method(typeof(StartOfRound), "Start");
            if (start == null) throw new MissingMethodException(typeof(StartOfRound).FullName, "Start");
            // Run after More_Suits and before suit menus that read the list.
            harmony.Patch(start, prefix: new HarmonyMethod(typeof(JusticeSuitAvailability), nameof(BeforeStart))
            {
                priority = Priority.Low,
                after = new[] { "x753.More_Suits" },
                before = new[] { "com.github.darmuh.suitsTerminal", "darmuh.suitsTerminal", "TooManySuits" }
            });
        }
        /// <summary>
        /// Any failure is logged and swallowed so StartOfRound.Start still runs.
        /// </summary>
        static void BeforeStart(StartOfRound __instance)
        {
            try
            {
                int added = Ensure(__instance.unlockablesList.unlockables);
                Debug.Log("[hololive English -Justice-] Suit list ready: all four Justice suits available; added " + added + " missing entries.");
            }
            catch (Exception exception)
            {
                Debug.LogError("[hololive English -Justice-] Could not add suits to the game list: " + exception);
            }
        }

        /// <summary>
        /// Returns how many suits were added, and 0 when every name already exists under a
        /// case-insensitive match. Throws if the list is null or holds no usable template. Entries
        /// of type 753 are replaced first, one per missing suit, and the rest are appended.
        /// Example: two missing and one type-753 entry means one replacement and one append.
        /// </summary>
        public static int Ensure(List<UnlockableItem> suits)
        {
            if (suits == null)
            {
                throw new ArgumentNullException("suits");
            }

            string[] missing = Plugin.Names
                .Where(name => !suits.Any(suit => suit != null && string.Equals(suit.unlockableName, name, StringComparison.OrdinalIgnoreCase)))
                .ToArray();

            if (missing.Length == 0)
            {
                return 0;
            }

            // Copy an ordinary, already-usable suit entry from the current list; do not
            // rely on loaded scene instances or on MoreSuits' internal scriptable-object
            // layout.
            UnlockableItem template = suits.FirstOrDefault(suit =>
                suit != null && suit.suitMaterial != null && suit.alreadyUnlocked && suit.unlockableType != 753);

            if (template == null)
            {
                throw new InvalidOperationException("The default unlocked suit material is unavailable.");
            }

            // The template is serialized once, and each new suit is read back from this JSON so it
            // is a separate object.
            string templateJson = JsonUtility.ToJson(template);

            // Each suit gets a small solid-colour texture on a copy of the template material.
            Color32[] suitColours =
            {
                new Color32(179, 46, 57, 255),   // Elizabeth
                new Color32(238, 158, 75, 255),  // Gigi
                new Color32(84, 153, 102, 255),  // Cecilia
                new Color32(232, 119, 151, 255)  // Raora
            };
            foreach (string name in missing)
            {
                // Deserializing a new object creates independent containers for any
                // fields added by MoreSuits while preserving all original settings.
                var suit = JsonUtility.FromJson<UnlockableItem>(templateJson);
                // The colour is found by the name's position in Plugin.Names, so suitColours must
                // follow the same order.
                var colourIndex = Array.IndexOf(Plugin.Names, name);
                Color texColor = suitColours[colourIndex];
                // A 2×2 texture filled with one colour; making it no longer readable frees its
                // CPU-side copy after upload.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                tex.name = name + " suit texture";
                tex.SetPixels(new[] { texColor, texColor, texColor, texColor });
                tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                // A new Material copied from the template's, so changing the texture leaves the
                // template suit untouched.
                suit.suitMaterial = new Material(template.suitMaterial) { name = name + " suit material", mainTexture = tex };
                suit.unlockableName = name;
                suit.alreadyUnlocked = true;
                suit.hasBeenUnlockedByPlayer = true;
                // Do not copy the template's placement data.
                suit.hasBeenMoved = false;
                suit.placedPosition = Vector3.zero;
                suit.placedRotation = Vector3.zero;

                // Searched again on each pass, so once one placeholder is replaced the next pass
                // finds another or appends.
                int placeholderIndex = suits.FindIndex(item => item != null && item.unlockableType == 753);
                if (placeholderIndex >= 0)
                {
                    suits[placeholderIndex] = suit;
                }
                else
                {
                    suits.Add(suit);
                }
            }
            return missing.Length;
        }
    }

    /// <summary>
    /// Runs after JusticeFace (250) and the rotation grants (275), so the gaze transform already
    /// has this frame's final pose when its forward is sent to the shader.
    /// </summary>
    [DefaultExecutionOrder(400)]
    public class JusticeToonFrame : MonoBehaviour
    {
        static readonly int Forward = Shader.PropertyToID("_GflFaceForward");
        Transform gaze;
        SkinnedMeshRenderer[] renderers;
        MaterialPropertyBlock block;
        /// <summary>
        /// Lazy and run only once, since block is set last; inactive children are included in both
        /// searches.
        /// </summary>
        public void Initialize()
        {
            if (block != null) return;
            gaze = GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name == "JusticeGazeFrame");
            renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r.sharedMesh != null && !JusticeInkOutline.IsInk(r)).ToArray();
            block = new MaterialPropertyBlock();
        }

        public void Step()
        {
            Initialize();
            // Without a "JusticeGazeFrame" transform, nothing is written.
            if (!gaze) return;
            var forward = gaze.forward;
            var value = new Vector4(forward.x, forward.y, forward.z, 0);
            foreach (var r in renderers)
            {
                // Reading the existing block first keeps other per-renderer properties; only the
                // face-forward vector is overwritten.
                r.GetPropertyBlock(block);
                block.SetVector(Forward, value);
                r.SetPropertyBlock(block);
            }
            // The same vector also goes to JusticeOutfitState when the model has one.
            GetComponent<JusticeOutfitState>()?.ApplyFaceForward(value);
        }

        void LateUpdate()
        {
            Step();
        }
    }
}
