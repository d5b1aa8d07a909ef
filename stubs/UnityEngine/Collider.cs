// Stand-in for Unity's colliders. There is no physics engine: a collider keeps its shape and
// answers ClosestPoint, which the scripts ask of it.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled = true;

        // The closest point to a world point on (or in) the collider's box: a box collider's box, or
        // the mesh's bounding box for a mesh collider.
        public Vector3 ClosestPoint(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position);
            var box = LocalBox;
            var min = box.min;
            var max = box.max;
            local = new Vector3(Mathf.Clamp(local.x, min.x, max.x), Mathf.Clamp(local.y, min.y, max.y), Mathf.Clamp(local.z, min.z, max.z));
            return transform.TransformPoint(local);
        }

        internal virtual Bounds LocalBox => default;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        internal override Bounds LocalBox => new Bounds(center, size);
    }

    // Closest points are taken on the mesh's bounding box, not on the mesh itself.
    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;

        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : default;
    }

    public sealed class CharacterController : Collider
    {
    }
}
