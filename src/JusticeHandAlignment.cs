/*
 * Bends a humanoid's upper and lower arms so each segment points the same way as the matching
 * segment of a player's skinned mesh, while keeping each hand's world rotation. Align caches bone
 * pairs for one player renderer and rebuilds them only when a different renderer is passed. An arm
 * with any bone not found is skipped.
 */
using System.Linq;
using UnityEngine;

namespace JusticeSuit
{
    public class JusticeHandAlignment : MonoBehaviour
    {
        private sealed class Arm
        {
            public Transform Upper, Lower, Hand, PlayerUpper, PlayerLower, PlayerHand;
        }

        private Arm[] arms;
        private SkinnedMeshRenderer source;

        public void Align(SkinnedMeshRenderer player)
        {
            if (!player) return;
            // If the Animator is missing or not humanoid, nothing is cached, so the lookup is
            // retried on the next call.
            if (arms == null || source != player)
            {
                var animator = GetComponent<Animator>();
                if (!animator || !animator.isHuman) return;
                source = player;
                arms = new Arm[2];
                for (var i = 0; i < 2; i++)
                {
                    var left = i == 0;
                    var side = left ? "L" : "R";
                    arms[i] = new Arm
                    {
                        Upper = animator.GetBoneTransform(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm),
                        Lower = animator.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm),
                        Hand = animator.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand),
                        PlayerUpper = player.bones.FirstOrDefault(t => t.name == "arm." + side + "_upper"),
                        PlayerLower = player.bones.FirstOrDefault(t => t.name == "arm." + side + "_lower"),
                        PlayerHand = player.bones.FirstOrDefault(t => t.name == "hand." + side)
                    };
                }
            }
            foreach (var arm in arms)
            {
                if (!arm.Upper || !arm.Lower || !arm.Hand || !arm.PlayerUpper || !arm.PlayerLower || !arm.PlayerHand) continue;
                var gripRotation = arm.Hand.rotation;
                // The upper arm is aimed first because turning it moves the elbow and hand
                // positions that the second aim measures.
                Aim(arm.Upper, arm.Lower, arm.PlayerLower.position - arm.PlayerUpper.position);
                Aim(arm.Lower, arm.Hand, arm.PlayerHand.position - arm.PlayerLower.position);
                // Puts back the hand's saved world rotation, which the two aims would otherwise
                // have carried along.
                arm.Hand.rotation = gripRotation;
            }
        }

        private static void Aim(Transform joint, Transform end, Vector3 direction)
        {
            var current = end.position - joint.position;
            // Rotates the joint in world space by the smallest turn from its current child
            // direction to the target; near-zero directions leave it unchanged.
            if (current.sqrMagnitude <= 1e-8f || direction.sqrMagnitude <= 1e-8f) return;
            joint.rotation = Quaternion.FromToRotation(current, direction) * joint.rotation;
        }
    }
}
