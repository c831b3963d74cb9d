// Stand-in for Unity's physics queries (Unity can't be had here): rays against the scene's enabled box colliders.
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] bool m_IsTrigger;
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isTrigger { get { return m_IsTrigger; } set { m_IsTrigger = value; } }
        /// <summary>
        /// Colliders other than boxes never hit in this stub, while Unity's other collider types do
        /// take raycasts.
        /// </summary>
        internal virtual bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance) { distance = 0f; return false; }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] Vector3 m_Size = Vector3.one;
        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public Vector3 size { get { return m_Size; } set { m_Size = value; } }

        static float At(Vector3 value, int axis) { return axis == 0 ? value.x : axis == 1 ? value.y : value.z; }

        // Slab test in the box's own space; the distance is measured back in world space.
        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            distance = 0f;
            Vector3 o = transform.InverseTransformPoint(origin) - m_Center, d = transform.InverseTransformVector(direction);
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float half = Mathf.Abs(At(m_Size, axis)) * 0.5f;
                if (Mathf.Abs(At(d, axis)) < 1e-9f) { if (Mathf.Abs(At(o, axis)) > half) return false; continue; }
                float a = (-half - At(o, axis)) / At(d, axis), b = (half - At(o, axis)) / At(d, axis);
                near = Mathf.Max(near, Mathf.Min(a, b));
                far = Mathf.Min(far, Mathf.Max(a, b));
            }
            if (near > far || far < 0f) return false;
            // A ray that starts inside the box hits it at distance 0 here, while Unity ignores a
            // collider that the ray starts inside.
            var hit = transform.TransformPoint(o + d * Mathf.Max(near, 0f) + m_Center);
            distance = Vector3.Distance(origin, hit);
            return distance <= maxDistance;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        public Transform transform { get { return collider ? collider.transform : null; } }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            direction = direction.normalized;
            int count = 0;
            foreach (var collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.InstanceID))
            {
                if (count >= results.Length) break;
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0
                    || collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (collider.Raycast(origin, direction, maxDistance, out float distance))
                    results[count++] = new RaycastHit { collider = collider, distance = distance, point = origin + direction * distance };
            }
            return count;
        }
    }
}
