/*
 * Drives a flame's point light, its flame material and nearby receiver materials from one shared
 * clock each frame. Step evaluates a FlameFrame: a flicker while alive, and a fading, fluttering
 * burn-out after SetLifeState marks death. It then writes emission and opacity to the flame
 * renderer's slot, the light position and range to every receiver material, and the scaled
 * intensity to the Light. Intensity goes through the HDRP additional-data setter when reflection
 * finds one, and through Light.intensity otherwise.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace JusticeSuit
{
    [DefaultExecutionOrder(470)]
    public sealed class JusticeFlameLight : MonoBehaviour
    {
        /// <summary>
        /// Per-frame output. LightGain scales the light, EmissionGain and Opacity go to the flame
        /// material, and LifeGain is the remaining life fraction; all are zero once the flame is
        /// out.
        /// </summary>
        public struct FlameFrame
        {
            public float LightGain;
            public float EmissionGain;
            public float Opacity;
            public float LifeGain;
        }

        private static readonly int EmissionGainID = Shader.PropertyToID("_JusticeFlameEmissionGain");
        private static readonly int OpacityID = Shader.PropertyToID("_JusticeFlameOpacity");
        private static readonly int ReceiverID = Shader.PropertyToID("_JusticeChestLightPositionWS");

        public Light target;
        public Renderer[] receivers = new Renderer[0];
        public Renderer flameRenderer;
        public int materialSlot;
        public float baseIntensity = 10f;
        public float worldRange = 0.2f;
        public float flickerAmplitude = 0.35f;
        public float deathDuration = 2f;
        /// <summary>
        /// LightGain of the last Step; it is 1 before the first Step.
        /// </summary>
        public float CurrentMultiplier { get; private set; } = 1f;
        public FlameFrame CurrentFrame { get; private set; }

        private bool alive = true;
        /// <summary>
        /// Stays -1 while alive; otherwise holds the clock time at which death began.
        /// </summary>
        private double deathStartedAt = -1d;
        private Light boundTarget;
        private Component hdData;
        private Action<float> setHDRPIntensity;
        /// <summary>
        /// Light.intensity captured when a target is bound. The legacy path scales this stored
        /// value rather than the current intensity, so the multiplier does not compound across
        /// frames.
        /// </summary>
        private float legacyBaseIntensity;
        private MaterialPropertyBlock block;
        /// <summary>
        /// Static scratch block shared by every caller of the three-argument ApplyReceiver.
        /// </summary>
        private static MaterialPropertyBlock receiverBlock;
        private Renderer[] boundReceivers;
        /// <summary>
        /// Material count per receiver, cached for the array instance held in boundReceivers.
        /// </summary>
        private int[] receiverSlots;
        private readonly List<Material> receiverMaterials = new List<Material>();

        public bool IsAlive => alive;
        public double DeathStartedAt => deathStartedAt;
        public bool UsesHDRPIntensity => hdData != null && setHDRPIntensity != null;
        /// <summary>
        /// Packs the world position with the light range in w, clamped to 0.01–0.2 like the Light
        /// range in Step; zero when there is no target.
        /// </summary>
        public Vector4 ReceiverPosition
        {
            get
            {
                if (target == null) return Vector4.zero;
                Vector3 p = target.transform.position;
                return new Vector4(p.x, p.y, p.z, Mathf.Clamp(worldRange, 0.01f, 0.2f));
            }
        }

        /// <summary>
        /// Uses server time while the NetworkManager is listening, so every peer evaluates the same
        /// flicker and fade phase; local time otherwise.
        /// </summary>
        public static double Clock
        {
            get
            {
                NetworkManager manager = NetworkManager.Singleton;
                return manager != null && manager.IsListening ? manager.ServerTime.Time : Time.timeAsDouble;
            }
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// Runs only when target changes. Finds HDRP's additional light data by type name and binds
        /// its public float intensity setter as a delegate, so no compile-time HDRP reference is
        /// needed. Only the first matching component is tried, and any failure leaves the legacy
        /// path in use.
        /// </summary>
        private void Bind()
        {
            if (boundTarget == target) return;
            boundTarget = target;
            hdData = null;
            setHDRPIntensity = null;
            if (target == null) return;
            legacyBaseIntensity = target.intensity;
            Component[] components = target.GetComponents<Component>();
            for (int i = 0; i < components.Length; i++)
            {
                Component c = components[i];
                if (c == null || c.GetType().FullName != "UnityEngine.Rendering.HighDefinition.HDAdditionalLightData") continue;
                PropertyInfo p = c.GetType().GetProperty("intensity", BindingFlags.Instance | BindingFlags.Public);
                if (p == null || p.PropertyType != typeof(float) || p.GetSetMethod() == null) continue;
                try
                {
                    setHDRPIntensity = (Action<float>)Delegate.CreateDelegate(typeof(Action<float>), c, p.GetSetMethod());
                    hdData = c;
                }
                catch
                {
                    setHDRPIntensity = null;
                    hdData = null;
                }
                break;
            }
        }

        /// <summary>
        /// Float overload of the living flicker; the time is widened to double.
        /// </summary>
        public static float Flicker(float time, float amplitude)
        {
            return LivingFlicker(time, amplitude);
        }

        /// <summary>
        /// Time wraps every 360 seconds to keep float precision, and 360 is a whole number of
        /// cycles for each frequency, so the wrap causes no jump. With one cycle per second of
        /// angle, the sines run at 2.1, 7.3, 11.1 and 29.4 Hz. Their weights sum to 1, so the
        /// result stays within 1 ± amplitude, with amplitude clamped to 0–0.5; the default 0.35
        /// gives 0.65 to 1.35.
        /// </summary>
        private static float LivingFlicker(double time, float amplitude)
        {
            const double period = 360d;
            float angle = (float)(time % period) * Mathf.PI * 2f;
            return 1f + Mathf.Clamp(amplitude, 0f, .5f) *
                (.40f * Mathf.Sin(angle * 2.1f) + .30f * Mathf.Sin(angle * 7.3f + 1.7f) +
                 .20f * Mathf.Sin(angle * 11.1f + .3f) + .10f * Mathf.Sin(angle * 29.4f + 2.3f));
        }

        /// <summary>
        /// Ignores calls that do not change the state or carry a non-finite time. Dying records the
        /// transition time as the start of the fade, and reviving clears it.
        /// </summary>
        public void SetLifeState(bool living, double transitionTime)
        {
            if (!Finite(transitionTime) || living == alive) return;
            alive = living;
            deathStartedAt = living ? -1d : transitionTime;
        }

        /// <summary>
        /// Alive: every gain follows the flicker at full opacity. Dead: t is elapsed time over
        /// deathDuration (at least 0.1 s), and from t = 1 on the frame is all zeros. Life falls as
        /// (1 − t)^1.65; with the default 2 s, one second in gives t = 0.5 and life ≈ 0.32. A
        /// flutter held between 0.025 and 1 eases in over the first 15% of the fade, and opacity
        /// takes its square root so opacity dips less than the light.
        /// </summary>
        public FlameFrame Evaluate(double time)
        {
            if (!Finite(time)) return default(FlameFrame);
            float source = LivingFlicker(time, flickerAmplitude);
            if (alive) return new FlameFrame { LightGain = source, EmissionGain = source, Opacity = 1f, LifeGain = 1f };
            // Times before the death stamp count as zero elapsed, for example when the clock reads
            // slightly behind the time passed to SetLifeState.
            double elapsed = Math.Max(0d, time - deathStartedAt);
            float t = (float)(elapsed / Math.Max(.1d, deathDuration));
            if (t >= 1f) return default(FlameFrame);
            float angle = (float)(elapsed % 360d) * Mathf.PI * 2f;
            float extinction = .55f * Mathf.Sin(angle * 7.1f) + .30f * Mathf.Sin(angle * 13.7f + 1.3f) +
                               .15f * Mathf.Sin(angle * 31.4f + .7f);
            float flutter = Mathf.SmoothStep(.025f, 1f, Mathf.Clamp01(.5f + .5f * extinction));
            flutter = Mathf.Lerp(1f, flutter, Mathf.SmoothStep(0f, 1f, t / .15f));
            float life = Mathf.Pow(Mathf.Max(0f, 1f - t), 1.65f);
            float gain = source * life * flutter;
            return new FlameFrame { LightGain = gain, EmissionGain = gain, Opacity = life * Mathf.Sqrt(flutter),
                LifeGain = life };
        }

        /// <summary>
        /// Reads the slot's current block before writing, so other properties already set on that
        /// slot survive.
        /// </summary>
        public void ApplyTo(Renderer renderer, int slot, double time)
        {
            if (renderer == null || slot < 0 || !Finite(time)) return;
            if (block == null) block = new MaterialPropertyBlock();
            FlameFrame frame = Evaluate(time);
            renderer.GetPropertyBlock(block, slot);
            block.SetFloat(EmissionGainID, frame.EmissionGain);
            block.SetFloat(OpacityID, frame.Opacity);
            renderer.SetPropertyBlock(block, slot);
            // A billboard on the same renderer, if any, is refreshed after the material values
            // change.
            renderer.GetComponent<JusticeSourceBillboard>()?.RefreshSpherical();
        }

        public static void ApplyReceiver(Renderer renderer, int slot, Vector4 positionWSRange)
        {
            if (receiverBlock == null) receiverBlock = new MaterialPropertyBlock();
            ApplyReceiver(renderer, slot, positionWSRange, receiverBlock);
        }

        public static void ApplyReceiver(Renderer renderer, int slot, Vector4 positionWSRange,
            MaterialPropertyBlock scratch)
        {
            // Writes the receiver vector into one slot's block and keeps that slot's other
            // properties. A null renderer, a null scratch block or a negative slot does nothing.
            if (renderer == null || slot < 0 || scratch == null) return;
            renderer.GetPropertyBlock(scratch, slot);
            scratch.SetVector(ReceiverID, positionWSRange);
            renderer.SetPropertyBlock(scratch, slot);
        }

        private void ApplySourceReceivers()
        {
            // Slot counts are rebuilt only when a different array is assigned to receivers
            // (reference comparison). Changing a receiver's materials without reassigning the
            // array keeps the old count.
            if (boundReceivers != receivers || receiverSlots == null)
            {
                boundReceivers = receivers;
                receiverSlots = new int[receivers == null ? 0 : receivers.Length];
                for (int receiver = 0; receiver < receiverSlots.Length; receiver++)
                {
                    if (receivers[receiver] == null) continue;
                    receiverMaterials.Clear();
                    receivers[receiver].GetSharedMaterials(receiverMaterials);
                    receiverSlots[receiver] = receiverMaterials.Count;
                }
            }
            if (block == null) block = new MaterialPropertyBlock();
            Vector4 position = ReceiverPosition;
            // Each call writes the current position to every material slot of every non-null
            // receiver.
            for (int receiver = 0; receiver < receiverSlots.Length; receiver++)
            {
                if (boundReceivers[receiver] == null) continue;
                for (int materialSlot = 0; materialSlot < receiverSlots[receiver]; materialSlot++)
                    ApplyReceiver(boundReceivers[receiver], materialSlot, position, block);
            }
        }

        public void Step(double time)
        {
            if (!Finite(time)) return;
            // Bind runs first so that a newly assigned target has its base intensity and HDRP
            // setter ready before the intensity is written.
            Bind();
            CurrentFrame = Evaluate(time);
            CurrentMultiplier = CurrentFrame.LightGain;
            if (flameRenderer != null) ApplyTo(flameRenderer, materialSlot, time);
            ApplySourceReceivers();
            if (target == null) return;
            // Uses the same 0.01–0.2 clamp as ReceiverPosition.w, so the light and the receiver
            // shaders agree on the range.
            target.range = Mathf.Clamp(worldRange, .01f, .2f);
            // The light turns off once the multiplier reaches 0, for example after the death fade,
            // or when this component is disabled or its object is inactive.
            target.enabled = enabled && gameObject.activeInHierarchy && CurrentMultiplier > 0f;
            // The HDRP path scales the baseIntensity field and the legacy path scales the captured
            // Light.intensity; negative bases become 0.
            if (UsesHDRPIntensity) setHDRPIntensity(Mathf.Max(0f, baseIntensity) * CurrentMultiplier);
            else target.intensity = Mathf.Max(0f, legacyBaseIntensity) * CurrentMultiplier;
        }

        /// <summary>
        /// Stepping on enable sets the light and materials right away instead of waiting for
        /// LateUpdate.
        /// </summary>
        private void OnEnable() { Step(Clock); }
        private void LateUpdate() { Step(Clock); }
        /// <summary>
        /// Only the light is switched off; the material blocks keep their last values.
        /// </summary>
        private void OnDisable() { if (target != null) target.enabled = false; }
    }
}
