/*
 * Builds vector drawings for idle scenes and runs a small physics model for a draggable desktop
 * pet. `DibujosReposoGotita.Preparar` turns a `PoseGotita` into a reused list of
 * `TrazoReposoGotita` strokes: lines, rectangles and ovals, each with its alpha already scaled by
 * the current fade. Each scene derives its motion from `pose.Tiempo` through repeat, ping-pong or
 * one-shot windows. `FisicaMascotaEscritorio` holds the pet's position inside a rectangle and
 * passes between three states: dragged (`Arrastrar`), idle bobbing around a rest point, and flight
 * with gravity and bounces after `Soltar`. Calling `Avanzar` once per frame moves the flight
 * forward in fixed substeps.
 */
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using UnityEngine.UI;


namespace TaldaLia
{
    internal sealed class DibujosReposoGotita
    {
        /// <summary>
        /// Fixed palette shared by every scene. Alphas are not final: `Agregar` multiplies them by
        /// `opacidad`, so `Sombra`'s alpha of 110 becomes 55 at half fade.
        /// </summary>
        private static readonly Color32 Oscuro = new Color32(27, 73, 92, 255), Claro = new Color32(176, 244, 245, 255), Luz = new Color32(112, 215, 223, 255), Papel = new Color32(255, 247, 219, 255), Lomo = new Color32(71, 59, 135, 255), Tinta = new Color32(24, 37, 58, 255), Menta = new Color32(107, 240, 194, 255), Lila = new Color32(186, 172, 255, 255), Sombra = new Color32(8, 26, 43, 110);
        /// <summary>
        /// One list is cleared and refilled on each `Preparar` call, and the same instance is
        /// returned. A caller must finish with it before the next call.
        /// </summary>
        private readonly List<TrazoReposoGotita> trazos = new List<TrazoReposoGotita>(40);
        /// <summary>
        /// Fade factor applied by `Agregar` to each stroke added after it is set. Scenes overwrite
        /// it partway through, so different elements fade separately.
        /// </summary>
        private float opacidad;

        /// <summary>
        /// The scenes listed here are the same thirteen that `Preparar` has cases for. Any other
        /// scene gives an empty list.
        /// </summary>
        internal static bool UsaUtileria(EscenaGotita escena)
        {
            return escena is EscenaGotita.Dormitar or EscenaGotita.Leer or EscenaGotita.Teclear or EscenaGotita.Pensar or EscenaGotita.Burbujas or EscenaGotita.Caricia or EscenaGotita.Contar or EscenaGotita.OrdenarBloques or EscenaGotita.RevisarCodigo or EscenaGotita.EstirarBrazos or EscenaGotita.Graficar or EscenaGotita.Depurar or EscenaGotita.Robot;
        }

