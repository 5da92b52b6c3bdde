// Part of the stand-in for the teacher's server "TaldaLia Profesor": the console program.
using System;

namespace ProfesorAula
{
    /// <summary>
    /// dotnet run --project stubs/ProfesorAula -- [--puerto N] [--clave K] [--semilla clase.json]
    /// Prints the invitation, then reads the teacher's commands until "salir" or the end of input.
    /// </summary>
    internal static class Program
    {
        public static int Main(string[] args)
        {
            int puerto = ServidorAula.PuertoPredeterminado;
            string clave = null;
            string semilla = null;
            for (int i = 0; i < args.Length; i++)
            {
                string opcion = args[i];
                if (opcion == "--ayuda" || opcion == "-h" || opcion == "--help")
                {
                    Console.WriteLine("Uso: ProfesorAula [--puerto N (7871; 0 = uno libre)] [--clave K] [--semilla clase.json]");
                    return 0;
                }
                string valor = i + 1 < args.Length ? args[++i] : null;
                if (opcion == "--puerto" && int.TryParse(valor, out puerto) && puerto >= 0 && puerto <= 65535) continue;
                if (opcion == "--clave" && valor != null) { clave = valor; continue; }
                if (opcion == "--semilla" && valor != null) { semilla = valor; continue; }
                Console.Error.WriteLine("Opción no válida: " + opcion + (valor != null ? " " + valor : "") + ". Usa --ayuda.");
                return 2;
            }

            ServidorAula servidor;
            try
            {
                servidor = new ServidorAula(puerto, clave, semilla);
                servidor.Iniciar();
            }
            catch (Exception error)
            {
                // A bad key, a busy port or a missing or malformed seed: say why and stop.
                Console.Error.WriteLine(error.Message);
                return 1;
            }
            using (servidor)
            {
                servidor.Aviso += texto => Console.WriteLine("· " + texto);
                Console.WriteLine("TaldaLia Profesor (sustituto) · clase «" + servidor.NombreClase + "» en " + servidor.Direccion);
                Console.WriteLine("Invitación para pegar en Inicio:");
                Console.WriteLine(servidor.Invitacion);
                Console.WriteLine();
                Console.WriteLine(ComandosProfesor.Ayuda);
                string linea;
                while ((linea = Console.ReadLine()) != null)
                {
                    if (linea.Trim().Equals("salir", StringComparison.OrdinalIgnoreCase)) break;
                    string salida = servidor.Comando(linea);
                    if (salida.Length > 0) Console.WriteLine(salida);
                }
            }
            return 0;
        }
    }
}
