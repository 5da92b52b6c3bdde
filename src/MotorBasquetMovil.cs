/*
 * Holds the screen-space pieces of the game: a point type, the rules that bound the launch area
 * and turn a swipe into angle and power and then into velocity, and the court constants. The court
 * is 1000 × 600 with y growing downward. The 3D simulation maps these values to metres by dividing
 * by 100.
 */
using UnityEngine;

namespace TaldaLia
{
    // Coordenadas de la cancha basadas en el patrón de basket.
    internal readonly struct PuntoTiro
    {
        public readonly float X, Y;
        public PuntoTiro(float x, float y) { X = x; Y = y; }
        public static PuntoTiro operator +(PuntoTiro a, PuntoTiro b) => new(a.X + b.X, a.Y + b.Y);
        public static PuntoTiro operator -(PuntoTiro a, PuntoTiro b) => new(a.X - b.X, a.Y - b.Y);
    }

    // Reglas propias de cada partida, evaluadas en la cuadrícula del patrón.
    internal static class ReglasTiroMovil
    {
        /// <summary>
        /// If `minimo` exceeds `maximo` the result is `minimo`.
        /// </summary>
        public static float Limitar(float valor, float minimo, float maximo) => System.Math.Max(minimo, System.Math.Min(maximo, valor));

        public static PuntoTiro Acotar(PuntoTiro origen, int lado, float ancho, float radio, float baseY)
        {
            float medio = ancho * 0.5f;
            // Side 0 is the left half of the court and any other side is the right half, each
            // shrunk by the ball radius.
            float minimo = (lado == 0 ? 0f : medio) + radio;
            float maximo = (lado == 0 ? medio : ancho) - radio;
            return new PuntoTiro(Limitar(origen.X, minimo, maximo), Limitar(origen.Y, radio + 8f, baseY - radio));
        }

        // Solo admite arrastres razonables y dentro del ángulo visual del juego.
        public static bool Gesto(PuntoTiro desplazamiento, float segundos, int lado, out float angulo, out float potencia)
        {
            angulo = potencia = 0f;
            // Only swipes lasting between 8 and 250 ms are accepted.
            if (segundos < 0.008f || segundos > 0.25f) return false;
            // Forward speed toward the opponent; the right side mirrors x.
            float avance = (lado == 0 ? desplazamiento.X : -desplazamiento.X) / segundos;
            float ascenso = desplazamiento.Y / segundos;
            // The swipe must move forward at 120 units/s or more, must not go downward faster than
            // 20 units/s (up is negative y), and must be at least 10 units long.
            if (avance < 120f || ascenso > 20f ||
                desplazamiento.X * desplazamiento.X + desplazamiento.Y * desplazamiento.Y < 100f) return false;
            angulo = Limitar((float)(System.Math.Atan2(-ascenso, avance) * 180d / System.Math.PI), 15f, 80f);
            float fuerza = (float)System.Math.Sqrt(avance * avance + ascenso * ascenso);
            // Roughly inverts `Velocidad` after scaling the swipe speed by 0.72; e.g. a speed of
            // 1000 gives (720 − 180) / 5.8 ≈ 93.1.
            potencia = Limitar((0.72f * fuerza - 180f) / 5.8f, 20f, 100f);
            return true;
        }

        public static PuntoTiro Velocidad(int lado, float angulo, float potencia)
        {
            // Power 20–100 maps to 296–760 units/s. The y component is negative because up is
            // negative on screen.
            float velocidad = 180f + 5.8f * potencia;
            double radianes = angulo * System.Math.PI / 180d;
            return new PuntoTiro((lado == 0 ? 1 : -1) * velocidad * (float)System.Math.Cos(radianes), -velocidad * (float)System.Math.Sin(radianes));
        }
    }

    internal static class MotorBasquetMovil
    {
        public const float Ancho = 1000, Alto = 600, Gravedad = 330f, Radio = 24f, Suelo = 574;
        public const float PlataformaIzquierda = 448f, PlataformaDerecha = 424f, AnchoAro = 136f;
        public const int MaxTiros = 10;

        public static readonly PuntoTiro Inicio = new(175f, 424f);
        public static readonly PuntoTiro InicioRival = new(825f, 400f);
        public static readonly PuntoTiro AroPropio = new(95f, 335f);
        public static readonly PuntoTiro AroRival = new(905f, 318f);
    }
}
