/*
 * Turns the outfit equipped in a classroom profile into pixel layers for the floating silhouette.
 * Fondo holds the cape and any fluorescent glow, Frente holds the glasses and moustache, and Tinte
 * holds the body colour. Actualizar looks up the equipped ids in the catalog. A layer is rebuilt
 * only when its items or effect differ from the last ones drawn. A rebuild reconfigures the single
 * hidden RopaGotita graphic, asks it for a UI mesh and rasterises the triangles in software.
 * Because both layers reuse that one graphic, each pass sets every property it relies on before
 * building.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    /// <summary>Versión de la ropa sobre la silueta flotante.</summary>
    internal sealed class RopaMascotaFlotante : IDisposable
    {
        /// <summary>
        /// Its host object stays inactive, so the graphic is used only as a mesh builder and is
        /// never shown.
        /// </summary>
        private readonly RopaGotita grafica;
        private EstadoAula anterior;
        /// <summary>
        /// Last items drawn for each layer, compared through Cambio to decide whether that layer
        /// must be rebuilt.
        /// </summary>
        private ArticuloTiendaAula capa, lentes, bigote;
        /// <summary>
        /// Last body colour hex and last glow colour, each null when none applies.
        /// </summary>
        private string tono, resplandor;
        /// <summary>
        /// Null when the layer has nothing to draw; otherwise 256×256 pixels stored row after row
        /// from y = 0.
        /// </summary>
        internal Color32[] Fondo { get; private set; }
        internal Color32[] Frente { get; private set; }
        internal Color Tinte { get; private set; }

        internal RopaMascotaFlotante(Transform padre)
        {
            var host = new GameObject("Malla del vestuario flotante", typeof(RectTransform));
            host.transform.SetParent(padre, false);
            host.SetActive(false);
            grafica = host.AddComponent<RopaGotita>();
        }

        internal void Actualizar(EstadoAula estado)
        {
            // Calling again with the same state object does nothing.
            if (anterior == estado) return;
            anterior = estado;
            PerfilAula perfil = estado?.perfil;
            VestuarioAula equipado = perfil?.equipado;
            ArticuloTiendaAula nuevaCapa = Buscar(estado, equipado?.capa, "capa");
            ArticuloTiendaAula nuevosLentes = Buscar(estado, equipado?.lentes, "lentes");
            ArticuloTiendaAula nuevoBigote = Buscar(estado, equipado?.bigote, "bigote");
            // A missing colour id or the id "agua" means no tint.
            string color = string.IsNullOrEmpty(perfil?.color_id) || perfil.color_id == "agua" ? null : perfil.color_hex;
            // The glow reuses the tint colour, and only for the fluorescent effect.
            string efecto = perfil?.color_efecto == "fluorescente" ? color : null;
            if (tono != color)
            {
                tono = color;
                // A null or unparsable hex gives Color.clear.
                Tinte = ColorUtility.TryParseHtmlString(tono ?? "", out Color parsed) ? parsed : Color.clear;
            }
            // A change of glow alone also rebuilds the back layer, because the glow is drawn
            // together with the cape.
            if (Cambio(nuevaCapa, capa) || resplandor != efecto)
            {
                capa = nuevaCapa; resplandor = efecto;
                grafica.Capa = capa; grafica.Lentes = grafica.Bigote = null;
                grafica.Luz = resplandor != null; grafica.Resplandor = resplandor;
                // With no cape and no glow the layer becomes null rather than a transparent array.
                Fondo = capa == null && !grafica.Luz ? null : Coleccionar();
            }
            if (Cambio(nuevosLentes, lentes) || Cambio(nuevoBigote, bigote))
            {
                lentes = nuevosLentes; bigote = nuevoBigote;
                // Light is switched off so the glow shows up only in the back layer.
                grafica.Capa = null; grafica.Lentes = lentes; grafica.Bigote = bigote; grafica.Luz = false;
                Frente = lentes == null && bigote == null ? null : Coleccionar();
            }
        }

        public void Dispose() => UnityEngine.Object.Destroy(grafica.gameObject);

        /// <summary>
        /// Builds the mesh inside a 256×256 rect, so vertex positions map one to one onto pixels.
        /// It then draws the stream three vertices at a time, and a trailing incomplete triple is
        /// ignored.
        /// </summary>
        private Color32[] Coleccionar()
        {
            using (VertexHelper helper = new VertexHelper())
            {
                grafica.ConstruirMalla(helper, new Rect(0, 0, 256, 256));
                List<UIVertex> vertices = new List<UIVertex>(helper.currentIndexCount);
                helper.GetUIVertexStream(vertices);
                Color32[] pixeles = new Color32[256 * 256];
                for (int i = 0; i + 2 < vertices.Count; i += 3)
                    Rasterizar(vertices[i], vertices[i + 1], vertices[i + 2], pixeles);
                return pixeles;
            }
        }

        /// <summary>
        /// Fills each pixel whose centre lies inside the triangle, using barycentric weights taken
        /// from signed areas; dividing by the signed area makes either winding work. For the
        /// triangle (0,0),(4,0),(0,4), pixel (1,1) samples (1.5,1.5), which gives wA=0.25, wB=0.375
        /// and wC=0.375.
        /// </summary>
        private static void Rasterizar(UIVertex a, UIVertex b, UIVertex c, Color32[] pixeles)
        {
            Vector2 pa = a.position, pb = b.position, pc = c.position;
            float area = Cruz(pb - pa, pc - pa);
            // Near-degenerate triangles are dropped so the weights never divide by an area close
            // to zero.
            if (Mathf.Abs(area) < 0.001f) return;
            int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(pa.x, Mathf.Min(pb.x, pc.x))));
            int maxX = Mathf.Min(255, Mathf.CeilToInt(Mathf.Max(pa.x, Mathf.Max(pb.x, pc.x))));
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(pa.y, Mathf.Min(pb.y, pc.y))));
            int maxY = Mathf.Min(255, Mathf.CeilToInt(Mathf.Max(pa.y, Mathf.Max(pb.y, pc.y))));
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    Vector2 punto = new Vector2(x + 0.5f, y + 0.5f);
                    float wA = Cruz(pb - punto, pc - punto) / area;
                    float wB = Cruz(pc - punto, pa - punto) / area;
                    float wC = 1f - wA - wB;
                    if (wA < 0 || wB < 0 || wC < 0) continue;
                    Color32 frente = new Color32(
                        (byte)(a.color.r * wA + b.color.r * wB + c.color.r * wC),
                        (byte)(a.color.g * wA + b.color.g * wB + c.color.g * wC),
                        (byte)(a.color.b * wA + b.color.b * wB + c.color.b * wC),
                        (byte)(a.color.a * wA + b.color.a * wB + c.color.a * wC));
                    int i = y * 256 + x;
                    // Overlapping triangles blend over what is already there, so the order of the
                    // mesh decides which one sits on top.
                    pixeles[i] = Componer(pixeles[i], frente);
                }
        }

        private static float Cruz(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        /// <summary>
        /// Over compositing. With an opaque background and a foreground of alpha 128, pf≈0.50 and
        /// pb≈0.50, so the total alpha is 1 and the result is a near-even blend at full opacity.
        /// </summary>
        private static Color32 Componer(Color32 fondo, Color32 frente)
        {
            if (fondo.a == 0 || frente.a == 255) return frente;
            if (frente.a == 0) return fondo;
            float pf = frente.a / 255f, pb = fondo.a / 255f * (1f - pf), sa = pf + pb;
            Color32 mezcla = Color32.Lerp(fondo, frente, pf / sa);
            mezcla.a = (byte)(sa * 255f);
            return mezcla;
        }

        /// <summary>
        /// True when exactly one side is null, or when the id or any visual field differs; two
        /// nulls count as unchanged.
        /// </summary>
        private static bool Cambio(ArticuloTiendaAula nuevo, ArticuloTiendaAula previo) =>
            previo?.id != nuevo?.id || previo?.color != nuevo?.color || previo?.acento != nuevo?.acento ||
            previo?.forro != nuevo?.forro || previo?.estilo != nuevo?.estilo || previo?.patron != nuevo?.patron;

        /// <summary>
        /// Linear search for the first catalog item matching both the id and the type; returns null
        /// for an empty id or a missing catalog.
        /// </summary>
        private static ArticuloTiendaAula Buscar(EstadoAula estado, string id, string tipo)
        {
            if (string.IsNullOrEmpty(id) || estado?.catalogo == null) return null;
            foreach (ArticuloTiendaAula item in estado.catalogo) if (item?.id == id && item.tipo == tipo) return item;
            return null;
        }
    }
}
