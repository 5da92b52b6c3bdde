/*
 * Builds twenty knock-down levels from compact tower descriptions. Each Arrecife call lays out one
 * level. For every Formacion it adds the tower's base platform and computes a target block
 * position for each row offset, linking that target to the base. It then appends the rock
 * obstacles after all the bases and hands both the targets and the platforms to NivelTiroFisico.
 * Torre and Roca differ only in fixed thickness, rotation and the last flag passed to
 * PlataformaTiro, so the numbers written in Catalogo fully decide a level's geometry.
 */
using UnityEngine;

namespace TaldaLia
{
    /// <summary>
    /// Catalog of the knock-down levels. Each level has towers of blocks standing on base platforms,
    /// plus extra rocks.
    /// </summary>
    internal static class NivelesDerribo
    {
        /// <summary>
        /// Used as the second size component of every tower base, while rocks supply their own
        /// height. Block heights above a base are not derived from this value; they come from
        /// primeraFila and Separacion.
        /// </summary>
        private const float GrosorBase = 0.42f;
        /// <summary>
        /// Distance between neighbouring block centres, used both across a row and from one row to
        /// the next. Row offsets below are given in these units.
        /// </summary>
        private const float Separacion = 0.722f;

        /// <summary>
        /// A tower base together with its rows of block x-offsets. The rows run bottom to top.
        /// </summary>
        private readonly struct Formacion
        {
            /// <summary>
            /// The base platform whose Centro anchors every block in the formation.
            /// </summary>
            internal readonly PlataformaTiro Plataforma;
            /// <summary>
            /// One array per row, with index 0 as the bottom row. Each value is a block centre
            /// offset from the base centre, measured in Separacion units. The struct is readonly,
            /// but the arrays it references can still be changed.
            /// </summary>
            internal readonly float[][] Filas;
            internal Formacion(PlataformaTiro plataforma, float[][] filas) { Plataforma = plataforma; Filas = filas; }
        }

        /// <summary>
        /// Returns the params array itself, so Fila(-1, 0, 1) is just a readable way to write one
        /// row inside the nested Torre calls. Fila(0) is a single block centred on the base.
        /// </summary>
        private static float[] Fila(params float[] centros) => centros;

        /// <summary>
        /// Makes a base with width ancho, thickness GrosorBase, rotation 0 and flag false. The
        /// width is not checked against the rows. In "Muralla baja", for example, the outer offsets
        /// ±2 put blocks 1.444 from the centre, which is inside the half-width of 1.90.
        /// </summary>
        private static Formacion Torre(float x, float y, float ancho, params float[][] filas)
            => new Formacion(new PlataformaTiro(new Vector2(x, y), new Vector2(ancho, GrosorBase), 0f, false), filas);

        /// <summary>
        /// A rock obstacle with its own width, height and rotation, where rotation defaults to 0
        /// when omitted, and flag true. Unlike tower bases, rocks never get targets.
        /// </summary>
        private static PlataformaTiro Roca(float x, float y, float ancho, float alto, float giro = 0f)
            => new PlataformaTiro(new Vector2(x, y), new Vector2(ancho, alto), giro, true);

        /// <summary>
        /// Builds one level, passing x and y as the level's Vector2 and tiros as its count. Targets
        /// come only from tower rows, so a level given no formations would have no targets at all.
        /// </summary>
        private static NivelTiroFisico Arrecife(string nombre, float x, float y, int tiros, Formacion[] torres, params PlataformaTiro[] obstaculos)
        {
            // The capacity is exactly the number of platforms that get added: one base per
            // formation plus every obstacle.
            var plataformas = new System.Collections.Generic.List<PlataformaTiro>(torres.Length + obstaculos.Length);
            // The target count isn't known in advance; it equals the sum of all row lengths, for
            // example 3 + 2 + 1 = 6 for "La pirámide".
            var objetivos = new System.Collections.Generic.List<ObjetivoTiro>();
            // The vertical distance from a base centre to its bottom row of blocks; each higher
            // row adds one more Separacion on top of it.
            const float primeraFila = 0.565f;
            foreach (var formacion in torres)
            {
                var plataforma = formacion.Plataforma;
                plataformas.Add(plataforma);
                // Only the row index sets a block's height, so rows need no explicit y. An empty
                // row still takes up its level and pushes the next row up by one Separacion.
                for (var fila = 0; fila < formacion.Filas.Length; fila++)
                    foreach (var centroX in formacion.Filas[fila])
                    {
                        // Worked example for "La pirámide", whose base is at (4.80, -1.95).
                        // Fila(-1, 0, 1) puts blocks at x = 4.078, 4.80 and 5.522, all at y = -1.95
                        // + 0.565 = -1.385. The second row sits at y = -0.663. Half offsets such
                        // as -.5 and .5 centre a block over the gap between two blocks below.
                        var centro = plataforma.Centro + new Vector2(centroX * Separacion, primeraFila + fila * Separacion);
                        // Each target keeps a reference to the base it stands on, not to any block
                        // beneath it.
                        objetivos.Add(new ObjetivoTiro(centro, plataforma));
                    }
            }
            // Appended after the loop, so the platform array lists every tower base first, in
            // formation order, and the rocks last.
            plataformas.AddRange(obstaculos);
            // ToArray copies both lists into arrays of their final sizes for the level.
            return new NivelTiroFisico(nombre, new Vector2(x, y), tiros, objetivos.ToArray(), plataformas.ToArray());
        }

