// Stand-in for Unity's Mesh, CombineInstance, MeshFilter and the renderers: geometry and settings
// are stored, nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private readonly List<Vector3> vertices = new List<Vector3>();

        public Bounds bounds { get; private set; }
        // Readable until UploadMeshData(true) clears this flag; CombineMeshes then skips the mesh.
        public bool isReadable { get; private set; } = true;
        /// <summary>
        /// Always 1 in this stub, unlike Unity, which reports how many submeshes the mesh has.
        /// </summary>
        public int subMeshCount => 1;

        public void SetVertices(List<Vector3> inVertices)
        {
            vertices.Clear();
            vertices.AddRange(inVertices);
        }

        // Nothing reads triangles back; as in Unity, setting them recalculates the bounds.
        public void SetTriangles(List<int> triangles, int submesh) => RecalculateBounds();

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which computes normals from the triangles.
        /// </summary>
        public void RecalculateNormals() { }

        public void RecalculateBounds()
        {
            if (vertices.Count == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (Vector3 v in vertices)
            {
                lo = new Vector3(Mathf.Min(lo.x, v.x), Mathf.Min(lo.y, v.y), Mathf.Min(lo.z, v.z));
                hi = new Vector3(Mathf.Max(hi.x, v.x), Mathf.Max(hi.y, v.y), Mathf.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // Appends every readable source mesh, moved by its matrix, as one submesh.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            // mergeSubMeshes and each subMeshIndex are ignored in this stub, while Unity honours
            // both.
            vertices.Clear();
            foreach (CombineInstance parte in combine)
            {
                if (parte.mesh == null || !parte.mesh.isReadable) continue;
                foreach (Vector3 v in parte.mesh.vertices)
                    vertices.Add(useMatrices ? parte.transform.MultiplyPoint3x4(v) : v);
            }
            RecalculateBounds();
        }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) isReadable = false;
        }

        internal override void AlDestruir() => vertices.Clear();
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public sealed class MeshRenderer : Renderer { }
}
