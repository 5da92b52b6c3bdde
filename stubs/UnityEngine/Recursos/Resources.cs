// Stand-in for Unity's Resources, TextAsset and Font: assets are the files shipped under
// Resources/ beside the assembly; anything else loads as null, as a missing asset does in Unity.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        internal TextAsset(string texto, byte[] datos) { text = texto; bytes = datos; }

        public string text { get; }
        public byte[] bytes { get; }
    }

    public sealed class Font : Object { }

    public static class Resources
    {
        private static readonly string[] Imagenes = { ".png", ".jpg" };
        private static readonly string[] Textos = { ".json", ".txt", ".bytes" };

        // One object per asset and type, as Unity returns the same object on every load.
        private static readonly Dictionary<string, Object> cargados = new Dictionary<string, Object>();
        private static Font fuenteIncorporada;

        public static T Load<T>(string path) where T : Object
        {
            if (typeof(T).IsAssignableFrom(typeof(Texture2D)))
                return Buscar(path, Imagenes) is string imagen ? Textura(imagen) as T : null;
            if (typeof(T) == typeof(Sprite))
                return Buscar(path, Imagenes) is string arte ? Cargar(arte, "S", CargarSprite) as T : null;
            if (typeof(T).IsAssignableFrom(typeof(TextAsset)))
                return Buscar(path, Textos) is string texto ? Cargar(texto, "A", CargarTexto) as T : null;
            return null;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font) || path != "LegacyRuntime.ttf") return null;
            if (fuenteIncorporada == null) fuenteIncorporada = new Font { name = "LegacyRuntime" };
            return fuenteIncorporada as T;
        }

        private static string Buscar(string ruta, string[] extensiones)
        {
            foreach (string extension in extensiones)
            {
                string archivo = Path.Combine(AppContext.BaseDirectory, "Resources", ruta + extension);
                if (File.Exists(archivo)) return archivo;
            }
            return null;
        }

        private static Object Cargar(string archivo, string clase, Func<string, Object> crear)
        {
            string clave = clase + archivo;
            if (cargados.TryGetValue(clave, out Object previo) && previo != null) return previo;
            Object nuevo = crear(archivo);
            nuevo.name = Path.GetFileNameWithoutExtension(archivo);
            cargados[clave] = nuevo;
            return nuevo;
        }

        private static Texture2D Textura(string archivo) => (Texture2D)Cargar(archivo, "T", CargarTextura);

        // Decodes to RGBA and flips the rows, since Unity's row 0 is the bottom one.
        private static Object CargarTextura(string archivo)
        {
            ImageResult imagen = ImageResult.FromMemory(File.ReadAllBytes(archivo), ColorComponents.RedGreenBlueAlpha);
            int w = imagen.Width, h = imagen.Height;
            var pixeles = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = ((h - 1 - y) * w + x) * 4;
                    pixeles[y * w + x] = new Color32(imagen.Data[i], imagen.Data[i + 1], imagen.Data[i + 2], imagen.Data[i + 3]);
                }
            return new Texture2D(w, h, pixeles) { wrapMode = TextureWrapMode.Clamp };
        }

        // The texture's sprite, as an image imported as a single sprite: full rect, pivot at the
        // centre, 100 pixels per unit.
        private static Object CargarSprite(string archivo)
        {
            Texture2D textura = Textura(archivo);
            return Sprite.Create(textura, new Rect(0, 0, textura.width, textura.height), new Vector2(0.5f, 0.5f),
                100f, 0, SpriteMeshType.Tight);
        }

        private static Object CargarTexto(string archivo) =>
            new TextAsset(File.ReadAllText(archivo), File.ReadAllBytes(archivo));
    }
}
