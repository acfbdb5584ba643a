// Stand-in for Unity's physics components and navigation (the host is not on this machine): only what the plugin uses.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual Vector3 LocalClosest(Vector3 p) => Vector3.zero;

        public Vector3 ClosestPoint(Vector3 position)
            => transform.TransformPoint(LocalClosest(transform.InverseTransformPoint(position)));

        internal static Vector3 Ball(Vector3 centre, float radius, Vector3 p)
        {
            var d = p - centre;
            return d.magnitude <= radius ? p : centre + d.normalized * radius;
        }

        public Bounds bounds
        {
            get
            {
                var local = LocalBounds();
                var t = transform;
                var c = local.center;
                var e = local.extents;
                var b = new Bounds(t.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    b.Encapsulate(t.TransformPoint(c + corner));
                }
                return b;
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds() => new Bounds(center, size);

        internal override Vector3 LocalClosest(Vector3 p)
        {
            var h = size * 0.5f;
            return new Vector3(Mathf.Clamp(p.x, center.x - h.x, center.x + h.x),
                Mathf.Clamp(p.y, center.y - h.y, center.y + h.y), Mathf.Clamp(p.z, center.z - h.z, center.z + h.z));
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * (radius * 2f));
        internal override Vector3 LocalClosest(Vector3 p) => Ball(center, radius, p);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds()
        {
            float d = radius * 2f, h = Mathf.Max(height, d);
            var size = direction == 0 ? new Vector3(h, d, d) : direction == 2 ? new Vector3(d, d, h) : new Vector3(d, h, d);
            return new Bounds(center, size);
        }

        internal override Vector3 LocalClosest(Vector3 p)
        {
            var axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float half = Mathf.Max(0f, height * 0.5f - radius);
            float along = Mathf.Clamp(Vector3.Dot(p - center, axis), -half, half);
            return Ball(center + axis * along, radius, p);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        /// <summary>
        /// Always reports no hit and gives a default hit, unlike Unity, which sweeps the body's
        /// colliders through the scene.
        /// </summary>
        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }
    }

    public class Joint : Component { }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        private Vector3 m_Velocity;

        public float speed { get; set; } = 3.5f;
        public bool isStopped { get; set; }
        /// <summary>
        /// Always false here, unlike Unity, which reports whether the agent is placed on a NavMesh.
        /// </summary>
        public bool isOnNavMesh => false;
        public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }

        public Vector3 nextPosition
        {
            get => transform.position;
            set => transform.position = value;
        }

        /// <summary>
        /// Moves the transform by the full offset with no NavMesh constraint, unlike Unity.
        /// </summary>
        public void Move(Vector3 offset)
        {
            transform.position += offset;
        }

        /// <summary>
        /// Always succeeds here, unlike Unity, which returns false when there is no NavMesh near
        /// the new position to warp to.
        /// </summary>
        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            m_Velocity = Vector3.zero;
            return true;
        }
    }
}
