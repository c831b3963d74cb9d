/*
 * Blinks a masked enemy's copy of a Justice model and aims its eyes at the enemy's target instead
 * of the copied player. DetachPlayerControllers strips the components that follow a player.
 * Initialize binds the enemy, the eye sockets and every non-ink renderer with a "blink" shape, and
 * LateUpdate drives both each frame. Initialize must run before the first LateUpdate, because
 * LateUpdate disables the driver while Enemy is unset.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace JusticeSuit
{
    // The face of a masked enemy's copy of a Justice model: it blinks and looks at the enemy's target, not at the source player.
    [DefaultExecutionOrder(250)]
    public sealed class MaskedModelFaceDriver : MonoBehaviour
    {
        public MaskedPlayerEnemy Enemy;
        public PlayerControllerB SourcePlayer { get; private set; }
        public GameObject SourceModel { get; private set; }
        private NaturalEyeSockets sockets;
        private SkinnedMeshRenderer[] faces = new SkinnedMeshRenderer[0];
        /// <summary>
        /// Index of the "blink" shape in the renderer at the same index of faces; Initialize builds
        /// both arrays from the same filter.
        /// </summary>
        private int[] blinks = new int[0];
        private Vector2 gaze;
        private float nextBlink, blinkStart = -10;

        public static void DetachPlayerControllers(GameObject copy)
        {
            // Inactive children are included, and DestroyImmediate removes the components at once,
            // so none of them runs on the copy.
            foreach (var component in copy.GetComponentsInChildren<MonoBehaviour>(true))
                if (component is JusticeFace || component is JusticeHeadTracking || component is JusticeReactionFace || component is JusticePlayerReaction
                    || component is GarneNexLod || component is JusticeFootAlignment || component is JusticeHandAlignment)
                    DestroyImmediate(component);
        }

        public void Initialize(MaskedPlayerEnemy enemy, PlayerControllerB source, GameObject sourceModel)
        {
            Enemy = enemy;
            SourcePlayer = source;
            SourceModel = sourceModel;
            sockets = NaturalEyeSockets.Ensure(gameObject);
            faces = GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r.sharedMesh && !JusticeInkOutline.IsInk(r) && r.sharedMesh.GetBlendShapeIndex("blink") >= 0).ToArray();
            blinks = faces.Select(r => r.sharedMesh.GetBlendShapeIndex("blink")).ToArray();
            // The copy arrives with the source's mouth and expression, whose drivers it no longer has: start from a still face.
            foreach (var face in faces)
                for (int shape = 0; shape < face.sharedMesh.blendShapeCount; shape++)
                    if (face.sharedMesh.GetBlendShapeName(shape).StartsWith("speech_") || face.sharedMesh.GetBlendShapeName(shape).StartsWith("expr_"))
                        face.SetBlendShapeWeight(shape, 0);
            // The int overload of Random.Range excludes 5, so the first blink comes after 2, 3 or
            // 4 whole seconds.
            nextBlink = Time.time + Random.Range(2, 5);
        }

        private void LateUpdate()
        {
            if (!Enemy || Enemy.isEnemyDead)
            {
                // Once a missing or dead enemy has disabled the driver, it never turns itself back
                // on.
                enabled = false;
                return;
            }
            if (Time.time >= nextBlink) { blinkStart = Time.time; nextBlink = Time.time + Random.Range(2.5f, 6); }
            float p = Time.time - blinkStart;
            // A half sine lasting 0.18 s: at p = 0.09 the weight is sin(π/2)·100 = 100, and at p =
            // 0 and p = 0.18 it is 0.
            float blink = p >= 0 && p < 0.18f ? Mathf.Sin(p / 0.18f * Mathf.PI) * 100 : 0;
            for (int i = 0; i < faces.Length; i++) if (faces[i]) faces[i].SetBlendShapeWeight(blinks[i], blink);
            if (!sockets) return;
            var target = Vector2.zero;
            var player = Enemy.targetPlayer;
            if (player && sockets.head)
            {
                var point = player.playerEye ? player.playerEye.position : player.transform.position + Vector3.up * 1.6f;
                target = NaturalEyeMath.Target(Quaternion.Inverse(sockets.Look) * (point - sockets.head.position));
            }
            gaze = NaturalEyeMath.Smooth(gaze, target, Time.deltaTime);
            sockets.Aim(gaze);
        }
    }
}
