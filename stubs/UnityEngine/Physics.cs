// Stand-in for UnityEngine.Physics: ray and sphere casts against the enabled BoxColliders of active objects.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Ray and sphere casts tested only against enabled BoxColliders on active objects. Unity also
    /// hits other collider shapes.
    /// </summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            return Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            return Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask);
        }

        // A sphere cast is a ray against each box grown by the radius; the nearest hit wins.
        // Boxes that already hold the start point are not hit.
        private static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero)
                return false;
            bool found = false;
            float nearest = maxDistance;
            foreach (GameObject go in Messages.GameObjects)
            {
                if (go.m_destroyed || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0)
                    continue;
                foreach (Component component in go.m_components)
                {
                    if (!(component is BoxCollider box) || box.m_destroyed || !box.enabled)
                        continue;
                    if (IntersectBox(box, origin, dir, radius, out float distance, out Vector3 normal) && distance <= nearest)
                    {
                        found = true;
                        nearest = distance;
                        // Only distance and normal are set here. Unity also fills in point,
                        // collider and the rest.
                        hitInfo.distance = distance;
                        hitInfo.normal = normal;
                    }
                }
            }
            return found;
        }

        private static bool IntersectBox(BoxCollider box, Vector3 origin, Vector3 dir, float radius, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Transform transform = box.transform;
            Quaternion rotation = transform.rotation;
            Vector3 center = transform.TransformPoint(box.center);
            Vector3 scale = transform.lossyScale;
            // The grown box has square edges and corners. Near them, a sphere cast hits where
            // Unity's rounded sweep would miss or hit later.
            Vector3 half = new Vector3(
                Math.Abs(box.size.x * scale.x) * 0.5f + radius,
                Math.Abs(box.size.y * scale.y) * 0.5f + radius,
                Math.Abs(box.size.z * scale.z) * 0.5f + radius);

            Quaternion inverse = Quaternion.Inverse(rotation);
            Vector3 localOrigin = inverse * (origin - center);
            Vector3 localDir = inverse * dir;

            float tEnter = float.NegativeInfinity;
            float tExit = float.PositiveInfinity;
            int enterAxis = -1;
            float enterSign = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = localOrigin[axis];
                float d = localDir[axis];
                float h = half[axis];
                if (Math.Abs(d) < 1e-8f)
                {
                    if (o < -h || o > h)
                        return false;
                    continue;
                }
                float t1 = (-h - o) / d;
                float t2 = (h - o) / d;
                float sign = -1f;
                if (t1 > t2)
                {
                    float temp = t1;
                    t1 = t2;
                    t2 = temp;
                    sign = 1f;
                }
                if (t1 > tEnter)
                {
                    tEnter = t1;
                    enterAxis = axis;
                    enterSign = sign;
                }
                if (t2 < tExit)
                    tExit = t2;
                if (tEnter > tExit)
                    return false;
            }
            if (enterAxis < 0 || tEnter < 0f)
                return false;
            Vector3 localNormal = Vector3.zero;
            localNormal[enterAxis] = enterSign;
            distance = tEnter;
            normal = rotation * localNormal;
            return true;
        }
    }
}