        internal List<TrazoReposoGotita> Preparar(PoseGotita pose)
        {
            trazos.Clear();
            // This reset is needed because several branches leave `opacidad` changed after their
            // last element.
            opacidad = pose.Opacidad;
            switch (pose.Escena)
            {
                case EscenaGotita.Caricia: DibujarCaricia(pose); break;
                case EscenaGotita.Contar: ContarBurbujas(pose); break;
                case EscenaGotita.OrdenarBloques: OrdenarBloques(pose.Tiempo); break;
                case EscenaGotita.RevisarCodigo: RevisarCodigo(pose.Tiempo); break;
                case EscenaGotita.EstirarBrazos: EstirarBrazos(pose); break;
                case EscenaGotita.Dormitar:
                    for (int i = 0; i < 3; i++)
                    {
                        // Three Z shapes, offset from each other by a third of a cycle. Each cycle
                        // lasts about 3.45 s, and over it each Z drifts up and right while growing
                        // from 9 to 20. At k=.5: x=178.5, y=65.5, size=14.
                        float k = Mathf.Repeat(pose.Tiempo * .29f + i / 3f, 1), x = 164 + 29 * k, y = 83 - 35 * k, size = 9 + 11 * k;
                        // A sine fade is zero at k=0 and k=1, so each Z appears and disappears
                        // without a pop.
                        opacidad = pose.Opacidad * Mathf.Sin(k * Mathf.PI);
                        // Top bar, diagonal, then bottom bar together make the Z.
                        Linea(x, y, x + size, y, 3, Claro);
                        Linea(x + size, y, x, y + size * .8f, 3, Claro);
                        Linea(x, y + size * .8f, x + size, y + size * .8f, 3, Claro);
                    }
                    break;
                case EscenaGotita.Leer: LeerLibro(pose.Tiempo); break;
                case EscenaGotita.Teclear: TeclearCodigo(pose.Tiempo); break;
                case EscenaGotita.Graficar: Graficar(pose.Tiempo); break;
                case EscenaGotita.Depurar: Depurar(pose); break;
                case EscenaGotita.Robot: SaludarRobot(pose); break;
                case EscenaGotita.Pensar:
                    // A large oval with two shrinking dots trailing toward lower left, then two
                    // angle marks, one pointing left and one pointing right, inside the large
                    // oval.
                    Ovalo(183, 88, 24, 16, Oscuro); Ovalo(169, 108, 5, 4, Oscuro); Ovalo(162, 114, 3, 2, Oscuro);
                    Linea(178, 82, 173, 88, 2.7f, Claro); Linea(173, 88, 178, 94, 2.7f, Claro);
                    Linea(189, 82, 194, 88, 2.7f, Claro); Linea(194, 88, 189, 94, 2.7f, Claro);
                    break;
                case EscenaGotita.Burbujas:
                    for (int i = 0; i < 5; i++)
                    {
                        // Five bubbles. Even indexes go left of x=128 and odd ones go right; they
                        // spread outward with a small sine wobble while rising 96. For example,
                        // i=1 at k=0 sits at (176,155) with radius 3.6.
                        float k = Mathf.Repeat(pose.Tiempo * .36f + i / 5f, 1), side = i % 2 == 0 ? -1 : 1, x = 128 + side * (48 + 44 * k + 5 * Mathf.Sin(k * 7)), y = 155 - 96 * k, r = 3.6f + 3 * k;
                        opacidad = pose.Opacidad * Mathf.Sin(k * Mathf.PI);
                        // Its own alpha of 170 is then multiplied again by the sine fade.
                        Ovalo(x, y, r, r, new Color32(118, 237, 243, 170));
                        // A small highlight offset up and left of each bubble's centre.
                        Ovalo(x - r * .25f, y - r * .35f, r * .3f, r * .27f, Claro);
                    }
                    break;
            }
            return trazos;
        }

        private void LeerLibro(float tiempo)
        {
            // The book scene repeats every 4.6 s, and the page turn takes up only its last
            // stretch.
            float progreso = Mathf.Repeat(tiempo, 4.6f);
            Ovalo(128, 214, 47, 7, Sombra);
            // Strokes stay in call order, so the shadow, cover, spine, pages and page edges are
            // listed back to front.
            Cuadro(82, 174, 174, 208, Lomo); Cuadro(83, 200, 173, 210, Tinta);
            Cuadro(87, 167, 126, 204, Papel); Cuadro(130, 167, 169, 204, Papel);
            Cuadro(87, 201, 126, 204, new Color32(217, 200, 174, 255)); Cuadro(130, 201, 169, 204, new Color32(217, 200, 174, 255));
            Cuadro(85, 166, 87, 191, Lila); Cuadro(125, 167, 127, 203, new Color32(210, 186, 149, 255)); Cuadro(129, 167, 132, 203, Color.white);
            Cuadro(158, 168, 163, 182, new Color32(230, 146, 131, 255));
            Corchetes(105, 180, 8, 4.4f, Lomo);
            for (int i = 0; i < 3; i++) { Linea(91, 190 + 4 * i, 119 - 3 * i, 190 + 4 * i, 1.4f, Oscuro); Linea(136, 185 + 6 * i, 162 - i * 3, 185 + 6 * i, 1.7f, Oscuro); }
            // Page-turn progress is 0 until 3.45 s into the cycle and 1 after 4.3 s, eased by
            // SmoothStep.
            float p = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(3.45f, 4.3f, progreso));
            // The turning page is skipped at rest, so the two still pages show alone.
            if (p > 0 && p < 1)
            {
                // The page edge sweeps from x=164 to 92 and lifts at most 12 at p=.5. Min/Max keep
                // the rectangle's corners ordered as the edge crosses the spine at 128.
                float x = Mathf.Lerp(164, 92, p), lift = Mathf.Sin(p * Mathf.PI) * 12;
                Cuadro(Mathf.Min(128, x), 167 - lift, Mathf.Max(128, x), 202, Papel);
                Linea(x, 167 - lift, x, 202, 2, Color.white);
            }
        }

