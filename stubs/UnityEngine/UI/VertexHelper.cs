// Stand-in for Unity's UIVertex and UnityEngine.UI.VertexHelper: a real vertex and index store, read
// back by mesh effects and by the scripts' own CPU rasteriser.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;

        public static UIVertex simpleVert = new UIVertex
        {
            position = new Vector3(0f, 0f, 0f),
            color = new Color32(255, 255, 255, 255),
            uv0 = new Vector4(0f, 0f, 0f, 0f),
        };
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> vertices = new List<UIVertex>();
        private readonly List<int> indices = new List<int>();

        public int currentVertCount => vertices.Count;
        public int currentIndexCount => indices.Count;

        public void Clear() { vertices.Clear(); indices.Clear(); }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) =>
            vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0 });

        public void AddVert(UIVertex v) => vertices.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }

        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = vertices[i];

        // One vertex per index: three per triangle.
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (int i in indices) stream.Add(vertices[i]);
        }

        public void Dispose() => Clear();
    }
}
