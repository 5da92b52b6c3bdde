using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ProfesorAula;
using UnityEngine;

namespace TaldaLia.Tests
{
    /// <summary>One phone, driven by the player's commands.</summary>
    internal sealed class Telefono
    {
        private readonly Func<string, string> hacer;
        private readonly Action pasar;

        internal Telefono(Func<string, string> hacer, Action pasar) { this.hacer = hacer; this.pasar = pasar; }

        internal string Hacer(string orden) => hacer(orden);

        internal string Ver() => hacer("ver");

        /// <summary>Lets the app run until its screen shows the text, or fails after the given seconds.</summary>
        internal string Esperar(string texto, double segundos = 8) => EsperarAlguno(segundos, texto);

        /// <summary>Lets the app run until its screen shows one of the texts, or fails after the given seconds.</summary>
        internal string EsperarAlguno(double segundos, params string[] textos)
        {
            var reloj = Stopwatch.StartNew();
            string pantalla;
            while (!Array.Exists(textos, (pantalla = Ver()).Contains))
            {
                if (reloj.Elapsed.TotalSeconds > segundos)
                    throw new Xunit.Sdk.XunitException($"«{string.Join("» / «", textos)}» no apareció en la pantalla:\n{pantalla}");
                pasar();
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
                pasar();
            }
        }

        /// <summary>Skips the intro and connects with the invitation.</summary>
        internal void Conectar(string invitacion, string nombre)
        {
            Hacer("tocar Omitir intro");
            Hacer("escribir Invitación del profesor = " + invitacion);
            Hacer("escribir Tu nombre (opcional) = " + nombre);
            Hacer("tocar Conectar");
            Esperar("Conectado al aula.");
        }
    }

    /// <summary>
    /// The app started as the player starts it, with its own saved preferences, and optionally the
    /// teacher's server stand-in in-process; Segundo adds a second phone in the same class.
    /// </summary>
    internal sealed class Aula : IDisposable
    {
        internal readonly string Preferencias = Path.Combine(Path.GetTempPath(), "taldalia-" + Guid.NewGuid().ToString("N") + ".json");
        private readonly List<Telefono> telefonos = new List<Telefono>();
        private readonly List<OtroJugador> otros = new List<OtroJugador>();
        internal readonly ServidorAula Servidor;
        internal readonly Telefono Telefono;

        internal Aula(bool servidor = true, RuntimePlatform plataforma = RuntimePlatform.LinuxPlayer)
        {
            PlayerPrefs.Archivo = Preferencias;
            if (servidor)
            {
                Servidor = new ServidorAula();
                Servidor.Iniciar();
            }
            var jugador = new Jugador.Jugador(1280, 720, plataforma);
            jugador.Iniciar();
            Telefono = new Telefono(jugador.Ejecutar, Pasar);
            telefonos.Add(Telefono);
        }

        /// <summary>Every phone runs a little, so that none of them falls behind its polls.</summary>
        private void Pasar()
        {
            foreach (var telefono in telefonos) telefono.Hacer("esperar 0.05");
        }

        internal Telefono Segundo()
        {
            var otro = new OtroJugador();
            otros.Add(otro);
            var telefono = new Telefono(otro.Hacer, Pasar);
            telefonos.Add(telefono);
            return telefono;
        }

        internal string Hacer(string orden) => Telefono.Hacer(orden);
        internal string Ver() => Telefono.Ver();
        internal string Esperar(string texto, double segundos = 8) => Telefono.Esperar(texto, segundos);
        internal void Tocar(string rotulo, double segundos = 5) => Telefono.Tocar(rotulo, segundos);
        internal void Conectar(string nombre = "Ana") => Telefono.Conectar(Servidor.Invitacion, nombre);

        public void Dispose()
        {
            foreach (var otro in otros) otro.Dispose();
            Reproductor.Reiniciar();
            Servidor?.Dispose();
            File.Delete(Preferencias);
        }
    }
}
