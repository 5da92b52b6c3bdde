// Stand-in for Unity's Time, Input, Application, QualitySettings, GUIUtility and Debug, fed by the
// headless player (Reproductor) from the real clock and the commands it is given.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        private static float tiempo, delta, tiempoFijo;
        internal static bool enPasoFijo;
        internal const float maximumDeltaTime = 0.3333333f;

        internal static void Avanzar(float paso)
        {
            // The step becomes deltaTime as given. Unity caps deltaTime at maximumDeltaTime and
            // this stub does not, so a long pause shows up whole in deltaTime.
            tiempo += paso; delta = paso;
        }

        public static float time => enPasoFijo ? tiempoFijo : tiempo;
        public static float unscaledTime => tiempo;
        public static float deltaTime => enPasoFijo ? fixedDeltaTime : delta;
        public static float unscaledDeltaTime => delta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float realtimeSinceStartup => (float)Reproductor.Ahora;
        public static double realtimeSinceStartupAsDouble => Reproductor.Ahora;

        internal static void PasoFijo() { tiempoFijo += fixedDeltaTime; }
    }

    public enum KeyCode
    {
        None = 0, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
    }

    public static class Input
    {
        private static readonly Dictionary<KeyCode, double> sueltaEn = new Dictionary<KeyCode, double>();
        private static readonly HashSet<KeyCode> pendientes = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> bajadas = new HashSet<KeyCode>();

        /// <summary>Touches currently down, kept by the pointer dispatch of the player.</summary>
        internal static int toques;

        // The player holds a key for some seconds; it reads as down on the next frame only.
        internal static void Pulsar(KeyCode tecla, double segundos)
        {
            sueltaEn[tecla] = Reproductor.Ahora + Math.Max(segundos, 0.0);
            pendientes.Add(tecla);
        }

        internal static void Fotograma()
        {
            bajadas.Clear();
            foreach (KeyCode tecla in pendientes) bajadas.Add(tecla);
            pendientes.Clear();
            double ahora = Reproductor.Ahora;
            foreach (var par in new List<KeyValuePair<KeyCode, double>>(sueltaEn))
                if (par.Value < ahora && !bajadas.Contains(par.Key)) sueltaEn.Remove(par.Key);
        }

        internal static void Reiniciar() { sueltaEn.Clear(); pendientes.Clear(); bajadas.Clear(); toques = 0; }

        public static bool GetKey(KeyCode key) => sueltaEn.ContainsKey(key);
        public static bool GetKeyDown(KeyCode key) => bajadas.Contains(key);
        public static bool anyKeyDown => bajadas.Count > 0;
        public static int touchCount => toques;
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8,
        Android = 11, LinuxPlayer = 13, LinuxEditor = 16,
    }

    public static class Application
    {
        internal static bool enfocada = true;

        public static RuntimePlatform platform { get; internal set; } = RuntimePlatform.LinuxPlayer;
        public static bool isFocused => enfocada;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static void Quit() => Reproductor.SalidaPedida = true;

        internal static void Reiniciar() { enfocada = true; runInBackground = false; targetFrameRate = -1; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class GUIUtility
    {
        /// <summary>
        /// This is a plain string held in memory, not the system clipboard that Unity's
        /// systemCopyBuffer reads and writes.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class Debug
    {
        public static void LogWarning(object mensaje) => Console.Error.WriteLine("Aviso: " + mensaje);
        public static void LogException(Exception excepcion) => Console.Error.WriteLine(excepcion);
    }
}
