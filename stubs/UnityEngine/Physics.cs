// Stand-in for the Unity engine, which can't be had here: world-axis colliders and the overlap
// query, with the math types they use.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        public abstract Bounds bounds { get; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>
        /// Placed by position alone; Unity's collider bounds also follow the transform's rotation
        /// and scale.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position + center, size);
    }

    public static class Physics
    {
        // Every box is taken as world-axis-aligned, so orientation and layers are not looked at.
        public static Collider[] OverlapBox(
            Vector3 center,
            Vector3 halfExtents,
            Quaternion orientation,
            int layerMask,
            QueryTriggerInteraction queryTriggerInteraction
        )
        {
            List<Collider> hits = new List<Collider>();

            foreach (GameObject gameObject in GameObject.World)
            {
                foreach (Collider collider in gameObject.GetComponents<Collider>())
                {
                    if (!collider.enabled
                        || (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }

                    Bounds other = collider.bounds;

                    if (Overlaps(center.x, halfExtents.x, other.center.x, other.extents.x)
                        && Overlaps(center.y, halfExtents.y, other.center.y, other.extents.y)
                        && Overlaps(center.z, halfExtents.z, other.center.z, other.extents.z))
                    {
                        hits.Add(collider);
                    }
                }
            }

            return hits.ToArray();
        }

        private static bool Overlaps(float centerA, float extentA, float centerB, float extentB)
        {
            return System.Math.Abs(centerA - centerB) <= extentA + extentB;
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }
    }

    // No rotation is ever computed here, so a quaternion carries no components.
    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public static class Mathf
    {
        public static float Max(float a, float b)
        {
            return System.Math.Max(a, b);
        }
    }
}
