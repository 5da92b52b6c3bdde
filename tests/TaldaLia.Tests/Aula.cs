using System;
using System.Diagnostics;
using System.IO;
using ProfesorAula;
using UnityEngine;

namespace TaldaLia.Tests
{
    /// <summary>
    /// One app started as the player starts it, with its own saved preferences, and optionally the
    /// teacher's server stand-in in-process. Commands are the player's own.
    /// </summary>
    internal sealed class Aula : IDisposable
    {
        private readonly string preferencias = Path.Combine(Path.GetTempPath(), "taldalia-" + Guid.NewGuid().ToString("N") + ".json");
        internal readonly Jugador.Jugador Jugador;
        internal readonly ServidorAula Servidor;

        internal Aula(bool servidor = true, RuntimePlatform plataforma = RuntimePlatform.LinuxPlayer)
        {
            PlayerPrefs.Archivo = preferencias;
            if (servidor)
            {
                Servidor = new ServidorAula();
                Servidor.Iniciar();
            }
            Jugador = new Jugador.Jugador(1280, 720, plataforma);
            Jugador.Iniciar();
        }

        internal string Hacer(string orden) => Jugador.Ejecutar(orden);

        internal string Ver() => Jugador.Ejecutar("ver");

        /// <summary>Runs frames until the screen shows the text, or fails after the given seconds.</summary>
        internal string Esperar(string texto, double segundos = 8)
        {
            var reloj = Stopwatch.StartNew();
            string pantalla;
            while (!(pantalla = Ver()).Contains(texto))
            {
                if (reloj.Elapsed.TotalSeconds > segundos)
                    throw new Xunit.Sdk.XunitException($"«{texto}» no apareció en la pantalla:\n{pantalla}");
                Hacer("esperar 0.1");
            }
            return pantalla;
        }

        /// <summary>Touches a button, waiting while it is off (the client busy with the last action).</summary>
        internal void Tocar(string rotulo, double segundos = 5)
        {
            var reloj = Stopwatch.StartNew();
            string error;
            while ((error = Hacer("tocar " + rotulo)) != "")
            {
                if (reloj.Elapsed.TotalSeconds > segundos) throw new Xunit.Sdk.XunitException(error + "\n" + Ver());
                Hacer("esperar 0.1");
            }
        }

        /// <summary>Skips the intro and connects to the server with its printed invitation.</summary>
        internal void Conectar(string nombre = "Ana")
        {
            Hacer("tocar Omitir intro");
            Hacer("escribir Invitación del profesor = " + Servidor.Invitacion);
            Hacer("escribir Tu nombre (opcional) = " + nombre);
            Hacer("tocar Conectar");
            Esperar("Conectado al aula.");
        }

        public void Dispose()
        {
            Reproductor.Reiniciar();
            Servidor?.Dispose();
            File.Delete(preferencias);
        }
    }
}
