using System;
using System.Collections;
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
        private readonly Assembly motor;
        private readonly object jugador;
        private readonly MethodInfo ejecutar;
        private readonly string preferencias;

        /// <summary>With a file of saved preferences, the app starts again on another's data.</summary>
        internal OtroJugador(string preferencias = null)
        {
            this.preferencias = preferencias ?? Path.Combine(Path.GetTempPath(), "taldalia-" + Guid.NewGuid().ToString("N") + ".json");
            motor = contexto.LoadFromAssemblyName(new AssemblyName("UnityEngine"));
            motor.GetType("UnityEngine.PlayerPrefs").GetProperty("Archivo", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, this.preferencias);
            Type tipo = contexto.LoadFromAssemblyName(new AssemblyName("Jugador")).GetType("Jugador.Jugador");
            object plataforma = Enum.Parse(motor.GetType("UnityEngine.RuntimePlatform"), "LinuxPlayer");
            jugador = Activator.CreateInstance(tipo, 1280, 720, plataforma);
            ejecutar = tipo.GetMethod("Ejecutar");
            tipo.GetMethod("Iniciar").Invoke(jugador, null);
        }

        internal string Hacer(string orden) => (string)ejecutar.Invoke(jugador, new object[] { orden });

        /// <summary>The colour of the Image on the first object of that name, read by reflection: its types are this context's own.</summary>
        internal UnityEngine.Color Tinte(string nombre)
        {
            Type imagen = motor.GetType("UnityEngine.UI.Image");
            foreach (dynamic objeto in (IEnumerable)motor.GetType("UnityEngine.Reproductor").GetMethod("Recorrer", Type.EmptyTypes).Invoke(null, null))
            {
                if (objeto.name != nombre) continue;
                dynamic color = objeto.GetType().GetMethod("GetComponent", Type.EmptyTypes).MakeGenericMethod(imagen).Invoke(objeto, null).color;
                return new UnityEngine.Color(color.r, color.g, color.b, color.a);
            }
            throw new Xunit.Sdk.XunitException($"No hay ningún objeto «{nombre}».");
        }

        public void Dispose()
        {
            Hacer("salir");
            contexto.Unload();
            File.Delete(preferencias);
        }
    }
}
