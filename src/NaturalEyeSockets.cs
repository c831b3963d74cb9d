/*
 * Finds a humanoid model's head and eye bones once, keeps the eyes' rest rotations, and turns them
 * by yaw and pitch in the head's look frame. Ensure returns an existing component unchanged. On a
 * model without a humanoid Animator it adds a component with no bones, whose Aim does nothing and
 * whose Look is the component's own rotation.
 */
using UnityEngine;

namespace JusticeSuit
{
    // Keeps a model's humanoid eye bones with their rest rotations and turns both within the head's frame.
    public sealed class NaturalEyeSockets : MonoBehaviour
    {
        public Transform head;
        public Transform[] eyes = new Transform[0];
        public Quaternion[] rests = new Quaternion[0];
        public Quaternion frame = Quaternion.identity;

        public static NaturalEyeSockets Ensure(GameObject model)
        {
            var sockets = model.GetComponent<NaturalEyeSockets>();
            if (sockets) return sockets;
            sockets = model.AddComponent<NaturalEyeSockets>();
            var animator = model.GetComponentInChildren<Animator>(true);
            if (!animator || !animator.isHuman) return sockets;
            sockets.head = animator.GetBoneTransform(HumanBodyBones.Head);
            sockets.eyes = new[] { animator.GetBoneTransform(HumanBodyBones.LeftEye), animator.GetBoneTransform(HumanBodyBones.RightEye) };
            sockets.rests = new Quaternion[sockets.eyes.Length];
            for (int i = 0; i < sockets.eyes.Length; i++) sockets.rests[i] = sockets.eyes[i] ? sockets.eyes[i].localRotation : Quaternion.identity;
            // frame maps the head's rotation to the model's rotation as posed when Ensure runs, so
            // Look points along the model's forward while following the head.
            if (sockets.head) sockets.frame = Quaternion.Inverse(sockets.head.rotation) * model.transform.rotation;
            return sockets;
        }

        public Quaternion Look { get { return head ? head.rotation * frame : transform.rotation; } }

        public void Aim(Vector2 angles)
        {
            var look = Look;
            for (int i = 0; i < eyes.Length && i < rests.Length; i++)
                if (eyes[i]) NaturalEyeMath.Apply(eyes[i], rests[i], look * Vector3.forward, look * Vector3.up, angles);
        }
    }
}
