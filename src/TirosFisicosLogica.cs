/*
 * Immutable level data for physics shooting games: rectangular platforms, targets optionally tied
 * to a platform, and levels holding a start point, a shot count, targets and either bumper points
 * or platforms.
 */
using System;
using UnityEngine;

namespace TaldaLia
{
    internal readonly struct PlataformaTiro
    {
        internal readonly Vector2 Centro;
        internal readonly Vector2 Tamano;
        internal readonly float Giro;
        internal readonly bool EsObstaculo;

        internal PlataformaTiro(Vector2 centro, Vector2 tamano, float giro = 0f, bool esObstaculo = false)
        {
            Centro = centro;
            Tamano = tamano;
            Giro = giro;
            EsObstaculo = esObstaculo;
        }
    }

    internal readonly struct ObjetivoTiro
    {
        internal readonly Vector2 Posicion;
        readonly PlataformaTiro plataforma;

        internal ObjetivoTiro(Vector2 posicion, PlataformaTiro plataforma = default)
        {
            Posicion = posicion;
            this.plataforma = plataforma;
        }

        /// <summary>
        /// True once the target has dropped more than 0.18 below its platform centre or moved
        /// sideways past half the platform width plus 0.355; for a platform centred at x 0 and 2
        /// wide, the side limit is 1.355. With the default platform both limits are measured from
        /// the origin.
        /// </summary>
        internal bool FueraDeSuBase(Vector2 posicion)
        {
            return posicion.y < plataforma.Centro.y - .18f ||
                Mathf.Abs(posicion.x - plataforma.Centro.x) > plataforma.Tamano.x / 2f + .355f;
        }
    }

    sealed class NivelTiroFisico
    {
        internal string Nombre { get; }
        internal Vector2 Inicio { get; }
        internal int Tiros { get; }
        internal ObjetivoTiro[] Objetivos { get; }
        internal Vector2[] Topes { get; }
        internal PlataformaTiro[] Plataformas { get; }

        internal NivelTiroFisico(string nombre, Vector2 inicio, int tiros, Vector2[] objetivos, Vector2[] topes)
            : this(nombre, inicio, tiros, Array.ConvertAll(objetivos, posicion => new ObjetivoTiro(posicion)), topes, null)
        {
        }

        internal NivelTiroFisico(string nombre, Vector2 inicio, int tiros, ObjetivoTiro[] objetivos, PlataformaTiro[] plataformas)
            : this(nombre, inicio, tiros, objetivos, null, plataformas)
        {
        }

        /// <summary>
        /// Each public constructor fills only one of topes or plataformas; the other becomes an
        /// empty array, so neither property is ever null.
        /// </summary>
        NivelTiroFisico(string nombre, Vector2 inicio, int tiros, ObjetivoTiro[] objetivos, Vector2[] topes, PlataformaTiro[] plataformas)
        {
            Nombre = nombre;
            Inicio = inicio;
            Tiros = tiros;
            Objetivos = objetivos;
            Topes = topes ?? Array.Empty<Vector2>();
            Plataformas = plataformas ?? Array.Empty<PlataformaTiro>();
        }
    }
}
