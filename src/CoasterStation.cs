using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// The station everything revolves around: where the test train leaves from, where it comes back
    /// to, the speed it's driven at, and how many cars it runs with.
    ///
    /// The geometry is built from a kit of separate parts, so each part can be re-colored and
    /// re-textured on its own. The deck, roof and rails are stretched in place to cover the
    /// station's current length; everything else is used as modeled.
    /// </summary>
    [ExecuteAlways]
    [DefaultExecutionOrder(-50)]
    public class CoasterStation : MonoBehaviour
    {
        /// <summary>
        /// One authored kit piece and the materials of its submeshes; a submesh with a null
        /// material is left out.
        /// </summary>
        [Serializable]
        public class KitPiece
        {
            public Mesh mesh;
            public Material[] materials;
        }

        /// <summary>Mutable accumulator for one material of the station mesh.</summary>
        class Bucket
        {
            public readonly List<Vector3> vertices = new List<Vector3>();
            public readonly List<Vector3> normals = new List<Vector3>();
            public readonly List<int> triangles = new List<int>();
        }

        public TrackTrain train;
        public Transform entry;
        public Transform exit;
        public MeshFilter model;
        [Tooltip("Grab colliders covering the station, resized with it along the track.")]
        public BoxCollider[] grabColliders;

        public KitPiece deck;
        public KitPiece roof;
        public KitPiece platformRail;
        public KitPiece walkwayRail;
        public KitPiece platformRailingPost;
        public KitPiece walkwayRailingPost;
        public KitPiece platformCanopyPost;
        public KitPiece walkwayCanopyPost;
        public KitPiece platformStairs;
        public KitPiece walkwayStairs;

        [Header("Settings (full-size)")]
        [Tooltip("Speed the train slows to (or is driven up to) as it comes into the station, in m/s.")]
        public float entrySpeed = 4f;
        [Tooltip("Speed the train is driven out of the station at, in m/s.")]
        public float exitSpeed = 5f;
        [Tooltip("Number of cars in the train. The station is built to fit them.")]
        public int carCount = 4;

        [Header("Layout")]
        [Tooltip("Room left in front of and behind the parked train, in meters.")]
        public float endRoom = 0.02f;
        [Tooltip("Largest gap between railing posts, in meters.")]
        public float railingPostSpacing = 0.1f;
        [Tooltip("Largest gap between canopy posts on each side of the stairs, in meters.")]
        public float canopyPostSpacing = 0.5f;

        [Header("Kit")]
        [Tooltip("Length of the stretchable kit pieces as modeled, in meters.")]
        public float kitLength = 0.2f;

        // Half the stairwell's width; the stretchable rails stop short of it, so they never
        // pass through the stairs.
        const float k_StairHalfWidth = 0.045f;

        /// <summary>
        /// How far the grab colliders reach past each end of the station.
        /// </summary>
        const float k_EndOverhang = 0.022f;

        public static readonly SettingRange EntrySpeedRange = new SettingRange(1f, 10f, 4f, 0.5f);
        public static readonly SettingRange ExitSpeedRange = new SettingRange(0.5f, 15f, 5f, 0.5f);
        public static readonly SettingRange CarCountRange = new SettingRange(1f, 8f, 4f, 1f);

        /// <summary>Overall length, in meters.</summary>
        public float Length { get; private set; }

        /// <summary>Distance from the entry end to the nose of the parked train, in meters.</summary>
        public float ParkDistance => Length - endRoom - (train != null ? train.noseLength : 0f);

        /// <summary>Increments whenever the geometry is rebuilt.</summary>
        public int Version { get; private set; }

        public event Action Changed;

        /// <summary>
        /// -1 means nothing is built yet, so the next Update or Rebuild always rebuilds.
        /// </summary>
        int m_BuiltCars = -1;

        void OnEnable()
        {
            // Forces a rebuild on every enable, including edit-mode reloads where the mesh is not
            // saved.
            m_BuiltCars = -1;
            Rebuild();
        }

        void OnDestroy()
        {
            if (m_Mesh == null)
                return;
            if (Application.isPlaying)
                Destroy(m_Mesh);
            else
                DestroyImmediate(m_Mesh);
        }

        /// <summary>
        /// Catches car counts changed in the inspector rather than through SetCarCount.
        /// </summary>
        void Update()
        {
            if (carCount != m_BuiltCars)
                Rebuild();
        }

        public void SetEntrySpeed(float value)
        {
            value = Mathf.Clamp(value, EntrySpeedRange.min, EntrySpeedRange.max);
            // Equal values fire no Changed event, so listeners only react to real changes.
            if (Mathf.Approximately(value, entrySpeed))
                return;
            entrySpeed = value;
            Changed?.Invoke();
        }

        public void SetExitSpeed(float value)
        {
            value = Mathf.Clamp(value, ExitSpeedRange.min, ExitSpeedRange.max);
            if (Mathf.Approximately(value, exitSpeed))
                return;
            exitSpeed = value;
            Changed?.Invoke();
        }

        public void SetCarCount(int value)
        {
            value = Mathf.Clamp(value, (int)CarCountRange.min, (int)CarCountRange.max);
            // The car count is locked while the train runs, so the station never resizes under a
            // moving train.
            if (value == carCount || (train != null && train.IsRunning))
                return;
            carCount = value;
            Rebuild();
        }

        void Rebuild()
        {
            // Clamps here too because serialized or inspector values skip SetCarCount.
            carCount = Mathf.Clamp(carCount, (int)CarCountRange.min, (int)CarCountRange.max);
            m_BuiltCars = carCount;

            // For example 4 cars with 0.1 spacing, 0.05 tail, 0.06 nose and 0.02 end room give 0.3
            // + 0.05 + 0.06 + 0.04 = 0.45 m. Without a train a fixed 0.75 m is used.
            Length = train != null
                ? (carCount - 1) * train.carSpacing + train.tailLength + train.noseLength + endRoom * 2f
                : 0.75f;

            // Keep the train's car count in step with the station; never change it while the
            // train is running.
            if (train != null && train.carCount != carCount && !train.IsRunning)
            {
                train.carCount = carCount;
                train.RebuildCars();
            }

            var exitZ = exit != null ? exit.localPosition.z : Length * 0.5f;
            // The exit end stays put and the station grows backwards from it, so the center is
            // half a length behind the exit.
            var center = exitZ - Length * 0.5f;

            if (entry != null && exit != null)
                entry.localPosition = exit.localPosition - Vector3.forward * Length;

            if (grabColliders != null)
            {
                foreach (var collider in grabColliders)
                {
                    if (collider == null)
                        continue;
                    collider.center = new Vector3(collider.center.x, collider.center.y, center);
                    // Only Z is changed; X and Y as authored are kept.
                    collider.size = new Vector3(collider.size.x, collider.size.y, Length + k_EndOverhang * 2f);
                }
            }

            BuildModel(center);

            // Version changes before Changed fires, so listeners can tell that the geometry was
            // rebuilt.
            Version++;
            Changed?.Invoke();
        }

        // The whole model is combined into one mesh, one submesh per material, so it draws (and
        // shadows) as a single object.
        readonly Dictionary<Material, Bucket> m_Buckets = new Dictionary<Material, Bucket>();
        readonly List<Material> m_Materials = new List<Material>();
        readonly List<Vector3> m_KitVertices = new List<Vector3>();
        readonly List<Vector3> m_KitNormals = new List<Vector3>();
        readonly List<int> m_KitTriangles = new List<int>();

        void BuildModel(float center)
        {
            if (model == null)
                return;

            // Buckets are emptied rather than dropped, so their lists are reused between rebuilds.
            foreach (var bucket in m_Buckets.Values)
            {
                bucket.vertices.Clear();
                bucket.normals.Clear();
                bucket.triangles.Clear();
            }
            // Re-collected on every build, so materials no longer used by any piece drop out of
            // the submesh list.
            m_Materials.Clear();

            var halfLength = Length * 0.5f;
            Add(deck, center, Length);
            Add(roof, center, Length);
            // Stairs sit at the center as modeled; the railing gaps at plus and minus
            // k_StairHalfWidth leave room for them.
            Add(platformStairs, center, 0f);
            Add(walkwayStairs, center, 0f);

            var railEnd = halfLength - 0.01f;
            AddRailing(center - railEnd, center - k_StairHalfWidth);
            AddRailing(center + k_StairHalfWidth, center + railEnd);

            // Canopy posts stand on each side from 0.06 m out from the center to 0.04 m short of
            // each end.
            var lowestPost = 0.06f;
            var highestPost = halfLength - 0.04f;
            if (highestPost > lowestPost)
            {
                // Number of gaps, at least one. For example a 0.5 m range with 0.5 spacing gives
                // one post per side at the far end only; the innermost position, lowestPost, is
                // never used.
                var gaps = Mathf.Max(1, Mathf.CeilToInt((highestPost - lowestPost) / canopyPostSpacing));
                for (var i = 0; i < gaps; i++)
                {
                    var z = highestPost - (highestPost - lowestPost) * i / gaps;
                    foreach (var side in new[] { -1f, 1f })
                    {
                        Add(platformCanopyPost, center + side * z);
                        Add(walkwayCanopyPost, center + side * z);
                    }
                }
            }

            if (m_Mesh == null)
            {
                // DontSave keeps the generated mesh out of the scene file in edit mode; it is
                // rebuilt on enable.
                m_Mesh = new Mesh { name = "Station", hideFlags = HideFlags.DontSave };
                m_Mesh.MarkDynamic();
            }

            m_Mesh.Clear();
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            foreach (var material in m_Materials)
            {
                vertices.AddRange(m_Buckets[material].vertices);
                normals.AddRange(m_Buckets[material].normals);
            }
            // 16-bit indices can't address past 65535 vertices.
            m_Mesh.indexFormat = vertices.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            m_Mesh.SetVertices(vertices);
            m_Mesh.SetNormals(normals);
            m_Mesh.subMeshCount = m_Materials.Count;
            var firstVertex = 0;
            for (var i = 0; i < m_Materials.Count; i++)
            {
                var bucket = m_Buckets[m_Materials[i]];
                // Each submesh keeps indices local to its bucket and is given the bucket's start
                // as the base vertex, so the indices need no offset.
                m_Mesh.SetTriangles(bucket.triangles, i, false, firstVertex);
                firstVertex += bucket.vertices.Count;
            }
            m_Mesh.RecalculateBounds();

            model.sharedMesh = m_Mesh;
            if (model.TryGetComponent(out MeshRenderer renderer))
                renderer.sharedMaterials = m_Materials.ToArray();
        }

        void AddRailing(float from, float to)
        {
            var length = to - from;
            // Runs shorter than 0.02 m get no rail or posts.
            if (length < 0.02f)
                return;
            var center = (from + to) * 0.5f;
            Add(platformRail, center, length);
            Add(walkwayRail, center, length);

            // At least two posts, one at each end. For example 0.19 m at 0.1 spacing rounds to 2
            // gaps, giving 3 posts.
            var divisions = Mathf.Max(2, Mathf.RoundToInt(length / railingPostSpacing) + 1);
            for (var i = 0; i < divisions; i++)
            {
                var z = Mathf.Lerp(from, to, i / (divisions - 1f));
                Add(platformRailingPost, z);
                Add(walkwayRailingPost, z);
            }
        }

        // Mesh the combined model is rebuilt into every time the station changes (rare).
        Mesh m_Mesh;

        /// <summary>
        /// Appends a kit piece to the station mesh at <paramref name="z"/> along the track, stretched to
        /// <paramref name="stretchTo"/> meters (0 uses it as modeled). The length is split between
        /// the ends, so the piece stays centered on its position.
        /// </summary>
        void Add(KitPiece piece, float z, float stretchTo = 0f)
        {
            // Vertex data can only be read from meshes with Read/Write enabled; other pieces are
            // skipped.
            if (piece == null || piece.mesh == null || !piece.mesh.isReadable)
                return;
            var mesh = piece.mesh;
            // Each end moves out by half the extra length. For example 0.45 m from a 0.2 m kit
            // moves each end out by 0.125 m.
            var end = stretchTo > 0f ? (stretchTo - kitLength) * 0.5f : 0f;
            mesh.GetVertices(m_KitVertices);
            mesh.GetNormals(m_KitNormals);
            for (var sub = 0; sub < mesh.subMeshCount; sub++)
            {
                var material = piece.materials != null && sub < piece.materials.Length
                    ? piece.materials[sub]
                    : null;
                if (material == null)
                    continue;
                if (!m_Buckets.TryGetValue(material, out var bucket))
                {
                    bucket = new Bucket();
                    m_Buckets.Add(material, bucket);
                }
                if (!m_Materials.Contains(material))
                    m_Materials.Add(material);

                var indexOffset = bucket.vertices.Count;
                for (var i = 0; i < m_KitVertices.Count; i++)
                {
                    var vertex = m_KitVertices[i];
                    // Vertices on either side of the piece's origin move apart by the same amount,
                    // so a vertex exactly at z = 0 does not move.
                    vertex.z += Math.Sign(vertex.z) * end + z;
                    bucket.vertices.Add(vertex);
                    // Pieces without normals fall back to up.
                    bucket.normals.Add(i < m_KitNormals.Count ? m_KitNormals[i] : Vector3.up);
                }
                mesh.GetTriangles(m_KitTriangles, sub);
                foreach (var index in m_KitTriangles)
                    bucket.triangles.Add(indexOffset + index);
            }
        }
    }
}
