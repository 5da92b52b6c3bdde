// Host example (stand-in for the person at a Windows desk): with --plataforma WindowsPlayer the
// player's mouse is the cursor of stubs/Win32's user32 stand-in, played through its Escritorio* calls.
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Jugador
{
    internal static class Escritorio
    {
        /// <summary>A fresh desk with the app's main window of the screen's size.</summary>
        internal static void Iniciar(Vector2 pantalla) => EscritorioIniciar((int)pantalla.x, (int)pantalla.y);

        internal static string Ejecutar(string orden, string resto)
        {
            string[] partes = resto.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (orden)
            {
                case "cursor":
                    if (partes.Length < 2 || !LeerPunto(partes, out int x, out int y)) return "Escribe así: cursor x y [segundos]";
                    Deslizar(x, y, Jugador.Numero(partes, 2, 0f));
                    Reproductor.Fotograma();
                    return "";
                case "pulsar":
                    EscritorioBoton(1, 1);
                    Reproductor.Fotograma();
                    return "";
                case "soltar":
                    // Gliding on to a point and letting go at once throws the pet with that speed.
                    if (partes.Length >= 2)
                    {
                        if (!LeerPunto(partes, out int hastaX, out int hastaY)) return "Escribe así: soltar [x y [segundos]]";
                        Deslizar(hastaX, hastaY, Jugador.Numero(partes, 2, 0.2f));
                    }
                    EscritorioBoton(1, 0);
                    Reproductor.Fotograma();
                    return "";
                default:
                    return Menu(resto);
            }
        }

        /// <summary>Right-clicks where the cursor is and picks the item, or only lists the menu.</summary>
        private static string Menu(string opcion)
        {
            EscritorioMenu(out int antes, out _);
            EscritorioElegir(opcion.Length > 0 ? opcion : null);
            EscritorioBoton(2, 1);
            EscritorioBoton(2, 0);
            double limite = Time.realtimeSinceStartupAsDouble + 0.5;
            int mostrados, elegida;
            string lista;
            do
            {
                Reproductor.Esperar(0);
                lista = Marshal.PtrToStringUni(EscritorioMenu(out mostrados, out elegida));
            } while (mostrados == antes && Time.realtimeSinceStartupAsDouble < limite && !Reproductor.SalidaPedida);
            EscritorioElegir(null);
            if (mostrados == antes) return "No se abrió ningún menú.";
            if (elegida != 0) return "";
            return (opcion.Length > 0 ? $"El menú no tiene «{opcion}»: " : "Menú: ") + lista;
        }

        internal static string Ver()
        {
            string gotita = EscritorioGotita(out Rectangulo r) != 0 ? $"gotita en {r.izquierda},{r.arriba} a {r.derecha},{r.abajo}" : "sin gotita";
            GetCursorPos(out Punto cursor);
            return $"Escritorio: {gotita}, ventana principal {(EscritorioPrincipalVisible() != 0 ? "visible" : "oculta")}, cursor en {cursor.x},{cursor.y}";
        }

        // One move a frame, in a straight line at an even speed.
        private static void Deslizar(int x, int y, float segundos)
        {
            GetCursorPos(out Punto desde);
            double inicio = Time.realtimeSinceStartupAsDouble;
            float t = 1f;
            do
            {
                if (segundos > 0f)
                {
                    Reproductor.Esperar(0);
                    t = Mathf.Clamp01((float)(Time.realtimeSinceStartupAsDouble - inicio) / segundos);
                }
                EscritorioCursor(Mathf.RoundToInt(Mathf.Lerp(desde.x, x, t)), Mathf.RoundToInt(Mathf.Lerp(desde.y, y, t)));
            } while (t < 1f);
        }

        private static bool LeerPunto(string[] partes, out int x, out int y)
        {
            y = 0;
            return int.TryParse(partes[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out x)
                && int.TryParse(partes[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out y);
        }

        [StructLayout(LayoutKind.Sequential)] private struct Punto { public int x, y; }
        [StructLayout(LayoutKind.Sequential)] private struct Rectangulo { public int izquierda, arriba, derecha, abajo; }

        [DllImport("user32")] private static extern bool GetCursorPos(out Punto punto);
        /// <summary>
        /// The Windows user32 library exports GetCursorPos but none of the Escritorio functions
        /// declared here, so these calls bind only to a user32 that provides them, as the Win32
        /// library named in the header does.
        /// </summary>
        [DllImport("user32")] private static extern void EscritorioIniciar(int ancho, int alto);
        [DllImport("user32")] private static extern void EscritorioCursor(int x, int y);
        [DllImport("user32")] private static extern void EscritorioBoton(int boton, int pulsado);
        [DllImport("user32", CharSet = CharSet.Unicode)] private static extern void EscritorioElegir(string opcion);
        [DllImport("user32")] private static extern IntPtr EscritorioMenu(out int mostrados, out int elegida);
        [DllImport("user32")] private static extern int EscritorioGotita(out Rectangulo rect);
        [DllImport("user32")] private static extern int EscritorioPrincipalVisible();
    }
}
