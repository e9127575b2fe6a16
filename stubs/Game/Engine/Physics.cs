// Stand-in for Unity's physics (Rigidbody, Collider and its kinds): bodies integrate their velocity, angular
// velocity and gravity once a frame; colliders' bounds follow their object. No contacts.
namespace UnityEngine
{
    /// <summary>
    /// Rigidbody.StepAll applies each active body's queued MovePosition and MoveRotation, then
    /// gravity, velocity and angular velocity; colliders derive world bounds from their transform
    /// and shape.
    /// </summary>
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public bool useGravity = true, isKinematic;
        public RigidbodyInterpolation interpolation;
        bool moveP, moveR; Vector3 toP; Quaternion toR;
        public void MovePosition(Vector3 p) { moveP = true; toP = p; }
        public void MoveRotation(Quaternion q) { moveR = true; toR = q; }

        internal void Step(float dt)
        {
            if (moveP) transform.position = toP;
            if (moveR) transform.rotation = toR;
            moveP = moveR = false;
            if (isKinematic || dt <= 0f) return;
            // Gravity is fixed and bodies get no drag, unlike Unity, where Physics.gravity can
            // change and drag slows them.
            if (useGravity) velocity += new Vector3(0f, -9.81f, 0f) * dt;
            transform.position += velocity * dt;
            float w = angularVelocity.magnitude;
            if (w > 0f) transform.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, angularVelocity) * transform.rotation;
        }
        // Called by the player loop once a frame.
        internal static void StepAll()
        {
            foreach (var c in Component.live.ToArray()) if (c is Rigidbody rb && c.gameObject.activeInHierarchy) rb.Step(Time.deltaTime);
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        // Unity gives a disabled collider empty bounds.
        public Bounds bounds => enabled && gameObject.activeInHierarchy ? World() : new Bounds();
        internal virtual Bounds World() => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds World() => transform.TransformBounds(new Bounds(center, size));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f;
        internal override Bounds World()
        {
            Vector3 s = transform.lossyScale;
            return new Bounds(transform.TransformPoint(center), Vector3.one * 2f * radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }
    }

    // Unity's capsule along Y (the primitives' own).
    public class CapsuleCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f, height = 2f;
        internal override Bounds World() => transform.TransformBounds(new Bounds(center, new Vector3(2f * radius, Mathf.Max(height, 2f * radius), 2f * radius)));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override Bounds World() => sharedMesh != null ? transform.TransformBounds(sharedMesh.bounds) : base.World();
    }
}