        private void TeclearCodigo(float tiempo)
        {
            MarcoPantalla(85, 163, 171, 209);
            Cuadro(75, 207, 181, 214, Tinta); Cuadro(81, 208, 175, 211, Luz);
            // The typing scene runs on a 4 s loop.
            float progreso = Mathf.Repeat(tiempo, 4);
            for (int i = 0; i < 3; i++)
            {
                float y = 179 + i * 7, visible = Mathf.Clamp01((progreso - .32f - i * .68f) / .6f), sangria = i == 0 ? 0 : 5;
                Linea(98 + sangria, y, 106 + sangria, y, 2.1f, Lila);
                if (visible > 0) Linea(110 + sangria, y, 110 + sangria + visible * (40 - sangria), y, 2.4f, Menta);
            }
            // Cursor blink: the period is 1/2.4 ≈ .42 s, and the cursor shows for 58% of it.
            if (Mathf.Repeat(progreso * 2.4f, 1) < .58f) Cuadro(98, 197, 101, 201, Claro);
        }

        private void Graficar(float tiempo)
        {
            MarcoPantalla(78, 154, 178, 214);
            // Four vertical and four horizontal grid lines, drawn in one loop.
            for (int i = 0; i < 4; i++) { Linea(94 + 20 * i, 169, 94 + 20 * i, 205, 1, Oscuro); Linea(91, 172 + 10 * i, 168, 172 + 10 * i, 1, Oscuro); }
            Linea(90, 202, 169, 202, 1.7f, Claro); Linea(94, 205, 94, 168, 1.7f, Claro);
            // p sweeps 0→1→0. Each direction takes about 2.6 s.
            float p = Mathf.PingPong(tiempo * .38f, 1);
            Vector2 antes = PuntoDeGrafica(0);
            // The curve is split into 12 segments. Segments whose end lies at or before the cursor
            // are coloured as already drawn.
            for (int i = 1; i <= 12; i++)
            {
                float t = i / 12f; Vector2 despues = PuntoDeGrafica(t);
                Linea(antes.x, antes.y, despues.x, despues.y, 2, t <= p ? Menta : Lila);
                antes = despues;
            }
            Vector2 cursor = PuntoDeGrafica(p); Ovalo(cursor.x, cursor.y, 4.7f, 4.7f, Menta); Ovalo(cursor.x - .45f, cursor.y - .65f, 2.3f, 2.3f, Color.white);
        }

        private static Vector2 PuntoDeGrafica(float progreso)
        {
            // A parabola from (96,196) at 0 to (164,171) at 1. Y shrinks as progress grows, so the
            // curve climbs up the screen.
            return new Vector2(96 + 68 * progreso, 196 - 25 * progreso * progreso);
        }

