/*
 * Turns a character's neck and head toward where a player faces or toward an attention target,
 * layered over the animated pose each frame. Step, run from LateUpdate, picks the direction and
 * calls StepFromDirection. StepFromDirection first undoes its own previous offset, then smooths
 * yaw, pitch and a fade weight once per frame token, and finally rotates neck and head by a capped
 * correction. The written rotations are remembered, so the next restore reverts only bones the
 * animation has not overwritten since.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace JusticeSuit
{
    [DefaultExecutionOrder(200)]
    public class JusticeHeadTracking : MonoBehaviour
    {
        public const float MaximumYaw = 50, MaximumUpPitch = 35, MaximumDownPitch = 45, MaximumCorrection = 55, NeckShare = .30f;
        public bool TrackingEnabled = true;
        public bool HasAttentionTarget { get; private set; }
        public Vector3 AttentionDirection { get; private set; }
        private readonly JusticeAttention attention = new JusticeAttention();
        public Quaternion? WorldAimFrame;
        private bool initializationAttempted;
        private GarneNexLod performanceLod;
        private bool performanceResolved;
        public PlayerControllerB Player;
        private int previousFrame = int.MinValue;
        private Transform neck, head;
        /// <summary>
        /// headToLook maps the head bone to the gaze frame; the Base values are the pose before the
        /// offset, and the Applied values are what was written.
        /// </summary>
        private Quaternion headToLook, neckBase, headBase, neckApplied, headApplied;
        private Quaternion neutralNeck, neutralHead;
        private bool ready, applied;
        private float yaw, pitch, aimWeight;
        public float CurrentYaw => yaw;
        public float CurrentPitch => pitch;
        public float LastCorrectionAngle { get; private set; }
        public bool Ready => ready;
        public Vector3 LookForward => ready ? head.rotation * headToLook * Vector3.forward : transform.forward;
        public Vector3 LookUp => ready ? head.rotation * headToLook * Vector3.up : transform.up;

        private void Awake() => Initialize();

        private void Initialize()
        {
            if (ready || initializationAttempted) return;
            initializationAttempted = true;
            var bones = GetComponentsInChildren<Transform>(true);
            var animator = GetComponentInChildren<Animator>();
            neck = animator && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Neck) : null;
            head = animator && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
            if (!neck) neck = bones.FirstOrDefault(t => t.name == "DEF-spine.005");
            if (!head) head = bones.FirstOrDefault(t => t.name == "DEF-spine.006");
            // The head must sit below the neck, since the head's 70% turn stacks on the 30% it
            // inherits from the neck.
            ready = neck && head && head.IsChildOf(neck);
            if (!ready) return;
            var frame = bones.FirstOrDefault(t => t.name == "JusticeGazeFrame");
            // Taken once at initialization; without a JusticeGazeFrame, LookForward is world
            // forward turned by however far the head has rotated since then.
            headToLook = Quaternion.Inverse(head.rotation) * (frame ? frame.rotation : Quaternion.identity);
            neckBase = neutralNeck = neck.localRotation;
            headBase = neutralHead = head.localRotation;
        }

        private static bool Finite(float value) => !(float.IsNaN(value) || float.IsInfinity(value));
        private static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);
        private static bool SameRotation(Quaternion a, Quaternion b)
        {
            // q and -q are the same rotation, so b is flipped onto a's side before the squared
            // difference is compared.
            var sign = Quaternion.Dot(a, b) < 0 ? -1 : 1;
            var x = a.x - sign * b.x;
            var y = a.y - sign * b.y;
            var z = a.z - sign * b.z;
            var w = a.w - sign * b.w;
            return x * x + y * y + z * z + w * w < 1e-9f;
        }

        private void RestoreAppliedPose()
        {
            if (!ready || !applied) return;
            // A bone is reverted only if it still holds the value written last step; if animation
            // has set it since, that newer pose stays.
            if (SameRotation(neck.localRotation, neckApplied)) neck.localRotation = neckBase;
            if (SameRotation(head.localRotation, headApplied)) head.localRotation = headBase;
            applied = false;
        }

        public void PrepareForAvatarPose() => RestoreAppliedPose();

        public void StepFromDirection(Vector3 direction, float deltaTime, int frameToken, bool tracking = true)
        {
            Initialize();
            if (!ready) return;
            RestoreAppliedPose();
            // Bases are reread after restoring, so this frame's animated pose is the one the
            // offset is layered on.
            neckBase = neck.localRotation;
            headBase = head.localRotation;
            var shouldAim = tracking && TrackingEnabled && Finite(direction) && direction.sqrMagnitude > 1e-8f;
            var frame = WorldAimFrame ?? transform.rotation;
            // Smoothing runs once per frame token, so repeated calls in one frame reapply the same
            // angles instead of converging faster.
            if (previousFrame != frameToken)
            {
                previousFrame = frameToken;
                // With no aim, the targets keep the current angles, so the head holds its yaw and
                // pitch while aimWeight fades out.
                var targetYaw = yaw; var targetPitch = pitch;
                if (shouldAim)
                {
                    // Targets are measured in the aim frame, with yaw clamped to ±50° and pitch
                    // from 45° down to 35° up.
                    var local = Quaternion.Inverse(frame) * direction.normalized;
                    targetYaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -MaximumYaw, MaximumYaw);
                    targetPitch = Mathf.Clamp(Mathf.Atan2(local.y, Mathf.Sqrt(local.x * local.x + local.z * local.z)) * Mathf.Rad2Deg,
                        -MaximumDownPitch, MaximumUpPitch);
                }
                // Framerate-independent easing at rate 10: a 0.016 s frame gives a blend of about
                // 0.148, and capping delta at 0.1 s keeps the blend at or below about 0.632.
                var blend = 1 - Mathf.Exp(-Mathf.Clamp(deltaTime, 0, .1f) * 10);
                yaw = Mathf.Lerp(yaw, targetYaw, blend);
                pitch = Mathf.Lerp(pitch, targetPitch, blend);
                aimWeight = Mathf.Lerp(aimWeight, shouldAim ? 1 : 0, blend);
            }
            LastCorrectionAngle = 0;
            if (!TrackingEnabled || aimWeight < 1e-6f) return;
            // Pitch is negated because a positive turn about Unity's x axis tilts forward
            // downward.
            var desired = frame * Quaternion.Euler(-pitch, yaw, 0) * Vector3.forward;
            var correction = Quaternion.FromToRotation(LookForward, desired);
            // The correction is capped at 55° and then scaled by aimWeight before being split
            // between the bones.
            correction = Quaternion.RotateTowards(Quaternion.identity, correction, MaximumCorrection);
            correction = Quaternion.Slerp(Quaternion.identity, correction, aimWeight);
            LastCorrectionAngle = Quaternion.Angle(Quaternion.identity, correction);
            // Both slerps share one axis, so the neck's 30% plus the head's own 70% on top of the
            // inherited neck turn add up to the full correction.
            neck.rotation = Quaternion.Slerp(Quaternion.identity, correction, NeckShare) * neck.rotation;
            head.rotation = Quaternion.Slerp(Quaternion.identity, correction, .7f) * head.rotation;
            neckApplied = neck.localRotation;
            headApplied = head.localRotation;
            applied = true;
        }
        public void Step()
        {
            if (!performanceResolved)
            {
                performanceLod = GetComponent<GarneNexLod>();
                performanceResolved = true;
            }

            // When GarneNexLod on this object reports tier 2, the aim is cleared and the step is
            // skipped.
            if (performanceLod && performanceLod.Tier == 2)
            {
                ResetAim();
                return;
            }

            TrackingEnabled = Plugin.HeadTracking.Value;
            var hasTarget = Player && TrackingEnabled && !Player.isPlayerDead && Player.isPlayerControlled;
            Initialize();
            WorldAimFrame = Player ? Player.transform.rotation : null;
            // The default direction is the player's forward, or this object's forward when no
            // player is set.
            var direction = (WorldAimFrame ?? transform.rotation) * Vector3.forward;
            var resolved = direction;
            // If Resolve is skipped, resolved keeps the default direction; without a target,
            // StepFromDirection is told not to track, so aimWeight eases to zero.
            HasAttentionTarget = hasTarget && ready && attention.Resolve(
                Player,
                transform,
                head.position,
                direction,
                Time.unscaledTime,
                out resolved);
            AttentionDirection = resolved;
            if (!hasTarget)
            {
                // Attention state is cleared whenever the player is missing, dead or not
                // controlled, or tracking is off.
                attention.Reset();
            }
            StepFromDirection(resolved, Time.deltaTime, Time.frameCount, HasAttentionTarget);
        }

        public void PrepareNeutralTrackingPose()
        {
            Initialize();
            if (!ready) return;
            RestoreAppliedPose();
            // The neutral rotations are the local pose captured at initialization.
            neck.localRotation = neutralNeck;
            head.localRotation = neutralHead;
        }

        private void LateUpdate()
        {
            Step();
        }

        public void ResetAim()
        {
            RestoreAppliedPose();
            yaw = pitch = aimWeight = 0;
            // Clearing the token makes the next StepFromDirection smooth even if it reuses the
            // current frame number.
            previousFrame = int.MinValue;
            LastCorrectionAngle = 0;
            HasAttentionTarget = false;
            attention.Reset();
        }

        private void OnDisable() => ResetAim();
    }
}
