/*
 * Gives a look-at point at the mean position of the assigned breast transforms, skipping missing
 * or destroyed ones.
 */
using UnityEngine;

namespace JusticeSuit
{
    public sealed class JusticeChestGazeTarget : MonoBehaviour
    {
        public Transform[] breasts = new Transform[0];
        public Transform chest;

        public Vector3 Point
        {
            get
            {
                var center = Vector3.zero;
                var count = 0;
                foreach (var breast in breasts)
                {
                    if (!breast) continue;
                    center += breast.position;
                    count++;
                }
                // When none is usable it falls back to chest, then to 1.3 units above this object.
                if (count <= 0)
                    return chest ? chest.position : transform.position + Vector3.up * 1.3f;
                return center / count;
            }
        }
    }
}
