/*
 * Poses a humanoid Animator's arms and fingers every frame from a separate arms rig and its
 * skinned mesh. Initialize records each target bone's neutral pose from the target meshes' bind
 * poses. Bind does the same for the arms mesh, matches source bones by name to humanoid bones, and
 * precomputes per-side rotation offsets and rest frames, setting ready only when every expected
 * part was found. Step then copies root, shoulder and upper-arm positions, applies the offset
 * rotations and calls the hand alignment component. It then re-solves elbow, forearm and wrist
 * from the source hand's knuckle frame and drives the fingers relative to that frame before
 * applying the source rotation grants.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JusticeSuit;

/// <summary>
/// Adapts the retained Justice first-person hands to a Masked anatomy by driving
/// rest-pose preserving local rotations from Justice's final world arm axes to
/// the Masked's own mesh-weighted shoulder-to-wrist and wrist-to-palm basis.
/// </summary>
public sealed class JusticeViewModelPose : MonoBehaviour
{
    /// <summary>
    /// Pairs a source bone with a target bone; Offset is the target's neutral rotation taken
    /// relative to the source's neutral rotation, so Source.rotation * Offset keeps the rest
    /// relationship while following the source.
    /// </summary>
    private sealed class Binding
    {
        public Transform Source;
        public Transform Target;
        public Quaternion Offset;
    }
    /// <summary>
    /// Per-side hand data. TargetBindFrame and SourceBindFrame point from the wrist to the
    /// middle-finger root and lean toward the index knuckle. NativeFrame, LowerFrame and UpperFrame
    /// are rest frames expressed against the neutral rotations of the wrist, lower arm and upper
    /// arm, so a live frame times their inverse yields a bone rotation.
    /// </summary>
    private sealed class Palm
    {
        public Transform Target, Upper, Lower, SourceLower, SourceHand, SourceMiddle, SourceIndex, SourceLittle;
        public Quaternion NativeFrame, UpperFrame, LowerFrame, SourceBindFrame, TargetBindFrame, CurrentFrame;
    }
    /// <summary>
    /// One digit on one side; the offsets map the source proximal and intermediate bones, taken
    /// relative to the source palm frame, onto the target bones relative to the target palm frame,
    /// and the rest values are target local rotations captured at Bind.
    /// </summary>
    private sealed class Finger
    {
        public Transform Source, SourceMiddle, Proximal, Middle, Tip;
        public Quaternion ProximalOffset, MiddleOffset, MiddleRest, TipRest;
        public Palm Palm;
    }

    /// <summary>
    /// Passed to JusticeSourceRotationGrant.Apply as the final step of every Step that returns
    /// true.
    /// </summary>
    public JusticeSourceRotationGrant.Grant[] SourceGrants;
    private readonly List<Binding> bindings = new List<Binding>();
    private readonly List<Finger> fingers = new List<Finger>();
    private readonly List<Palm> palms = new List<Palm>();
    /// <summary>
    /// Neutral pose of each target bone in this object's local space, filled once by Initialize and
    /// used as the target side of every offset.
    /// </summary>
    private readonly Dictionary<Transform, Matrix4x4> targetNeutral = new Dictionary<Transform, Matrix4x4>();
    /// <summary>
    /// Index 0 is the left side and 1 the right, in these arrays and in every per-side loop.
    /// </summary>
    private readonly Transform[] shoulders = new Transform[2], uppers = new Transform[2];
    private readonly Transform[] sourceShoulders = new Transform[2], sourceUppers = new Transform[2];
    private Animator avatar;
    private JusticeHandAlignment alignment;
    private Transform sourceRoot;
    private SkinnedMeshRenderer sourceMesh;
    /// <summary>
    /// True only after Bind finds six arm bindings, two palms, ten fingers and both source upper
    /// arms; Step does nothing while it is false.
    /// </summary>
    private bool ready;

    /// <summary>
    /// Rebuilds each bone's pose as the mesh was bound: the inverse bind pose gives the bone in
    /// mesh space, and meshToRoot carries it into root space. When several renderers share a bone
    /// the first renderer found wins; null bones and renderers without a mesh are skipped, and only
    /// the shorter of the bones and bindposes arrays is walked.
    /// </summary>
    private static Dictionary<Transform, Matrix4x4> Neutral(GameObject root)
    {
        var result = new Dictionary<Transform, Matrix4x4>();
        foreach (var mesh in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (!mesh.sharedMesh)
            {
                continue;
            }
            var bones = mesh.bones;
            var binds = mesh.sharedMesh.bindposes;
            var meshToRoot = root.transform.worldToLocalMatrix * mesh.transform.localToWorldMatrix;
            for (var i = 0; i < bones.Length && i < binds.Length; i++)
            {
                if (bones[i] && !result.ContainsKey(bones[i]))
                {
                    result.Add(bones[i], meshToRoot * binds[i].inverse);
                }
            }
        }

        return result;
    }

    private static Vector3 Position(Matrix4x4 m)
    {
        return m.GetColumn(3);
    }

    /// <summary>
    /// The z axis is forward and the y axis is forward crossed with across, so the x axis points
    /// along the part of across perpendicular to forward. Example: forward +z and across +x give up
    /// +y and the identity rotation. Frame * Vector3.right therefore recovers the across direction.
    /// </summary>
    private static Quaternion Frame(Vector3 forward, Vector3 across)
    {
        return Quaternion.LookRotation(forward, Vector3.Cross(forward, across));
    }

    /// <summary>
    /// Rejects a zero forward or an across parallel to forward, either of which leaves no usable up
    /// axis; the threshold is on squared lengths, so vectors shorter than about 1e-6 count as zero.
    /// </summary>
    private static bool ValidFrame(Vector3 forward, Vector3 across)
    {
        return forward.sqrMagnitude > 1e-12f && Vector3.Cross(forward, across).sqrMagnitude > 1e-12f;
    }

    /// <summary>
    /// A non-null avatar marks the work as done, so the neutral table is filled once; without an
    /// Animator the whole method repeats on the next call. It adds a JusticeHandAlignment only when
    /// none exists.
    /// </summary>
    public void Initialize()
    {
        if (avatar)
        {
            return;
        }
        avatar = GetComponent<Animator>();
        alignment = GetComponent<JusticeHandAlignment>() ?? gameObject.AddComponent<JusticeHandAlignment>();
        foreach (var item in Neutral(gameObject))
        {
            targetNeutral[item.Key] = item.Value;
        }
    }

    /// <summary>
    /// Skips rebinding only when the same mesh and rig are already bound with ready true; a failed
    /// earlier attempt with the same inputs is redone in full. Source bones are found by name, and
    /// for duplicate names the first in hierarchy order wins.
    /// </summary>
    public void Bind(SkinnedMeshRenderer playerArms, Transform armsMetarig)
    {
        Initialize();
        if (!avatar || !playerArms || !playerArms.sharedMesh || !armsMetarig)
        {
            return;
        }
        if (ready && sourceMesh == playerArms && sourceRoot == armsMetarig)
        {
            return;
        }
        // Everything is cleared before any lookup, so a partial failure leaves ready false and no
        // entries from an earlier binding.
        ready = false;
        bindings.Clear();
        fingers.Clear();
        palms.Clear();
        sourceMesh = playerArms;
        sourceRoot = armsMetarig;
        var sourceNames = new Dictionary<string, Transform>();
        foreach (var transform in armsMetarig.GetComponentsInChildren<Transform>(true))
        {
            if (!sourceNames.ContainsKey(transform.name))
            {
                sourceNames.Add(transform.name, transform);
            }
        }

        var sourceNeutral = new Dictionary<Transform, Matrix4x4>();
        var sourceBinds = playerArms.sharedMesh.bindposes;
        var sourceBones = playerArms.bones;
        // Same reconstruction as Neutral, but for the single arms mesh and relative to the metarig
        // root rather than this object.
        var meshToSource = armsMetarig.worldToLocalMatrix * playerArms.transform.localToWorldMatrix;
        for (var i = 0; i < sourceBones.Length && i < sourceBinds.Length; i++)
        {
            if (sourceBones[i] && !sourceNeutral.ContainsKey(sourceBones[i]))
            {
                sourceNeutral.Add(sourceBones[i], meshToSource * sourceBinds[i].inverse);
            }
        }
        for (var side = 0; side < 2; side++)
        {
            var left = side == 0;
            var prefix = left ? "L" : "R";
            shoulders[side] = avatar.GetBoneTransform(left ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder);
            uppers[side] = avatar.GetBoneTransform(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm);
            // The source shoulder and upper arm are kept for Step, which copies their world
            // positions onto the target bones each frame.
            sourceNames.TryGetValue("shoulder." + prefix, out sourceShoulders[side]);
            sourceNames.TryGetValue("arm." + prefix + "_upper", out sourceUppers[side]);
            // These three calls make the three arm bindings per side that the ready check counts.
            Add(sourceNames, sourceNeutral, "shoulder." + prefix, left ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder);
            Add(sourceNames, sourceNeutral, "arm." + prefix + "_upper", left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm);
            Add(sourceNames, sourceNeutral, "arm." + prefix + "_lower", left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
            // Digit order thumb, index, middle, ring, little matches the source names finger1 to
            // finger5, so index 1 is the index finger, 2 the middle finger and 4 the little
            // finger.
            var proximals = left
                ? new[]
                {
                    HumanBodyBones.LeftThumbProximal,
                    HumanBodyBones.LeftIndexProximal,
                    HumanBodyBones.LeftMiddleProximal,
                    HumanBodyBones.LeftRingProximal,
                    HumanBodyBones.LeftLittleProximal
                }
                : new[]
                {
                    HumanBodyBones.RightThumbProximal,
                    HumanBodyBones.RightIndexProximal,
                    HumanBodyBones.RightMiddleProximal,
                    HumanBodyBones.RightRingProximal,
                    HumanBodyBones.RightLittleProximal
                };
            var intermediates = left
                ? new[]
                {
                    HumanBodyBones.LeftThumbIntermediate,
                    HumanBodyBones.LeftIndexIntermediate,
                    HumanBodyBones.LeftMiddleIntermediate,
                    HumanBodyBones.LeftRingIntermediate,
                    HumanBodyBones.LeftLittleIntermediate
                }
                : new[]
                {
                    HumanBodyBones.RightThumbIntermediate,
                    HumanBodyBones.RightIndexIntermediate,
                    HumanBodyBones.RightMiddleIntermediate,
                    HumanBodyBones.RightRingIntermediate,
                    HumanBodyBones.RightLittleIntermediate
                };
            var distals = left
                ? new[]
                {
                    HumanBodyBones.LeftThumbDistal,
                    HumanBodyBones.LeftIndexDistal,
                    HumanBodyBones.LeftMiddleDistal,
                    HumanBodyBones.LeftRingDistal,
                    HumanBodyBones.LeftLittleDistal
                }
                : new[]
                {
                    HumanBodyBones.RightThumbDistal,
                    HumanBodyBones.RightIndexDistal,
                    HumanBodyBones.RightMiddleDistal,
                    HumanBodyBones.RightRingDistal,
                    HumanBodyBones.RightLittleDistal
                };
            // Justice's source hand and middle proximal define the anatomical
            // wrist-to-middle-finger frame.
            var wrist = avatar.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
            var lower = avatar.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
            var targetMiddle = avatar.GetBoneTransform(proximals[2]);
            var targetIndex = avatar.GetBoneTransform(proximals[1]);
            var targetLittle = avatar.GetBoneTransform(proximals[4]);
            // Any missing bone or missing neutral pose skips the whole side, so that side adds no
            // palm or fingers and ready ends false.
            if (!wrist || !lower || !targetMiddle || !targetIndex || !targetLittle ||
                !sourceNames.TryGetValue("hand." + prefix, out var handSource) ||
                !sourceNames.TryGetValue("arm." + prefix + "_lower", out var lowerSource) ||
                !sourceNames.TryGetValue("finger3." + prefix, out var middleSource) ||
                !sourceNames.TryGetValue("finger2." + prefix, out var indexSource) ||
                !sourceNames.TryGetValue("finger5." + prefix, out var littleSource) ||
                !targetNeutral.ContainsKey(wrist) || !targetNeutral.ContainsKey(lower) ||
                !targetNeutral.ContainsKey(targetMiddle) || !targetNeutral.ContainsKey(targetIndex) ||
                !targetNeutral.ContainsKey(targetLittle) || !sourceNeutral.ContainsKey(handSource) ||
                !sourceNeutral.ContainsKey(middleSource) || !sourceNeutral.ContainsKey(indexSource) || !sourceNeutral.ContainsKey(littleSource))
            {
                continue;
            }
            // Forward runs from the wrist to the middle knuckle and across from the little to the
            // index knuckle, both from bind poses, so the frame follows where the meshes place the
            // joints rather than any animated pose.
            var targetForward = Position(targetNeutral[targetMiddle]) - Position(targetNeutral[wrist]);
            var targetAcross = Position(targetNeutral[targetIndex]) - Position(targetNeutral[targetLittle]);
            var sourceForward = Position(sourceNeutral[middleSource]) - Position(sourceNeutral[handSource]);
            var sourceAcross = Position(sourceNeutral[indexSource]) - Position(sourceNeutral[littleSource]);
            var forearm = Position(targetNeutral[wrist]) - Position(targetNeutral[lower]);
            if (!ValidFrame(targetForward, targetAcross) ||
                !ValidFrame(sourceForward, sourceAcross) ||
                !ValidFrame(forearm, targetAcross))
            {
                continue;
            }
            var upper = uppers[side];
            if (!upper || !targetNeutral.ContainsKey(upper))
            {
                continue;
            }
            var palm = new Palm
            {
                Target = wrist,
                Upper = upper,
                Lower = lower,
                SourceLower = lowerSource,
                SourceHand = handSource,
                SourceMiddle = middleSource,
                SourceIndex = indexSource,
                SourceLittle = littleSource,
                TargetBindFrame = Frame(targetForward, targetAcross),
                SourceBindFrame = Frame(sourceForward, sourceAcross),
            };
            // Step assigns wrist.rotation = liveFrame * inverse(NativeFrame), so a live frame
            // equal to TargetBindFrame returns the wrist's neutral rotation.
            palm.NativeFrame = Quaternion.Inverse(targetNeutral[wrist].rotation) * palm.TargetBindFrame;

            // The distal lower-arm spindle follows the mesh-weighted anatomical
            // wrist-to-middle-finger frame, preserving its finger-root-blended
            // pronation and supination while remaining a real rest-pose delta.
            palm.LowerFrame = Quaternion.Inverse(targetNeutral[lower].rotation) *
                Frame(forearm, palm.TargetBindFrame * Vector3.right);
            // The lower arm's across axis is carried onto the upper arm by the shortest rotation
            // from the forearm direction to the upper-arm direction, so the upper arm's roll
            // follows the forearm.
            var upperArm = Position(targetNeutral[lower]) - Position(targetNeutral[upper]);
            var elbowAcrossTarget = Quaternion.FromToRotation(forearm, upperArm) *
                (Frame(forearm, palm.TargetBindFrame * Vector3.right) * Vector3.right);
            palm.UpperFrame = Quaternion.Inverse(targetNeutral[upper].rotation) *
                Frame(upperArm, elbowAcrossTarget);
            palms.Add(palm);

            // Fingers are tried only for a side whose palm was built; each digit skipped here
            // leaves the count below the ten that ready needs.
            for (var digit = 0; digit < 5; digit++)
            {
                var proximal = avatar.GetBoneTransform(proximals[digit]);
                var middle = avatar.GetBoneTransform(intermediates[digit]);
                var tip = avatar.GetBoneTransform(distals[digit]);
                if (!proximal || !middle || !tip ||
                    !sourceNames.TryGetValue("finger" + (digit + 1) + "." + prefix, out var source) ||
                    !sourceNames.TryGetValue("finger" + (digit + 1) + "." + prefix + ".001", out var sourceMiddle) ||
                    !sourceNeutral.ContainsKey(source) || !sourceNeutral.ContainsKey(sourceMiddle) ||
                    !targetNeutral.ContainsKey(proximal) || !targetNeutral.ContainsKey(middle))
                {
                    continue;
                }
                // Each offset compares the source bone in source palm space with the target bone
                // in target palm space, so Step can replay a source finger pose in target palm
                // space.
                fingers.Add(new Finger
                {
                    Source = source,
                    SourceMiddle = sourceMiddle,
                    Proximal = proximal,
                    Middle = middle,
                    Tip = tip,
                    Palm = palm,
                    MiddleRest = middle.localRotation,
                    TipRest = tip.localRotation,
                    ProximalOffset = Quaternion.Inverse(Quaternion.Inverse(palm.SourceBindFrame) * sourceNeutral[source].rotation) * (Quaternion.Inverse(palm.TargetBindFrame) * targetNeutral[proximal].rotation),
                    MiddleOffset = Quaternion.Inverse(Quaternion.Inverse(palm.SourceBindFrame) * sourceNeutral[sourceMiddle].rotation) * (Quaternion.Inverse(palm.TargetBindFrame) * targetNeutral[middle].rotation)
                });
            }
        }

        // Six arm bindings means shoulder, upper and lower arm on both sides; the source upper
        // arms are checked as well because Step takes positions from them.
        ready = bindings.Count == 6 && palms.Count == 2 && fingers.Count == 10
            && sourceUppers[0] && sourceUppers[1];
        if (!ready)
        {
            Debug.LogWarning("Justice first-person anatomical binding failed: arms=" + bindings.Count + ", palms=" + palms.Count + ", fingers=" + fingers.Count);
        }
    }

    /// <summary>
    /// Uses the target's current pose in this object's space when no target mesh gives the bone a
    /// bind pose; returns whether a binding was added.
    /// </summary>
    private bool Add(Dictionary<string, Transform> source, Dictionary<Transform, Matrix4x4> neutral, string name, HumanBodyBones human)
    {
        var target = avatar.GetBoneTransform(human);
        if (!target || !source.TryGetValue(name, out var bone) || !neutral.TryGetValue(bone, out var sourceBase))
        {
            return false;
        }
        var targetBase = targetNeutral.TryGetValue(target, out var value)
            ? value
            : transform.worldToLocalMatrix * target.localToWorldMatrix;
        bindings.Add(new Binding
        {
            Source = bone,
            Target = target,
            Offset = Quaternion.Inverse(sourceBase.rotation) * targetBase.rotation
        });
        return true;
    }

    /// <summary>
    /// Returns false and leaves every bone untouched until Bind succeeds, or once the source rig or
    /// mesh is destroyed. The order is positions, then bound rotations, then hand alignment; the
    /// palm solve then may overwrite the upper and lower arm and always sets the wrist, and fingers
    /// come last because they read the palm frames set here.
    /// </summary>
    public bool Step()
    {
        if (!ready || !sourceRoot || !sourceMesh)
        {
            return false;
        }
        // Placing this object at the source root puts both rigs in one space before any bone is
        // copied.
        transform.SetPositionAndRotation(sourceRoot.position, sourceRoot.rotation);

        for (var side = 0; side < 2; side++)
        {
            if (shoulders[side] && sourceShoulders[side])
            {
                shoulders[side].position = sourceShoulders[side].position;
            }
        }
        for (var side = 0; side < 2; side++)
        {
            if (uppers[side] && sourceUppers[side])
            {
                uppers[side].position = sourceUppers[side].position;
            }
        }

        // Each target follows its source's world rotation, carrying the stored rest offset.
        foreach (var binding in bindings)
        {
            binding.Target.rotation = binding.Source.rotation * binding.Offset;
        }
        alignment.Align(sourceMesh);
        foreach (var palm in palms)
        {
            var m = palm.SourceMiddle.position - palm.SourceHand.position;
            var a = palm.SourceIndex.position - palm.SourceLittle.position;
            var forearm = palm.SourceHand.position - palm.SourceLower.position;
            // With degenerate knuckles this side keeps its earlier CurrentFrame, which the finger
            // loop still reads, and its arm and wrist keep the rotations set above.
            if (!ValidFrame(m, a))
            {
                continue;
            }
            palm.CurrentFrame = Frame(m, a);
            var right = palm.CurrentFrame * Vector3.right;
            // If the source forearm is parallel to the palm's across axis, the elbow and forearm
            // keep their bound rotations and only the wrist is solved.
            if (ValidFrame(forearm, right))
            {
                var upperArm = palm.Lower.position - palm.Upper.position;
                var frame = Frame(forearm, right);
                var elbowAcrossTarget = Quaternion.FromToRotation(forearm, upperArm) *
                    (frame * Vector3.right);
                if (ValidFrame(upperArm, elbowAcrossTarget))
                {
                    palm.Upper.rotation = Frame(upperArm, elbowAcrossTarget) *
                        Quaternion.Inverse(palm.UpperFrame);
                }
                // Multiplying by the inverse of LowerFrame turns the desired world frame back into
                // a bone rotation, the rest-pose delta stored at Bind.
                palm.Lower.rotation = frame * Quaternion.Inverse(palm.LowerFrame);
            }
            // Solve wrist as its own real spatial frame from Justice's finger
            // knuckles rather than as the product of forearm and elbow roll.
            palm.Target.rotation = palm.CurrentFrame * Quaternion.Inverse(palm.NativeFrame);
        }
        foreach (var finger in fingers)
        {
            // This rebuilds the palm frame from the same source positions, so delta is the
            // identity whenever the palm loop set CurrentFrame during this call.
            var frame = Frame(finger.Palm.SourceMiddle.position - finger.Palm.SourceHand.position,
                finger.Palm.SourceIndex.position - finger.Palm.SourceLittle.position);
            var delta = finger.Palm.CurrentFrame * Quaternion.Inverse(frame);
            // The source finger's world rotation times the stored offset places the target finger
            // in the same pose relative to its palm.
            finger.Proximal.rotation = delta * finger.Source.rotation * finger.ProximalOffset;
            finger.Middle.rotation = delta * finger.SourceMiddle.rotation * finger.MiddleOffset;
            // fold is the middle joint's bend from its rest local rotation; 65% of it is kept.
            // Example: a 60 degree bend leaves the middle joint 39 degrees past rest, and the tip
            // gets 35% of the full bend, 21 degrees, moved into the tip's rest frame because no
            // source tip bone is read.
            var fold = Quaternion.Inverse(finger.MiddleRest) * finger.Middle.localRotation;
            finger.Middle.localRotation = finger.MiddleRest * Quaternion.SlerpUnclamped(Quaternion.identity, fold, 0.65f);
            var tipDelta = Quaternion.Inverse(finger.TipRest) * fold * finger.TipRest;
            finger.Tip.localRotation = finger.TipRest * Quaternion.SlerpUnclamped(Quaternion.identity, tipDelta, 0.35f);
        }
        // Runs after every target bone has been posed for this frame.
        JusticeSourceRotationGrant.Apply(SourceGrants);
        return true;
    }
    /// <summary>
    /// Number of bound digits; ten after a successful Bind.
    /// </summary>
    public int DrivenFingerTips { get { return fingers.Count; } }
    /// <summary>
    /// Reports the same counts as the warning in Bind, plus the ready flag.
    /// </summary>
    public string BindingStatus { get { return "ready=" + ready + ", arms=" + bindings.Count + ", palms=" + palms.Count + ", fingers=" + fingers.Count; } }
}
