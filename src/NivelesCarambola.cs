/*
 * Holds a fixed table of twenty NivelTiroFisico levels written as literal numbers. Each entry
 * passes a name, a starting Vector2, an integer count and two lists of points to the
 * NivelTiroFisico constructor. The small Puntos helper turns the inline (x, y) tuples into the
 * Vector2 arrays that constructor takes. Nothing here reads input or changes the data afterwards.
 * The table is built once, during static initialization of the class, and other code in the
 * assembly reads it through Catalogo.
 */
using UnityEngine;

namespace TaldaLia
{
    /// <summary>
    /// Static and internal, so it can't be instantiated and is only reachable from inside this
    /// assembly; its only public-facing member is the Catalogo array.
    /// </summary>
    internal static class NivelesCarambola
    {
        /// <summary>
        /// Turns a params list of tuples into a Vector2 array of the same length and order, so each
        /// level's points can be written inline as (x, y) pairs. For example, Puntos((0.35f,
        /// 0.35f)) gives a one-element array holding (0.35, 0.35), and a call with no tuples gives
        /// an empty array.
        /// </summary>
        private static Vector2[] Puntos(params (float x, float y)[] coordenadas)
        {
            // The array is sized exactly to the input up front, and the loop below fills every
            // slot, so no default (0, 0) entries are left behind.
            var puntos = new Vector2[coordenadas.Length];
            // Each tuple's x and y are copied into a new Vector2 at the same index, which keeps
            // the point order exactly as written in the table.
            for (var i = 0; i < puntos.Length; i++) puntos[i] = new Vector2(coordenadas[i].x, coordenadas[i].y);
            return puntos;
        }

