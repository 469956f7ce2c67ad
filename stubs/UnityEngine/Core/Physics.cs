// Stand-in for the Unity engine's physics parts: Collider/BoxCollider (world bounds from the
// transform), Rigidbody (velocity moves the body each fixed step; gravity when useGravity; no
// collisions: there is no physics engine) and Physics casts, which hit nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16,
        FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public struct RaycastHit
    {
        public float distance { get; set; }
    }

    public class Collider : Component
    {
        // World-space box around the collider's local box.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBox();
                Matrix4x4 m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                Vector3 e = local.extents;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return b;
            }
        }
        internal virtual Bounds LocalBox() { return new Bounds(Vector3.zero, Vector3.zero); }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox() { return new Bounds(center, size); }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public float drag { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }

        // One fixed step for every body on an active object.
        internal static void __Step(float dt)
        {
            foreach (Rigidbody rb in Object.__AllLive<Rigidbody>())
            {
                if (rb.isKinematic || !rb.gameObject.activeInHierarchy) continue;
                Vector3 v = rb.velocity;
                if (rb.useGravity) v += Physics.gravity * dt;
                v *= 1f / (1f + rb.drag * dt);
                RigidbodyConstraints c = rb.constraints;
                if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
                if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
                if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
                rb.velocity = v;
                if (v != Vector3.zero) rb.transform.position += v * dt;
            }
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// Always reports no hit and leaves hitInfo zeroed, with every argument ignored, whereas
        /// Unity sweeps the sphere against the scene's colliders.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        { hitInfo = new RaycastHit(); return false; }
    }
}
