// Host example: starts the player and reads one command per line until `salir` or the end of input.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using UnityEngine;

namespace Jugador
{
    public static class Program
    {
        public static int Main(string[] argumentos)
        {
            int ancho = 1280, alto = 720;
            RuntimePlatform plataforma = RuntimePlatform.LinuxPlayer;
            for (int i = 0; i + 1 < argumentos.Length; i += 2)
            {
                string valor = argumentos[i + 1];
                switch (argumentos[i])
                {
                    case "--ancho": ancho = int.Parse(valor, CultureInfo.InvariantCulture); break;
                    case "--alto": alto = int.Parse(valor, CultureInfo.InvariantCulture); break;
                    case "--plataforma": plataforma = Enum.Parse<RuntimePlatform>(valor, true); break;
                    // Each phone keeps its own saved data: a second player on this machine needs its own folder.
                    case "--datos": PlayerPrefs.Archivo = System.IO.Path.Combine(valor, "PlayerPrefs.json"); break;
                    default: Console.Error.WriteLine($"Opción desconocida: {argumentos[i]}"); return 2;
                }
            }
            var jugador = new Jugador(ancho, alto, plataforma);
            jugador.Iniciar();
            // Commands are read on their own thread, so the app keeps running frames (and its
            // polls) while nothing is typed.
            var ordenes = new BlockingCollection<string>();
            new Thread(() =>
            {
                string linea;
                while ((linea = Console.ReadLine()) != null) ordenes.Add(linea);
                ordenes.CompleteAdding();
            }) { IsBackground = true }.Start();
            while (!Reproductor.SalidaPedida)
            {
                if (!ordenes.TryTake(out string orden, 0))
                {
                    if (ordenes.IsCompleted) break;
                    Reproductor.Esperar(0);
                    continue;
                }
                if (orden.Trim() == "salir") break;
                string salida = jugador.Ejecutar(orden);
                if (salida.Length > 0) Console.WriteLine(salida);
            }
            Reproductor.Salir();
            return 0;
        }
    }
}