        /// <summary>
        /// Twenty levels in listing order. Every coordinate lies within about ±4.9 in x and ±2.8 in
        /// y. The count argument is 5 for every level except the last two, "Doble arco" and "Gran
        /// carambola", which use 4. The first point list ranges from 4 entries in "Corriente" up to
        /// 9 in "Gran carambola", and the second list ranges from 1 to 5 entries. "El espejo" and
        /// "Cinco topes" are the only levels that start at positive x, and their first point lists
        /// also begin on the right side. Being readonly only fixes the array reference; code in the
        /// assembly can still replace its elements.
        /// </summary>
        internal static readonly NivelTiroFisico[] Catalogo =
        {
            new NivelTiroFisico("Clásica",
                new Vector2(-3.85f, -2.23f), 5, Puntos((-1.6f, -2.55f), (2.05f, -2.4f), (4.57f, -1.08f), (3.23f, 2.25f), (-0.81f, 2.2f)),
                Puntos((-2.9f, 0.75f), (0.45f, -1.08f), (2.42f, 0.92f))),
            new NivelTiroFisico("Corriente",
                new Vector2(-4.20f, -1.80f), 5, Puntos((-2.25f, -1.80f), (0.05f, -1.80f), (2.65f, -1.80f), (4.55f, 1.50f)),
                Puntos((0.35f, 0.35f))),
            new NivelTiroFisico("Primer cruce",
                new Vector2(-4.25f, -2.30f), 5, Puntos((-2.40f, -1.05f), (-0.48f, 0.26f), (1.68f, 1.88f), (4.45f, 2.40f), (4.50f, -1.82f)),
                Puntos((-0.30f, -1.80f), (2.45f, -0.30f))),
            new NivelTiroFisico("Las orillas",
                new Vector2(-4.20f, -0.60f), 5, Puntos((-4.60f, 2.32f), (0.00f, 2.75f), (4.65f, 2.32f), (4.70f, -2.60f), (0.25f, -2.75f)),
                Puntos((-1.86f, -0.18f), (2.44f, 0.10f))),
            new NivelTiroFisico("Doble carril",
                new Vector2(-4.35f, -1.85f), 5, Puntos((-2.55f, -1.65f), (0.10f, -1.65f), (3.60f, -1.65f), (-2.40f, 1.62f), (0.40f, 1.62f), (3.90f, 1.62f)),
                Puntos((-1.00f, 0.00f), (2.20f, 0.00f))),
            new NivelTiroFisico("El codo",
                new Vector2(-4.30f, -2.40f), 5, Puntos((-2.42f, -2.55f), (0.05f, -2.63f), (2.82f, -2.65f), (4.72f, -1.43f), (4.72f, 1.17f), (3.53f, 2.54f)),
                Puntos((-2.09f, 0.50f), (0.55f, -0.89f), (2.78f, 0.53f))),

            new NivelTiroFisico("Encrucijada",
                new Vector2(-4.15f, 0.42f), 5, Puntos((-2.25f, 0.05f), (-0.41f, -2.42f), (0.15f, 2.45f), (2.25f, -0.37f), (4.45f, 1.58f), (4.63f, -2.33f)),
                Puntos((-2.20f, 1.88f), (0.15f, -0.62f), (2.34f, 1.25f))),
            new NivelTiroFisico("La espiral",
                new Vector2(-4.24f, -1.20f), 5, Puntos((-3.12f, 1.90f), (-0.55f, 2.65f), (3.78f, 2.23f), (4.85f, -0.05f), (2.78f, -2.52f), (0.00f, -2.33f)),
                Puntos((-1.65f, -0.34f), (0.94f, 0.30f), (2.16f, -0.65f))),
            new NivelTiroFisico("Zigzag",
                new Vector2(-4.40f, -2.40f), 5, Puntos((-3.17f, 1.43f), (-1.42f, -2.35f), (0.12f, 2.43f), (1.72f, -2.41f), (3.25f, 2.42f), (4.81f, -1.55f)),
                Puntos((-2.28f, -0.62f), (0.65f, 0.53f), (3.19f, -0.56f))),
            new NivelTiroFisico("Tiro de esquina",
                new Vector2(-4.24f, 0.37f), 5, Puntos((-4.88f, 2.63f), (-2.50f, 2.62f), (0.72f, 2.63f), (4.65f, 2.58f), (4.76f, -2.44f), (0.50f, -2.48f)),
                Puntos((-2.73f, 0.45f), (-0.43f, 1.15f), (2.85f, 0.16f))),
            new NivelTiroFisico("El espejo",
                new Vector2(4.20f, -2.38f), 5, Puntos((2.43f, -2.57f), (0.11f, -2.30f), (-2.68f, -1.82f), (-4.65f, -0.48f), (-3.92f, 2.20f), (0.64f, 2.56f)),
                Puntos((3.00f, 0.20f), (0.59f, -0.75f), (-2.13f, 1.06f))),

            new NivelTiroFisico("Giro de fondo",
                new Vector2(-3.80f, 2.48f), 5, Puntos((-3.98f, -2.47f), (-1.18f, -2.48f), (1.45f, -2.49f), (4.43f, -2.52f), (4.65f, 0.75f), (2.17f, 2.44f)),
                Puntos((-2.69f, 0.05f), (-0.38f, 1.03f), (1.98f, -0.80f))),
            new NivelTiroFisico("Las islas",
                new Vector2(-4.51f, -0.48f), 5, Puntos((-4.40f, 2.47f), (-2.10f, 2.62f), (0.31f, 2.63f), (3.57f, 2.55f), (4.67f, -0.55f), (2.50f, -2.57f), (-0.76f, -2.55f)),
                Puntos((-2.53f, 1.05f), (-1.37f, -0.86f), (1.26f, 1.02f), (2.91f, -0.77f))),
            new NivelTiroFisico("Compuertas",
                new Vector2(-4.15f, -2.58f), 5, Puntos((-4.54f, 2.50f), (-1.72f, 2.53f), (1.28f, 2.55f), (4.68f, 2.45f), (4.53f, -2.62f), (1.75f, -2.50f), (-0.47f, -2.53f)),
                Puntos((-2.47f, 0.90f), (-0.20f, -1.05f), (1.10f, 0.82f), (3.36f, -0.26f))),
            new NivelTiroFisico("Cuatro esquinas",
                new Vector2(-3.98f, 0.00f), 5, Puntos((-4.84f, -2.53f), (-4.72f, 2.55f), (-0.92f, 2.58f), (4.73f, 2.52f), (4.84f, -2.55f), (1.41f, -2.59f), (2.65f, 0.12f)),
                Puntos((-2.84f, -0.19f), (-0.71f, -0.86f), (0.59f, 0.72f), (3.54f, 1.35f))),
            new NivelTiroFisico("Torbellino",
                new Vector2(-4.20f, -1.88f), 5, Puntos((-3.52f, 1.86f), (-1.22f, 2.64f), (1.78f, 2.66f), (4.28f, 1.78f), (4.68f, -0.55f), (3.29f, -2.54f), (0.31f, -2.61f), (-2.70f, -2.52f)),
                Puntos((-2.19f, 0.14f), (-0.45f, 1.04f), (1.61f, -0.65f), (3.25f, 0.30f))),
            new NivelTiroFisico("La corona",
                new Vector2(-4.37f, -0.69f), 5, Puntos((-3.86f, 2.43f), (-2.09f, 1.66f), (-0.39f, 2.58f), (1.31f, 1.68f), (3.22f, 2.56f), (4.73f, 1.22f), (4.38f, -2.61f), (0.67f, -2.61f)),
                Puntos((-3.12f, 0.26f), (-1.37f, -0.76f), (0.62f, 0.31f), (2.94f, -0.52f))),
            new NivelTiroFisico("Cinco topes",
                new Vector2(4.51f, -2.24f), 5, Puntos((4.72f, 2.37f), (2.23f, 2.56f), (-0.19f, 2.55f), (-2.48f, 2.58f), (-4.77f, 2.52f), (-4.61f, -2.56f), (-1.99f, -2.59f), (1.55f, -2.62f)),
                Puntos((3.20f, 0.58f), (1.45f, -0.92f), (-0.13f, 0.81f), (-2.20f, -0.81f), (-3.65f, 0.44f))),
            new NivelTiroFisico("Doble arco",
                new Vector2(-4.45f, 2.12f), 4, Puntos((-4.60f, -2.55f), (-2.23f, -2.61f), (0.17f, -2.57f), (2.69f, -2.55f), (4.70f, -1.22f), (4.71f, 2.50f), (1.78f, 2.55f), (-1.03f, 2.57f)),
                Puntos((-3.13f, 0.14f), (-1.62f, 1.08f), (0.22f, -0.91f), (1.75f, 0.92f), (3.52f, -0.29f))),
            new NivelTiroFisico("Gran carambola",
                new Vector2(-4.32f, -2.33f), 4, Puntos((-4.64f, 2.50f), (-2.30f, 2.52f), (0.21f, 2.58f), (2.77f, 2.53f), (4.77f, 2.51f), (4.75f, -0.24f), (4.65f, -2.59f), (2.02f, -2.55f), (-0.89f, -2.55f)),
                Puntos((-3.04f, 0.22f), (-1.51f, -0.64f), (-0.22f, 1.10f), (1.77f, 0.28f), (3.43f, -0.76f))),
        };
    }
}