        private void Depurar(PoseGotita pose)
        {
            MarcoPantalla(74, 163, 165, 213);
            for (int i = 0; i < 4; i++) Linea(86 + i % 2 * 5, 179 + i * 7, 113 + 5 * i, 179 + i * 7, 2, i % 2 == 0 ? Lila : Claro);
            // A 5.2 s loop. Before 3.25 s a magnifier moves onto a bug; after that a check mark
            // shows.
            float c = Mathf.Repeat(pose.Tiempo, 5.2f);
            if (c > 3.25f)
            {
                // The check mark is drawn before `opacidad` changes, so it stays at full pose
                // opacity.
                Ovalo(151, 190, 10, 10, Menta); Linea(146, 190, 150, 194, 2.8f, Tinta); Linea(150, 194, 157, 186, 2.8f, Tinta);
                // pop rises and falls over 3.25–4.3 s. After that InverseLerp clamps to 1 and
                // sin(π)≈0, so the sparkles vanish while the check stays.
                float pop = Mathf.Sin(Mathf.PI * Mathf.InverseLerp(3.25f, 4.3f, c)); opacidad = pose.Opacidad * pop;
                Brillo(168, 149, 7, Menta); Brillo(182, 161, 4, Lila);
            }
            else
            {
                Color32 falla = new Color32(255, 163, 145, 255);
                // Three legs on each side of the bug body.
                for (int i = 0; i < 3; i++) { Linea(144, 186 + i * 4, 141, 184 + i * 6, 1.6f, falla); Linea(154, 186 + i * 4, 157, 184 + i * 6, 1.6f, falla); }
                Ovalo(149, 189, 5.5f, 6.2f, falla); Linea(149, 186, 149, 194, 1.4f, Tinta);
                // The magnifier glides from (115,163) to the bug at (149,189) between .5 and 3.1
                // s.
                float bajada = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.5f, 3.1f, c));
                float x = Mathf.Lerp(115, 149, bajada), y = Mathf.Lerp(163, 189, bajada);
                // The handle is drawn twice, wide and then narrow, so it shows as an outlined bar.
                Linea(x + 8, y + 8, x + 20, y + 20, 7, Lomo); Linea(x + 8, y + 8, x + 20, y + 20, 3, Lila);
                Aro(x, y, 13, 4.2f, Tinta); Aro(x, y, 11, 1.8f, Claro);
            }
        }

        private void SaludarRobot(PoseGotita pose)
        {
            // wave is the squared positive half of a sine, so it is zero for half of each period
            // and the robot rests. dx sways the robot ±9, and y lifts it by up to 18.
            float t = pose.Tiempo, wave = Mathf.Pow(Mathf.Max(0, Mathf.Sin(t * 3.5f + .35f)), 2), dx = 9 * Mathf.Sin(t * 1.3f), y = 172 - 18 * wave;
            // The shadow shrinks as the robot rises.
            Ovalo(179 + dx, 201, 17 - 5 * wave, 4 - wave, Sombra);
            Linea(179 + dx, y - 12, 176 + dx, y - 20, 2.8f, Tinta); Ovalo(176 + dx, y - 21, 3.3f, 3.3f, Menta);
            Cuadro(164 + dx, y + 3, 194 + dx, y + 18, Tinta); Cuadro(167 + dx, y + 5, 191 + dx, y + 15, Lomo); Ovalo(179 + dx, y + 10, 2.5f, 2.5f, Menta);
            Cuadro(160 + dx, y - 15, 198 + dx, y + 5, Tinta); Cuadro(163 + dx, y - 12, 195 + dx, y + 2, Lila);
            Cuadro(167 + dx, y - 9, 191 + dx, y - 1, Tinta);
            // Blink: during the last .22 s of each 2.7 s cycle, the eye height drops from 1.9 to
            // .65.
            float altoOjos = Mathf.Repeat(t, 2.7f) < 2.48f ? 1.9f : .65f; Ovalo(174 + dx, y - 5, 2.2f, altoOjos, Menta); Ovalo(184 + dx, y - 5, 2.2f, altoOjos, Menta);
            // Sparkles appear only near the top of a hop and fade in as wave goes from .6 to 1.
            if (wave > .6f)
            {
                opacidad = pose.Opacidad * Mathf.InverseLerp(.6f, 1, wave);
                Brillo(203 + dx, y - 20, 4, Claro); Brillo(155 + dx, y - 14, 3, Lila);
            }
        }

        private void MarcoPantalla(float x1, float y1, float x2, float y2)
        {
            // A shared screen frame: a shadow under the bottom edge, an outer body, a panel inset
            // by 4, a header rule and two dots.
            Ovalo((x1 + x2) * .5f, y2 + 3, (x2 - x1) * .5f, 5, Sombra); Cuadro(x1, y1, x2, y2, Lomo); Cuadro(x1 + 4, y1 + 4, x2 - 4, y2 - 4, Tinta);
            Linea(x1 + 7, y1 + 10, x2 - 7, y1 + 10, 1.4f, Oscuro); Ovalo(x1 + 9, y1 + 7, 1.7f, 1.7f, Lila); Ovalo(x1 + 15, y1 + 7, 1.7f, 1.7f, Menta);
        }

        private void Aro(float x, float y, float radio, float ancho, Color32 tinta)
        {
            // A ring drawn as 16 chords of π/8. The last chord ends at angle 2π, which closes the
            // ring at the start point.
            Vector2 anterior = new Vector2(x + radio, y);
            for (int i = 1; i <= 16; i++)
            {
                float a = i * Mathf.PI / 8; Vector2 siguiente = new Vector2(x + Mathf.Cos(a) * radio, y + Mathf.Sin(a) * radio);
                Linea(anterior.x, anterior.y, siguiente.x, siguiente.y, ancho, tinta); anterior = siguiente;
            }
        }
        /// <summary>
        /// A plus shape with a small white centre.
        /// </summary>
        private void Brillo(float x, float y, float radio, Color32 tinta) { Linea(x - radio, y, x + radio, y, 1.6f, tinta); Linea(x, y - radio, x, y + radio, 1.6f, tinta); Ovalo(x, y, 1.6f, 1.6f, Color.white); }
        /// <summary>
        /// A pair of angle brackets around x: the left one opens right, the right one opens left.
        /// </summary>
        private void Corchetes(float x, float y, float ancho, float alto, Color32 tinta) { Linea(x - ancho * .5f, y - alto, x - ancho, y, 1.9f, tinta); Linea(x - ancho, y, x - ancho * .5f, y + alto, 1.9f, tinta); Linea(x + ancho * .5f, y - alto, x + ancho, y, 1.9f, tinta); Linea(x + ancho, y, x + ancho * .5f, y + alto, 1.9f, tinta); }

        private void DibujarCaricia(PoseGotita pose)
        {
            // side mirrors every x offset, so the effect appears on the side given by `Direccion`.
            float side = pose.Direccion < 0 ? -1 : 1;
            for (int onda = 0; onda < 2; onda++)
            {
                // Here Tiempo is used as one-shot progress, not a loop. The second ripple starts
                // .14 later, but both reach p=1 at Tiempo=.92; outside the open range (0,1)
                // nothing is drawn.
                float p = (pose.Tiempo - onda * .14f) / (.92f - onda * .14f); if (p <= 0 || p >= 1) continue;
                // Quadratic ease-out: the ripple grows quickly and then slows. rx grows 14→46 and
                // ry grows 11→33.
                float eased = 1 - (1 - p) * (1 - p), rx = Mathf.Lerp(14, 46, eased), ry = Mathf.Lerp(11, 33, eased);
                float cx = 128 + side * 43, cy = 108;
                opacidad = pose.Opacidad * Mathf.Sin(p * Mathf.PI) * (onda == 0 ? .94f : .57f);
                // An arc from −1.28 to .47 rad, drawn in 8 segments, with x mirrored by side.
                Vector2 antes = new Vector2(cx + side * Mathf.Cos(-1.28f) * rx, cy + Mathf.Sin(-1.28f) * ry);
                for (int i = 1; i <= 8; i++)
                {
                    float a = Mathf.Lerp(-1.28f, .47f, i / 8f), x = cx + side * Mathf.Cos(a) * rx, yy = cy + Mathf.Sin(a) * ry;
                    // A wide, faint stroke and then a thin, bright one on the same segment give
                    // each segment a glowing edge.
                    Linea(antes.x, antes.y, x, yy, 5, new Color32(109, 232, 243, 54));
                    Linea(antes.x, antes.y, x, yy, 1.8f, new Color32(207, 253, 255, 199));
                    antes = new Vector2(x, yy);
                }
            }
            for (int i = 0; i < 3; i++)
            {
                // Three droplets staggered by .085. They also finish at Tiempo=.92, so they end
                // with the ripples.
                float p = (pose.Tiempo - i * .085f) / (.92f - i * .085f); if (p <= 0 || p >= 1) continue;
                float x = 128 + side * (62 + i * 7 + p * 24 + 3 * Mathf.Sin(p * 5 + i)), y = 105 + i * 11 - p * (30 + i * 4), r = Mathf.Lerp(2.5f + i * .45f, 5.6f + i * .6f, p);
                opacidad = pose.Opacidad * Mathf.Sin(p * Mathf.PI);
                Ovalo(x, y, r, r * 1.12f, new Color32(181, 246, 253, 210)); Ovalo(x + side * r * .13f, y + r * .15f, r * .7f, r * .75f, new Color32(78, 194, 215, 175)); Ovalo(x - r * .29f, y - r * .39f, r * .25f, r * .22f, Claro);
            }
        }

        private void ContarBurbujas(PoseGotita pose)
        {
            for (int i = 0; i < 3; i++)
            {
                // Three bubbles, a third of a cycle apart, each rising 51 while drifting right.
                float p = Mathf.Repeat(pose.Tiempo * .34f - i / 3f, 1), x = 189 + 16 * p + 6 * Mathf.Sin(p * 5 + i), y = 108 - p * 51, r = 5.5f + i * .8f;
                opacidad = pose.Opacidad * Mathf.Sin(p * Mathf.PI);
                Ovalo(x, y, r, r, Claro); Ovalo(x + .5f, y + .5f, r * .81f, r * .81f, Luz);
                // Bubble i holds i+1 dots centred on x; for i=2 the offsets are −3.25, 0 and 3.25.
                for (int n = 0; n <= i; n++) Ovalo(x + (n - i * .5f) * 3.25f, y + .5f, 1.05f, 1.05f, Oscuro);
                Ovalo(x - r * .35f, y - r * .4f, 1.3f, .9f, Color.white);
            }
        }

        private void OrdenarBloques(float tiempo)
        {
            Color32[] colores = { new Color32(141, 201, 224, 255), new Color32(194, 180, 224, 255), new Color32(155, 222, 189, 255) };
            Ovalo(128, 213, 57, 6, new Color32(8, 38, 53, 125));
            for (int i = 0; i < colores.Length; i++)
            {
                // Block 0 is ahead by .32 and block 2 by nothing, so they move in a staggered
                // wave. Spacing narrows from 42 to 24 around x=128 while each block hops 6+5i.
                float p = Mathf.SmoothStep(0, 1, Mathf.PingPong(tiempo * .43f + (colores.Length - 1 - i) * .16f, 1)), x = 128 + (i - 1) * Mathf.Lerp(42, 24, p), y = 198 - (6 + i * 5) * Mathf.Sin(p * Mathf.PI);
                Cuadro(x - 11, y - 11, x + 11, y + 11, Oscuro); Cuadro(x - 9, y - 9, x + 9, y + 8, colores[i]); Linea(x - 7, y - 7, x + 7, y - 7, 1, Color.white);
                // d=−1 and d=1 draw mirrored chevrons, one pointing left and one pointing right,
                // on each block's face.
                for (int d = -1; d <= 1; d += 2) { Linea(x + d * 3, y - 3, x + d * 6, y, 1.5f, Oscuro); Linea(x + d * 6, y, x + d * 3, y + 3, 1.5f, Oscuro); }
            }
        }

        private void RevisarCodigo(float tiempo)
        {
            Ovalo(128, 212, 47, 7, new Color32(8, 38, 53, 125));
            Cuadro(90, 169, 166, 209, Oscuro); Cuadro(94, 172, 161, 206, Luz); Cuadro(98, 175, 156, 203, Papel);
            // scan ping-pongs between 0 and 4. Min keeps the floor at row 3 at the instant scan
            // reaches 4, so the highlight steps through rows 0–3.
            float scan = Mathf.PingPong(tiempo * 1.8f, 4), selected = Mathf.Min(3, Mathf.FloorToInt(scan));
            Cuadro(99, 178 + selected * 6, 154, 183 + selected * 6, Claro);
            for (int i = 0; i < 4; i++)
            {
                // Rows 1 and 2 are indented. The right end of the second segment alternates
                // between 145 and 138.
                float y = 180 + i * 6, indent = i is 1 or 2 ? 7 : 0;
                Linea(102 + indent, y, 117 + indent, y, 1.25f, Oscuro);
                Linea(121 + indent, y, 145 - i % 2 * 7, y, 1.25f, new Color32(82, 130, 139, 255));
            }
            Ovalo(161, 189, 1.45f, 1.45f, Oscuro);
        }

        private void EstirarBrazos(PoseGotita pose)
        {
            for (int side = -1; side <= 1; side += 2)
            {
                // The shoulder and elbow are fixed. Only the hand moves.
                Vector2 shoulder = new Vector2(128 + side * 57, 161), elbow = new Vector2(128 + side * 87, 158);
                // Hand height follows `pose.Opacidad`: at 1 the hand reaches y=113, at 0 it stays
                // at 146. The phase offset by side keeps the ±2 sway of the two hands out of step.
                float extend = 2 * Mathf.Sin(pose.Tiempo * 1.2f + side); Vector2 hand = new Vector2(128 + side * (76 + extend), 146 - 33 * pose.Opacidad);
                Vector2 anterior = shoulder; for (int i = 1; i <= 7; i++)
                {
                    // Nested Lerp gives a quadratic Bézier through the elbow control point,
                    // sampled at 7 segments.
                    float p = i / 7f; Vector2 punto = Vector2.Lerp(Vector2.Lerp(shoulder, elbow, p), Vector2.Lerp(elbow, hand, p), p);
                    Linea(anterior.x, anterior.y, punto.x, punto.y, 6, Oscuro); Linea(anterior.x, anterior.y, punto.x, punto.y, 4, Claro); anterior = punto;
                }
                Ovalo(hand.x, hand.y, 5.2f, 5.8f, Oscuro); Ovalo(hand.x, hand.y - .6f, 4.3f, 4.7f, Claro);
            }
        }

        private void Cuadro(float x, float y, float x2, float y2, Color32 color)
        {
            // Rectangles pass two opposite corners and a zero width.
            Agregar(TrazoReposoGotita.Forma.Rectangulo, x, y, x2, y2, 0, color);
        }

        private void Linea(float x, float y, float x2, float y2, float ancho, Color32 color)
        {
            Agregar(TrazoReposoGotita.Forma.Linea, x, y, x2, y2, ancho, color);
        }

        private void Ovalo(float x, float y, float rx, float ry, Color32 color)
        {
            // For ovals, B holds the radii, not a second point.
            Agregar(TrazoReposoGotita.Forma.Ovalo, x, y, rx, ry, 0, color);
        }

        private void Agregar(TrazoReposoGotita.Forma tipo, float x, float y, float x2, float y2, float ancho, Color32 color)
        {
            // Applies the current fade; for example, alpha 170 at `opacidad` .5 becomes 85. The
            // byte cast truncates any fraction.
            color.a = (byte)(color.a * opacidad);
            trazos.Add(new TrazoReposoGotita
            {
                Tipo = tipo,
                A = new Vector2(x, y),
                B = new Vector2(x2, y2),
                Ancho = ancho,
                Color = color
            });
        }
    }
    internal sealed class FisicaMascotaEscritorio
    {
        /// <summary>
        /// `Radio` is the unscaled margin kept from the area's edges. `DuracionSalpicadura` also
        /// serves as the "no splash playing" value of `EdadSalpicadura`.
        /// </summary>
        internal const float Radio = 64f, DuracionSalpicadura = .64f;
        internal Vector2 Posicion { get; private set; }
        internal Vector2 Velocidad { get; private set; }
        internal Vector2 Deformacion { get; private set; } = Vector2.one;
        /// <summary>
        /// Starting at the full duration means no splash plays before the first impact.
        /// </summary>
        internal float EdadSalpicadura { get; private set; } = DuracionSalpicadura;
        internal Vector2 PosicionImpacto { get; private set; }
        internal bool EnVuelo { get; private set; }
        internal int Salpicaduras { get; private set; }
        /// <summary>
        /// `deformacion` is the base squash, which relaxes toward 1; `Deformacion` adds the idle
        /// wobble on top. `reposo` is the anchor point the idle bob moves around.
        /// </summary>
        private Vector2 deformacion = Vector2.one, reposo;
        private Rect area;
        private float escala, fase, duracionVuelo;

        internal FisicaMascotaEscritorio(Rect area, float escala)
        {
            this.area = area;
            this.escala = escala;
            // The starting point is measured from the bottom-right corner in scaled units and
            // clamped into the area.
            Posicion = Acotar(new Vector2(area.xMax - 145f * escala, area.yMax - 180f * escala));
            reposo = Posicion;
        }

        internal void AjustarArea(Rect valor)
        {
            // An unchanged rectangle leaves position and anchor untouched.
            if (valor == area)
                return;
            area = valor;
            Posicion = Acotar(Posicion);
            reposo = Acotar(reposo);
        }

        internal void Arrastrar(Vector2 destino, Vector2 velocidad, bool animaciones)
        {
            // A drag cancels any flight and any running splash.
            EnVuelo = false;
            EdadSalpicadura = DuracionSalpicadura;
            Posicion = Acotar(destino);
            reposo = Posicion;
            Velocidad = velocidad;
            // Vertical drag speed stretches the shape: at escala 1, a velocity.y of 1300 gives .5,
            // which is clamped to .16, so the result is (.84, 1.16).
            float estiramiento = animaciones
                ? Mathf.Clamp(velocidad.y / (2600f * escala), -.16f, .16f)
                : 0f;
            Deformacion = deformacion = new Vector2(1f - estiramiento, 1f + estiramiento);
            // Resetting the phase lets the idle bob ramp in again from the new anchor.
            fase = 0f;
        }

        internal void Soltar(Vector2 impulso)
        {
            // Throw speed is capped at 2200·escala. Flight begins only at speeds of 100·escala or
            // more; otherwise the pet stays idle.
            Velocidad = Vector2.ClampMagnitude(impulso, 2200f * escala);
            EnVuelo = Velocidad.sqrMagnitude >= 10000f * escala * escala;
            duracionVuelo = fase = 0f;
        }

        internal void Avanzar(float segundos, bool animaciones)
        {
            // Frame time is clamped to .1 s, so a long hitch cannot throw the pet through large
            // jumps.
            segundos = Mathf.Clamp(segundos, 0f, .1f);
            // With animations off, any flight ends where the pet is, and all motion and squash are
            // cleared.
            if (!animaciones)
            {
                if (EnVuelo)
                {
                    reposo = Posicion;
                    EnVuelo = false;
                }

                Velocidad = Vector2.zero;
                EdadSalpicadura = DuracionSalpicadura;
                Deformacion = deformacion = Vector2.one;
                return;
            }

            EdadSalpicadura = Mathf.Min(DuracionSalpicadura, EdadSalpicadura + segundos);
            // Exponential relaxation that does not depend on frame rate; at .016 s about 19% of
            // the remaining squash is removed.
            deformacion = Vector2.Lerp(deformacion, Vector2.one, 1f - Mathf.Exp(-13f * segundos));

            if (!EnVuelo)
            {
                fase += segundos;
                // suave ramps the bob amplitude in over the first second, so motion starts from
                // the anchor without a jump.
                float suave = Mathf.Min(fase, 1f) * escala;
                Posicion = Acotar(reposo + new Vector2(
                    Mathf.Sin(fase * 1.15f) * 7f,
                    Mathf.Sin(fase * 2.35f) * 6f) * suave);
                // The shape widens while it shortens and the reverse, in time with the vertical
                // bob.
                Deformacion = Vector2.Scale(deformacion, new Vector2(
                    1f + Mathf.Sin(fase * 2.35f) * .030f,
                    1f - Mathf.Sin(fase * 2.35f) * .042f));
                return;
            }

            duracionVuelo += segundos;
            // Flight runs in substeps of at most .0125 s; for example, .03 s becomes .0125, .0125
            // and .005. `Integrar` stops once the pet lands partway through.
            for (float paso = segundos; paso > 0f; paso -= .0125f)
                Integrar(Mathf.Min(paso, .0125f));
            Deformacion = deformacion;
        }

        private void Integrar(float paso)
        {
            if (!EnVuelo)
                return;

            Vector2 velocidad = Velocidad;
            // Gravity adds to y, and the floor is the yMax side, as `tocaFondo` below relies on.
            velocidad.y += 1075f * escala * paso;
            // Horizontal drag removes 34% of x speed per second.
            velocidad.x *= 1f - .34f * paso;
            Vector2 inicio = Posicion, sinAcotar = inicio + velocidad * paso;
            Vector2 limitada = Acotar(sinAcotar);
            float impacto = 0f;
            // Landing only counts when the unclamped step went past the bottom edge.
            bool tocaFondo = sinAcotar.y > limitada.y;

            // A side wall reflects x at 67% and squashes the shape tall. The 1 threshold stops
            // endless micro-bounces.
            if (sinAcotar.x != limitada.x && Mathf.Abs(velocidad.x) > 1f)
            {
                impacto = Mathf.Abs(velocidad.x);
                velocidad.x *= -.67f;
                deformacion = new Vector2(.76f, 1.21f);
            }

            // The floor or ceiling reflects y at 58%, adds friction on x and squashes the shape
            // wide. The larger of the two hit speeds is kept.
            if (sinAcotar.y != limitada.y && Mathf.Abs(velocidad.y) > 1f)
            {
                impacto = Mathf.Max(impacto, Mathf.Abs(velocidad.y));
                velocidad.y *= -.58f;
                velocidad.x *= .87f;
                deformacion = new Vector2(1.26f, .74f);
            }

            Posicion = limitada;
            Velocidad = velocidad;
            // A new splash starts only for hits faster than 620·escala, and only after the
            // previous splash has finished. `Salpicaduras` counts them, so watchers can detect
            // each new splash.
            if (impacto > 620f * escala && EdadSalpicadura >= DuracionSalpicadura)
            {
                EdadSalpicadura = 0f;
                PosicionImpacto = limitada;
                Salpicaduras++;
            }

            // Flight ends on the floor below a speed of 95·escala, or after 8 s of flight in any
            // case.
            if ((tocaFondo && velocidad.sqrMagnitude < 9025f * escala * escala) || duracionVuelo > 8f)
            {
                EnVuelo = false;
                Velocidad = Vector2.zero;
                reposo = Posicion;
                fase = 0f;
            }
        }

        private Vector2 Acotar(Vector2 punto)
        {
            // The margin is capped at half the area, so the clamp bounds never cross; a tiny area
            // pins the pet to its centre.
            float margenX = Mathf.Min(Radio * escala, area.width * .5f);
            float margenY = Mathf.Min(Radio * escala, area.height * .5f);
            return new Vector2(
                Mathf.Clamp(punto.x, area.xMin + margenX, area.xMax - margenX),
                Mathf.Clamp(punto.y, area.yMin + margenY, area.yMax - margenY));
        }
    }
}
