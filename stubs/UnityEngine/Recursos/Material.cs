// Stand-in for Unity's Material and Shader: values are stored, nothing is drawn. Only the shader
// that every build includes, Sprites/Default, can be found; Resources.Load<Shader> gives null.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        private Shader() { }

        private static Shader sprites;

        public static Shader Find(string name) =>
            name == "Sprites/Default" ? (sprites ??= new Shader { name = name }) : null;

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private static readonly int Color_ = Shader.PropertyToID("_Color");
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");

        // Properties set so far, by id; HasProperty knows only these.
        private readonly Dictionary<int, object> propiedades = new Dictionary<int, object>();

        public Material(Shader shader) { this.shader = shader ?? throw new System.ArgumentNullException(nameof(shader)); }

        public Shader shader { get; }

        public Color color
        {
            get => propiedades.TryGetValue(Color_, out object c) ? (Color)c : Color.white;
            set => propiedades[Color_] = value;
        }

        public Texture mainTexture
        {
            get => propiedades.TryGetValue(MainTex, out object t) ? (Texture)t : null;
            set => propiedades[MainTex] = value;
        }

        public bool HasProperty(string name) => propiedades.ContainsKey(Shader.PropertyToID(name));
        public void SetFloat(string name, float value) => propiedades[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => propiedades[nameID] = value;
    }
}
