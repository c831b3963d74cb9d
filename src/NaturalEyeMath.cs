/*
 * Converts a look-frame direction into clamped eye angles, eases current angles toward them, and
 * turns an eye bone from its rest rotation by them; NaturalEyeSockets.Aim calls Apply for each
 * eye.
 */
using UnityEngine;

namespace JusticeSuit
{
    // Eye angles in degrees: x is yaw (right positive), y is pitch (up positive), both in the look frame.
    public static class NaturalEyeMath
    {
        public const float MaximumYaw = 30, MaximumUpPitch = 20, MaximumDownPitch = 25, Speed = 18;

        public static Vector2 Target(Vector3 direction)
        {
            // A zero, NaN or infinite direction gives straight ahead.
            if (direction.sqrMagnitude < 1e-8f || float.IsNaN(direction.sqrMagnitude) || float.IsInfinity(direction.sqrMagnitude)) return Vector2.zero;
            float yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Atan2(direction.y, Mathf.Sqrt(direction.x * direction.x + direction.z * direction.z)) * Mathf.Rad2Deg;
            return new Vector2(Mathf.Clamp(yaw, -MaximumYaw, MaximumYaw), Mathf.Clamp(pitch, -MaximumDownPitch, MaximumUpPitch));
        }

        public static Vector2 Smooth(Vector2 current, Vector2 target, float dt)
        {
            // Easing that does not depend on frame rate: at dt = 1/60 the angles close 1 − e^−0.3
            // ≈ 26% of the gap, and dt is capped at 0.1 s, so one frame closes at most about 83%.
            return Vector2.Lerp(current, target, 1 - Mathf.Exp(-Mathf.Clamp(dt, 0, .1f) * Speed));
        }

        public static void Apply(Transform eye, Quaternion restLocalRotation, Vector3 lookForward, Vector3 lookUp, Vector2 angles)
        {
            eye.localRotation = restLocalRotation;
            Vector3 right = Vector3.Cross(lookUp, lookForward);
            if (right.sqrMagnitude < 1e-8f || lookUp.sqrMagnitude < 1e-8f) return;
            eye.rotation = Quaternion.AngleAxis(angles.x, lookUp.normalized) * Quaternion.AngleAxis(-angles.y, right.normalized) * eye.rotation;
        }
    }
}
