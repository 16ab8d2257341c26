// Stands in for Unity's physics (UnityEngine: Physics, Rigidbody, colliders): plain. A Rigidbody's moves pose
// its transform at once; queries hit nothing (there is no physics world).
namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore }
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum CollisionDetectionMode { ContinuousDynamic }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        /// <summary>
        /// Velocities are only stored. Nothing moves the body by them or by gravity, whereas Unity
        /// advances it each physics step.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;
    }

    public class Collider : Component { }

    public class BoxCollider : Collider { }

    public class SphereCollider : Collider { }

    public class CapsuleCollider : Collider { }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }
}
