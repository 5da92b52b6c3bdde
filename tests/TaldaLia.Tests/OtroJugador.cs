using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace TaldaLia.Tests
{
    /// <summary>
    /// A second phone in the same test: the app, its engine stand-in and the player loaded again in
    /// a context of their own, so that their statics (the player loop, PlayerPrefs) are apart.
    /// </summary>
    internal sealed class OtroJugador : IDisposable
    {
        private static readonly string[] Propios = { "UnityEngine", "TaldaLia", "Jugador", "SelectorDocumentos", "GotaFlotante" };

        private sealed class Contexto : AssemblyLoadContext
        {
            internal Contexto() : base(isCollectible: true) { }

            protected override Assembly Load(AssemblyName nombre) =>
                Array.IndexOf(Propios, nombre.Name) < 0 ? null
                    : LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, nombre.Name + ".dll"));
        }

        private readonly Contexto contexto = new Contexto();
        private readonly object jugador;
        private readonly MethodInfo ejecutar;
        private readonly string preferencias = Path.Combine(Path.GetTempPath(), "taldalia-" + Guid.NewGuid().ToString("N") + ".json");

        internal OtroJugador()
        {
            Assembly motor = contexto.LoadFromAssemblyName(new AssemblyName("UnityEngine"));
            motor.GetType("UnityEngine.PlayerPrefs").GetProperty("Archivo", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, preferencias);
            Type tipo = contexto.LoadFromAssemblyName(new AssemblyName("Jugador")).GetType("Jugador.Jugador");
            object plataforma = Enum.Parse(motor.GetType("UnityEngine.RuntimePlatform"), "LinuxPlayer");
            jugador = Activator.CreateInstance(tipo, 1280, 720, plataforma);
            ejecutar = tipo.GetMethod("Ejecutar");
            tipo.GetMethod("Iniciar").Invoke(jugador, null);
        }

        internal string Hacer(string orden) => (string)ejecutar.Invoke(jugador, new object[] { orden });

        public void Dispose()
        {
            Hacer("salir");
            contexto.Unload();
            File.Delete(preferencias);
        }
    }
}