        /// <summary>
        /// Twenty levels in listing order, with a tiros count from 5 to 8. Four levels start at
        /// positive x: "A la izquierda", "Proa de barco", "Ola escalonada" and "Faro del
        /// acantilado". In those four the towers stand at negative x, mirroring the usual layout.
        /// In "Dos torres", each Fila(0) stack on the first base puts blocks at y = -2.48 + 0.565 =
        /// -1.915, then at -1.193 and -0.471.
        /// </summary>
        internal static readonly NivelTiroFisico[] Catalogo =
        {
            Arrecife("La pirámide", -6.55f, -2.10f, 5, new[]
            {
                Torre(4.80f, -1.95f, 2.25f, Fila(-1, 0, 1), Fila(-.5f, .5f), Fila(0))
            }, Roca(-.35f, -3.33f, 1.45f, 1.70f, -8f)),
            Arrecife("Primeros escalones", -6.75f, -2.15f, 5, new[]
            {
                Torre(4.70f, -2.15f, 2.26f, Fila(-1, 0, 1), Fila(0, 1), Fila(1))
            }, Roca(-1.72f, -3.15f, 0.95f, 2.15f), Roca(1.20f, -3.36f, 1.10f, 1.70f, -15f)),
            Arrecife("Dos torres", -6.85f, -1.95f, 5, new[]
            {
                Torre(2.60f, -2.48f, 1.36f, Fila(0), Fila(0), Fila(0)),
                Torre(6.10f, -1.52f, 1.36f, Fila(0), Fila(0), Fila(0))
            }, Roca(-1.40f, -2.98f, 1.04f, 2.53f, 7f)),
            Arrecife("A la izquierda", 6.70f, -2.30f, 5, new[]
            {
                Torre(-5.28f, -2.08f, 3.05f, Fila(-1.5f, -.5f, .5f, 1.5f), Fila(-1, 0, 1), Fila(0))
            }, Roca(1.70f, -3.02f, 1.22f, 2.50f, -7f)),
            Arrecife("Chimenea", -6.55f, -2.30f, 5, new[]
            {
                Torre(5.85f, -2.28f, 1.65f, Fila(-.5f, .5f), Fila(0), Fila(0), Fila(0), Fila(0))
            }, Roca(-.70f, -3.10f, .94f, 2.32f), Roca(2.25f, .80f, 1.75f, .42f, -18f)),
            Arrecife("Escalera de coral", -6.35f, -2.55f, 6, new[]
            {
                Torre(4.70f, -1.70f, 3.20f, Fila(-1.5f, -.5f, .5f, 1.5f), Fila(-.5f, .5f, 1.5f), Fila(.5f, 1.5f), Fila(1.5f))
            }, Roca(-.90f, -2.98f, 1.30f, 2.50f, -8f)),
            Arrecife("Muralla baja", -6.60f, -2.20f, 6, new[]
            {
                Torre(4.80f, -2.49f, 3.80f, Fila(-2, -1, 0, 1, 2), Fila(-1.5f, -.5f, .5f, 1.5f))
            }, Roca(-1.60f, -2.98f, 1.10f, 2.51f), Roca(1.05f, 1.45f, 1.55f, .40f, 28f)),
            Arrecife("Torres gemelas", -6.80f, -1.85f, 6, new[]
            {
                Torre(2.75f, -2.50f, 1.48f, Fila(0), Fila(0), Fila(0), Fila(0)),
                Torre(6.25f, -1.75f, 1.30f, Fila(0), Fila(0), Fila(0), Fila(0))
            }, Roca(-2.05f, -3.25f, 1.40f, 1.97f, -8f), Roca(.94f, -3.42f, .85f, 1.65f, 14f)),
            Arrecife("Proa de barco", 6.70f, -2.15f, 6, new[]
            {
                Torre(-5.25f, -1.74f, 3.05f, Fila(-1.5f, -.5f, .5f, 1.5f), Fila(-1.5f, -.5f, .5f), Fila(-1.5f, -.5f), Fila(-1.5f))
            }, Roca(1.60f, -2.95f, 1.54f, 2.60f), Roca(-1.00f, 1.90f, 1.35f, .45f, -28f)),
            Arrecife("Plaza y campanario", -6.45f, -2.58f, 6, new[]
            {
                Torre(2.45f, -2.57f, 2.28f, Fila(-1, 0, 1), Fila(-.5f, .5f)),
                Torre(6.18f, -1.65f, 1.45f, Fila(0), Fila(0), Fila(0), Fila(0))
            }, Roca(-1.75f, -3.29f, 1.55f, 1.88f), Roca(.25f, 1.40f, 1.40f, .40f, 10f)),
            Arrecife("Cresta partida", -6.60f, -2.43f, 7, new[]
            {
                Torre(3.15f, -1.96f, 2.18f, Fila(-1, 0, 1), Fila(-.5f, .5f), Fila(0)),
                Torre(6.13f, -2.67f, 1.63f, Fila(-.5f, .5f), Fila(0))
            }, Roca(-1.85f, -3.22f, .85f, 2.00f), Roca(.20f, -3.30f, .96f, 1.84f, 10f)),
            Arrecife("Estrecho de agua", -6.70f, -.95f, 6, new[]
            {
                Torre(5.48f, -2.16f, 2.04f, Fila(-.5f, .5f), Fila(-.5f, .5f), Fila(-.5f, .5f), Fila(0), Fila(0))
            }, Roca(-1.15f, -3.02f, 1.25f, 2.53f), Roca(1.75f, 2.85f, 1.76f, .44f, -22f)),
            Arrecife("Tres vigías", -6.75f, -2.60f, 7, new[]
            {
                Torre(1.70f, -2.65f, 1.43f, Fila(0), Fila(0), Fila(0)),
                Torre(4.10f, -2.04f, 1.38f, Fila(0), Fila(0), Fila(0)),
                Torre(6.56f, -1.38f, 1.40f, Fila(0), Fila(0), Fila(0), Fila(0))
            }, Roca(-2.25f, -2.95f, .96f, 2.70f, -11f)),
            Arrecife("Ola escalonada", 6.60f, -2.58f, 7, new[]
            {
                Torre(-4.83f, -1.93f, 3.85f, Fila(-2, -1, 0, 1, 2), Fila(-1.5f, -.5f, .5f, 1.5f), Fila(-1, 0, 1), Fila(-.5f, .5f), Fila(0))
            }, Roca(2.00f, -2.86f, 1.15f, 2.78f, -12f), Roca(-.35f, 1.70f, 1.55f, .42f, -14f)),
            Arrecife("Fortaleza asimétrica", -6.50f, -2.45f, 7, new[]
            {
                Torre(4.85f, -2.50f, 3.91f, Fila(-2, -1, 0, 1, 2), Fila(-2, -1, 1, 2), Fila(-1.5f, 1, 2), Fila(1.5f), Fila(1.5f))
            }, Roca(-1.67f, -2.90f, 1.04f, 2.75f, 8f), Roca(1.22f, 1.80f, 1.58f, .52f, -24f)),
            Arrecife("Escalones gemelos", -6.55f, -2.48f, 7, new[]
            {
                Torre(2.65f, -2.48f, 2.35f, Fila(-1, 0, 1), Fila(-.5f, .5f), Fila(-.5f)),
                Torre(6.24f, -1.47f, 2.35f, Fila(-1, 0, 1), Fila(-.5f, .5f), Fila(.5f))
            }, Roca(-2.06f, -2.86f, .85f, 2.78f), Roca(-.20f, 2.60f, 1.32f, .46f, 18f)),
            Arrecife("Muralla de marea", -6.70f, -2.69f, 7, new[]
            {
                Torre(5.10f, -2.11f, 3.92f, Fila(-2, -1, 0, 1, 2), Fila(-2, -1, 0, 1, 2), Fila(-1.5f, -.5f, .5f, 1.5f), Fila(-.5f, .5f))
            }, Roca(-1.70f, -2.84f, 1.23f, 2.87f, 9f), Roca(.91f, -3.27f, .85f, 1.98f, -10f)),
            Arrecife("Faro del acantilado", 6.65f, -1.75f, 7, new[]
            {
                Torre(-5.85f, -1.59f, 2.48f, Fila(-1, 0, 1), Fila(-1, 0, 1), Fila(-.5f, .5f), Fila(0), Fila(0), Fila(0))
            }, Roca(2.24f, -2.85f, .78f, 2.85f, 7f), Roca(-.72f, .05f, 1.58f, .43f, 21f)),
            Arrecife("Defensas del puerto", -6.70f, -2.52f, 8, new[]
            {
                Torre(2.46f, -2.53f, 2.30f, Fila(-1, 0, 1), Fila(-1, 1), Fila(-1, 1)),
                Torre(6.01f, -1.67f, 2.33f, Fila(-1, 0, 1), Fila(-.5f, .5f), Fila(.5f), Fila(.5f))
            }, Roca(-1.68f, -2.92f, 1.28f, 2.67f), Roca(.56f, 1.88f, 1.38f, .44f, 17f)),
            Arrecife("Gran castillo de espuma", -6.72f, -2.27f, 8, new[]
            {
                Torre(2.04f, -2.55f, 1.65f, Fila(-.5f, .5f), Fila(0), Fila(0)),
                Torre(5.63f, -2.15f, 3.85f, Fila(-2, -1, 0, 1, 2), Fila(-1.5f, -.5f, .5f, 1.5f), Fila(-1.5f, -.5f, .5f, 1.5f),
                    Fila(-1, 0, 1), Fila(-.5f, .5f), Fila(0))
            }, Roca(-2.05f, -2.83f, .95f, 2.87f, -10f), Roca(.72f, 1.88f, 1.34f, .48f, 19f))
        };
    }
}
