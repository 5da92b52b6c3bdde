/*
 * Declares shared enums for a character's scenes and facial gestures, a struct describing one
 * stroke of a resting drawing (shape, two points, width, color) and a desktop pet's menu actions.
 */
using UnityEngine;

namespace TaldaLia
{
    internal enum EscenaGotita
    {
        Ninguna, Dormitar, Bostezar, Estirar, Mirar, Leer, Teclear, Pensar, Burbujas, Equilibrio,
        Respirar, Morfear, Contar, OrdenarBloques, RevisarCodigo, EstirarBrazos, Caricia,
        Graficar, Depurar, Robot
    }

    internal enum GestoGotita
    {
        Normal, Entrecierra, Parpadea, Dormida, Bostezo, MiraIzquierda, MiraDerecha, Sorprendida, Alegre, Acariciada, Triste,
        /// <summary>
        /// These aliases reuse existing values, so Neutral, Ninguna and Normal are all 0 and
        /// compare equal.
        /// </summary>
        Neutral = Normal, Ninguna = Normal, Cierra = Parpadea, Mimada = Acariciada, Boca = Bostezo, Asombrada = Sorprendida
    }

    internal struct TrazoReposoGotita
    {
        internal enum Forma { Rectangulo, Linea, Ovalo }
        internal Forma Tipo;
        internal Vector2 A;
        internal Vector2 B;
        internal float Ancho;
        internal Color32 Color;
    }

    internal enum AccionMascotaEscritorio : uint
    {
        Ninguna, Abrir, Tutor, Entregas, Tienda, Juegos, Salir
    }
}
