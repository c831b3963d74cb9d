/*
 * Spins propeller bones on a character by advancing two phase angles, one shared by jacket rotors
 * and one by foot rotors, from a clock read each LateUpdate. Each rotor's bone is then set to its
 * rest rotation turned about its axis. The foot phase moves only while FeetActive is set by the
 * caller, for example from ShouldSpinFeet. ResetAnimation zeroes both phases and re-anchors the
 * clock.
 */
using System;
using UnityEngine;

namespace JusticeSuit;

[DefaultExecutionOrder(360)]
public sealed class JusticeGigiPropellers : MonoBehaviour
{
    public Rotor[] rotors = new Rotor[0];
    public float jacketDegreesPerSecond = 2f * 360;
    public float footDegreesPerSecond = 4f * 360;
    private double jacketPhase;
    private double footPhase;
    private double lastTime;
    /// <summary>
    /// False until a finite clock has been seen; the first Advance after that only records the
    /// time, so no jump is taken.
    /// </summary>
    private bool anchored;

    public bool FeetActive { get; private set; }
    public float JacketAngle => (float)jacketPhase;
    public float FootAngle => (float)footPhase;

    private static bool Finite(double value) => !(double.IsNaN(value) || double.IsInfinity(value));
    /// <summary>
    /// Clamps a speed field to 0–1440 degrees per second; a NaN or infinite field uses the given
    /// fallback instead.
    /// </summary>
    private static double Speed(float value, double fallback) =>
        Finite(value) ? Math.Max(0f, Math.Min(1440f, value)) : fallback;
    private static double Wrap(double value)
    {
        // C# remainder keeps the sign, so -30 % 360 is -30 and adding 360 gives 330, keeping phase
        // in [0, 360).
        value %= 360;
        return value < 0 ? value + 360 : value;
    }
    public static bool ShouldSpinFeet(bool jumping, bool fallingFromJump, bool sprinting) =>
        jumping || fallingFromJump || sprinting;
    public void SetFootActivity(bool value) => FeetActive = value;

    public void ResetAnimation(double clock = 0)
    {
        jacketPhase = footPhase = 0;
        FeetActive = false;
        anchored = Finite(clock);
        lastTime = clock;
        Apply();
    }

    public void Advance(double clock)
    {
        if (!Finite(clock)) return;
        if (!anchored) { lastTime = clock; anchored = true; Apply(); return; }
        var delta = clock - lastTime;
        lastTime = clock;
        // A backward clock or a gap over half a second keeps the current angles instead of
        // jumping; otherwise at 720 °/s a 0.02 s step adds 14.4°.
        if (delta <= 0 || delta > 0.5) { Apply(); return; }
        jacketPhase = Wrap(jacketPhase + delta * Speed(jacketDegreesPerSecond, 720));
        // When the feet are inactive, the foot phase holds its last angle rather than resetting.
        if (FeetActive) footPhase = Wrap(footPhase + delta * Speed(footDegreesPerSecond, 1440));
        Apply();
    }

    private void Apply()
    {
        foreach (var rotor in rotors)
        {
            if (rotor == null || !rotor.Bone || rotor.Axis.sqrMagnitude <= 1e-8f) continue;
            var degrees = (float)(rotor.Foot ? footPhase : jacketPhase) * (rotor.Direction < 0 ? -1 : 1);
            rotor.Bone.localRotation = rotor.Rest * Quaternion.AngleAxis(degrees, rotor.Axis.normalized);
        }
    }

    private void LateUpdate()
    {
        var clock = JusticeSourceGearRotation.Clock();
        // While paused, the stored time follows the clock, so resuming does not count the paused
        // span.
        if (Time.timeScale <= 0) { lastTime = clock; anchored = Finite(clock); return; }
        Advance(clock);
    }

    [Serializable]
    public class Rotor
    {
        public Transform Bone;
        public Quaternion Rest;
        public float Direction = 1;
        public Vector3 Axis;
        public bool Foot;
    }
}
