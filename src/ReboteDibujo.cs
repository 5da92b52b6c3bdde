using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    /// <summary>
    /// Draws what Rebote de Agua simulates, read from Juego: the capsules, the moving stoppers,
    /// the platform and the splash ring. The drop itself is a separate Image.
    /// </summary>
    internal sealed class ReboteDibujo : DibujoAgua
    {
        internal ReboteMovil Juego;

        protected override void OnPopulateMesh(VertexHelper malla)
        {
            malla.Clear();

            // With no game, the mesh stays empty.
            caja = rectTransform.rect;
            if (Juego == null || caja.width <= 0f)
                return;

            // Board units, 12 across with the origin at the centre, as ReboteMovil places the
            // drop.
            unidad = caja.width / ReboteMovil.Ancho;
            vertices = malla;
            float reloj = Juego.RelojVisual;

            Vector2[] objetivos = Juego.Objetivos;
            for (int i = 0; i < objetivos.Length; ++i)
            {
                // Ordered modes light only the next capsule; Libre lights every one not yet caught.
                bool encendida = !Juego.Capturada(i) && (Juego.Libre || i == Juego.Recuperadas);
                Capsula(objetivos[i], Juego.Capturada(i), encendida, reloj + i * 0.8f);
            }

            Tope(Juego.Tope);
            if (Juego.TieneSegundoTope)
                Tope(Juego.SegundoTope);

            Plataforma(Juego.CentroPlataforma, Juego.MitadPlataforma, reloj);

            if (Juego.Pulso > 0f)
            {
                // Pulso starts at 0.38 after a capture and 0.25 after a bounce, so a bounce's ring
                // starts part-grown. It widens from 0.3 to 0.98 as it fades out.
                float visible = Mathf.Clamp01(Juego.Pulso / 0.38f);
                float radio = Mathf.Lerp(0.98f, 0.3f, visible);
                Color32 tono = Juego.Agua;
                Aro(Juego.Estallido, radio, 0.05f, Alfa(tono, (int)(230 * visible)));
                for (int i = 0; i < 6; ++i)
                {
                    float angulo = Mathf.PI * (0.1f + i * 0.16f);
                    Disco(Juego.Estallido + new Vector2(Mathf.Cos(angulo), Mathf.Sin(angulo)) * (radio * 1.15f), 0.05f,
                          Alfa(tono, (int)(200 * visible)));
                }
            }

            vertices = null;
        }

        private void Capsula(Vector2 centro, bool capturada, bool encendida, float reloj)
        {
            Color32 agua = Juego.Agua;
            // A caught capsule leaves only a faint ring.
            if (capturada)
            {
                Aro(centro, 0.36f, 0.03f, Alfa(agua, 60));
                Disco(centro, 0.05f, Alfa(agua, 70));
                return;
            }

            if (encendida)
            {
                // The glow breathes with the visual clock, and stands still at 0 when animations
                // are off. The outer ring marks the 0.73 capture reach.
                float brillo = 0.5f + 0.5f * Mathf.Sin(reloj * 3f);
                Disco(centro, 0.62f + 0.06f * brillo, Alfa(agua, 30 + (int)(30 * brillo)));
                Aro(centro, 0.73f, 0.025f, Alfa(agua, 70));
            }

            Color32 cuerpo = encendida ? agua : Color32.Lerp(agua, Sombra, 0.55f);
            // Upright pill: two caps and a body, outlined by a darker pill drawn first.
            Pildora(centro, 0.2f, 0.17f, Alfa(Sombra, 170));
            Pildora(centro, 0.17f, 0.15f, cuerpo);
            Cuadro(centro + new Vector2(-0.06f, 0.04f), new Vector2(0.05f, 0.24f), Alfa(Luz, encendida ? 190 : 70));
        }

        private void Pildora(Vector2 centro, float radio, float media, Color32 color)
        {
            Disco(centro + new Vector2(0f, media), radio, color);
            Disco(centro - new Vector2(0f, media), radio, color);
            Cuadro(centro, new Vector2(radio * 2f, media * 2f), color);
        }

        private void Tope(Vector2 centro)
        {
            // Radius 0.48, as the stopper's collider.
            Color32 tono = Juego.Obstaculo;
            Disco(centro + new Vector2(0f, -0.07f), 0.5f, Alfa(Sombra, 150));
            Disco(centro, 0.48f, Color32.Lerp(tono, Sombra, 0.35f));
            Disco(centro + new Vector2(0f, 0.03f), 0.38f, tono);
            Aro(centro, 0.48f, 0.05f, Color32.Lerp(tono, Luz, 0.35f));
            Disco(centro + new Vector2(-0.15f, 0.17f), 0.08f, Alfa(Luz, 200));
        }

        private void Plataforma(float x, float mitad, float reloj)
        {
            // The plank is centred on NivelPlataforma and 0.32 tall, so its top sits at about
            // -2.99, just under the -2.77 bounce line of a 0.22 drop. Round ends stay inside the
            // half-width.
            const float grosor = 0.32f;
            Vector2 centro = new Vector2(x, ReboteMovil.NivelPlataforma);
            float recto = mitad - grosor * 0.5f;
            Color32 tono = Juego.Agua;
            Color32 cuerpo = Color32.Lerp(tono, Sombra, 0.45f);

            Cuadro(centro + new Vector2(0f, -0.08f), new Vector2(mitad * 2f, grosor), Alfa(Sombra, 120));
            Cuadro(centro, new Vector2(recto * 2f, grosor), cuerpo);
            Disco(centro + new Vector2(-recto, 0f), grosor * 0.5f, cuerpo);
            Disco(centro + new Vector2(recto, 0f), grosor * 0.5f, cuerpo);
            Cuadro(centro + new Vector2(0f, grosor * 0.5f - 0.05f), new Vector2(recto * 2f, 0.08f), tono);

            // A glint slides along the top with the visual clock.
            float brillo = x + recto * 0.8f * Mathf.Sin(reloj * 1.6f);
            Cuadro(new Vector2(brillo, centro.y + grosor * 0.5f - 0.05f), new Vector2(0.34f, 0.05f), Alfa(Luz, 150));
        }

        private void Cuadro(Vector2 centro, Vector2 tamano, Color32 color)
        {
            Vector2 mitad = tamano * 0.5f;
            Cuadrilatero(centro - mitad, centro + new Vector2(-mitad.x, mitad.y), centro + mitad,
                         centro + new Vector2(mitad.x, -mitad.y), color);
        }

        private static readonly Color32 Sombra = new Color32(14, 24, 49, 255);
    }
}
