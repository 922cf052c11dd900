// Stand-in for Unity's physics queries and the NavMesh hit type: rays against axis-aligned
// BoxColliders, sized by their transform's position and scale. Not Unity's code.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        Ignore,
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public class BoxCollider : Component
    {
        // Slab test against the box. A ray that starts inside the box does not hit it, as in Unity.
        internal bool Hit(Vector3 origin, Vector3 direction, out float distance)
        {
            Vector3 half = transform.lossyScale * 0.5f;
            Vector3 min = transform.position - half;
            Vector3 max = transform.position + half;
            float near = float.NegativeInfinity;
            float far = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                if (direction[axis] == 0f)
                {
                    if (origin[axis] < min[axis] || origin[axis] > max[axis])
                    {
                        far = float.NegativeInfinity;
                    }
                    continue;
                }
                float t1 = (min[axis] - origin[axis]) / direction[axis];
                float t2 = (max[axis] - origin[axis]) / direction[axis];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            distance = near;
            return near >= 0f && near <= far;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        // The nearest box on a layer in the mask, within maxDistance.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            direction = direction.normalized;
            float nearest = float.PositiveInfinity;
            foreach (BoxCollider box in Resources.FindObjectsOfTypeAll<BoxCollider>())
            {
                if ((layerMask & (1 << box.gameObject.layer)) != 0 && box.Hit(origin, direction, out float distance)
                    && distance <= maxDistance && distance < nearest)
                {
                    nearest = distance;
                    hitInfo.point = origin + direction * distance;
                }
            }
            return nearest <= maxDistance;
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
    }
}
