/*
 * Raises or lowers the suit's hip bone so that the lower of its two sole markers sits at the same
 * height as the lower of the player's two foot points, each measured at a reference offset taken
 * from the suit. Bone lookup runs only when the renderer changes or the last lookup failed. Later
 * calls reuse the cached transforms and only redo the height arithmetic, exposing the applied
 * offset as LastCorrection.
 */
using System.Linq;
using UnityEngine;

namespace JusticeSuit
{
    public class JusticeFootAlignment : MonoBehaviour
    {
        public float LastCorrection { get; private set; }

        private Transform hip, leftSole, rightSole, playerLeft, playerRight;
        private Vector3 leftReference, rightReference;
        private SkinnedMeshRenderer source;
        private bool ready;

        public void Align(SkinnedMeshRenderer player)
        {
            if (player == null) return;
            // A failed lookup leaves ready false, so it is retried on every call. source is
            // assigned first, so a new renderer is recorded even if its lookup fails.
            if (!ready || source != player)
            {
                source = player;
                Animator animator = GetComponent<Animator>();
                if (animator == null || !animator.isHuman) return;
                hip = animator.GetBoneTransform(HumanBodyBones.Hips);
                Transform[] all = GetComponentsInChildren<Transform>(true);
                leftSole = all.FirstOrDefault(t => t.name == "JusticeSole.L");
                rightSole = all.FirstOrDefault(t => t.name == "JusticeSole.R");
                var leftRef = all.FirstOrDefault(t => t.name == "EmployeeSoleReference.L");
                var rightRef = all.FirstOrDefault(t => t.name == "EmployeeSoleReference.R");
                playerLeft = player.bones.FirstOrDefault(t => t.name == "foot.L");
                playerRight = player.bones.FirstOrDefault(t => t.name == "foot.R");
                ready = hip != null && leftSole != null && rightSole != null && leftRef != null && rightRef != null && playerLeft != null && playerRight != null;
                if (!ready) return;
                // Only the markers' local positions are kept. Align applies them in the player's
                // foot space through TransformPoint, so each marker's offset under its suit parent
                // becomes an offset from the player's foot bone.
                leftReference = leftRef.localPosition;
                rightReference = rightRef.localPosition;
            }

            float employeeLowestFoot = Mathf.Min(
                playerLeft.TransformPoint(leftReference).y,
                playerRight.TransformPoint(rightReference).y);
            float suitLowestFoot = Mathf.Min(leftSole.position.y, rightSole.position.y);
            // Example: player's lowest foot point at y 0.10 and suit's lowest sole at 0.04 give a
            // correction of 0.06, and the hip moves up 0.06.
            LastCorrection = employeeLowestFoot - suitLowestFoot;
            // A non-finite result is still stored in LastCorrection but is not applied to the hip.
            if (float.IsNaN(LastCorrection) || float.IsInfinity(LastCorrection)) return;
            hip.position += Vector3.up * LastCorrection;
        }
    }
}
