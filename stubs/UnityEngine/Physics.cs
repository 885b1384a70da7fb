// Stand-in for the Unity engine, written for this project (not Unity's code): colliders, queries
// and the character controller. Placeholder until the physics lands.
namespace UnityEngine
{
    public class Collider : Component { public bool enabled = true; }
    public class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }
    public class SphereCollider : Collider { public Vector3 center; public float radius = .5f; }
    public class MeshCollider : Collider { public Mesh sharedMesh; }
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public class CharacterController : Collider
    {
        public Vector3 center;
        public float height = 2, radius = .5f, slopeLimit = 45, stepOffset = .3f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public CollisionFlags Move(Vector3 motion) { transform.position += motion; return CollisionFlags.None; }
    }
    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => false;
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => false;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = default; return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q) { hitInfo = default; return false; }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask) => new RaycastHit[0];
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = default; return false; }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) => new RaycastHit[0];
    }
}
