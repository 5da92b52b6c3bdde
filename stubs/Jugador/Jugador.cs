// Host example (stand-in for the phone that runs the Unity player): plays the scripts' assembly
// through its [RuntimeInitializeOnLoadMethod] start and answers typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Jugador
{
    public sealed class Jugador
    {
        public Jugador(int ancho = 1280, int alto = 720, RuntimePlatform plataforma = RuntimePlatform.LinuxPlayer)
        {
            Reproductor.Reiniciar();
            Reproductor.Pantalla = new Vector2(ancho, alto);
            Application.platform = plataforma;
            if (plataforma == RuntimePlatform.Android) GotaFlotante.Servicio.Instalar();
            // As WindowsPlayer the app is a window on a desk, which stubs/Win32 stands in for.
            if (plataforma == RuntimePlatform.WindowsPlayer) Escritorio.Iniciar(Reproductor.Pantalla);
        }

        /// <summary>Starts the app as Unity would once its first scene has loaded.</summary>
        public void Iniciar()
        {
            Reproductor.Iniciar(Assembly.Load("TaldaLia"));
            Reproductor.Fotograma();
        }

        /// <summary>Runs one command and returns what it prints.</summary>
        public string Ejecutar(string linea)
        {
            linea = linea.Trim();
            int espacio = linea.IndexOf(' ');
            string orden = espacio < 0 ? linea : linea.Substring(0, espacio);
            string resto = espacio < 0 ? "" : linea.Substring(espacio + 1).Trim();
            switch (orden)
            {
                case "ver": return Ver();
                case "tocar": return Tocar(resto);
                case "escribir": return Escribir(resto);
                case "arrastrar": return Arrastrar(resto);
                case "tecla": return Tecla(resto);
                case "esperar": Reproductor.Esperar(Numero(resto, 1f)); return "";
                case "adjuntar": SelectorDocumentos.Selector.Entregar(resto); Reproductor.Fotograma(); return "";
                case "permitir": Permitir(resto != "no"); return "";
                case "cursor":
                case "pulsar":
                case "soltar":
                case "menu": return Application.platform == RuntimePlatform.WindowsPlayer ? Escritorio.Ejecutar(orden, resto) : "Esa orden es del escritorio de Windows (--plataforma WindowsPlayer).";
                case "salir": Reproductor.Salir(); return "";
                case "": return "";
                default: return $"No conozco la orden «{orden}».";
            }
        }

        private static float Numero(string texto, float porDefecto) =>
            float.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out float valor) ? valor : porDefecto;

        /// <summary>The command's word at that index as a number, or the default when it is missing or not one.</summary>
        internal static float Numero(string[] partes, int indice, float porDefecto) =>
            partes.Length > indice ? Numero(partes[indice], porDefecto) : porDefecto;

        // A screen hidden by a transparent CanvasGroup is not on show.
        private static bool Visible(GameObject objeto)
        {
            for (Transform t = objeto.transform; t != null; t = t.parent)
                if (t.GetComponent<CanvasGroup>() is CanvasGroup grupo && grupo.alpha <= 0f) return false;
            return true;
        }

        private static bool DentroDeControl(GameObject objeto)
        {
            for (Transform t = objeto.transform.parent; t != null; t = t.parent)
                if (t.GetComponent<Button>() != null || t.GetComponent<InputField>() != null) return true;
            return false;
        }

        private static string Rotulo(Button boton)
        {
            Text texto = boton.GetComponentInChildren<Text>();
            return texto != null ? texto.text : boton.name;
        }

        private static string Ver()
        {
            var salida = new StringBuilder();
            foreach (GameObject objeto in Reproductor.Recorrer())
            {
                if (DentroDeControl(objeto) || !Visible(objeto)) continue;
                if (objeto.GetComponent<Button>() is Button boton)
                    salida.AppendLine($"[{Rotulo(boton)}]" + (boton.Pulsable ? "" : " (off)"));
                else if (objeto.GetComponent<InputField>() is InputField campo)
                    salida.AppendLine($"{{{(campo.placeholder as Text)?.text}: {campo.text}}}");
                else if (objeto.GetComponent<Text>() is Text texto && texto.enabled && !string.IsNullOrEmpty(texto.text))
                    salida.AppendLine(texto.text);
            }
            if (Application.platform == RuntimePlatform.Android)
                salida.AppendLine(GotaFlotante.Servicio.Visible ? "Gotita flotante: visible sobre otras apps"
                    : GotaFlotante.Servicio.AjustesAbiertos ? "Gotita flotante: oculta (Android pide «Mostrar sobre otras apps»: permitir)"
                    : "Gotita flotante: oculta");
            if (Application.platform == RuntimePlatform.WindowsPlayer) salida.AppendLine(Escritorio.Ver());
            return salida.ToString().TrimEnd();
        }

        // The permission is granted (or not, with "permitir no") in Android's settings, outside the
        // app: the app leaves (if the settings screen had not taken it out already) and comes back.
        private static void Permitir(bool concedido)
        {
            GotaFlotante.Servicio.Permitir(concedido);
            if (Application.isFocused) Reproductor.Enfocar(false);
            Reproductor.Enfocar(true);
            Reproductor.Fotograma();
        }

        private static string Tocar(string rotulo)
        {
            foreach (GameObject objeto in Reproductor.Recorrer())
            {
                if (!(objeto.GetComponent<Button>() is Button boton) || !boton.Pulsable || !Visible(objeto)) continue;
                // A label of several lines ("name⏎state") is also found by its first line.
                string etiqueta = Rotulo(boton);
                if (etiqueta != rotulo && etiqueta.Split('\n')[0] != rotulo && boton.name != rotulo) continue;
                Entregar(boton.onClick.Invoke);
                Reproductor.Fotograma();
                return "";
            }
            return $"No hay ningún botón «{rotulo}» que se pueda tocar.";
        }

        // The event system logs a handler's exception and goes on, as Unity's does.
        private static void Entregar(Action evento)
        {
            try { evento(); }
            catch (Exception error) { Debug.LogException(error); }
            // A handler that opened Android's settings screen took the app out of focus.
            if (GotaFlotante.Servicio.AjustesAbiertos && Application.isFocused) Reproductor.Enfocar(false);
        }

        private static string Escribir(string resto)
        {
            int igual = resto.IndexOf('=');
            if (igual < 0) return "Escribe así: escribir <ayuda> = <texto>";
            string ayuda = resto.Substring(0, igual).Trim(), valor = resto.Substring(igual + 1).Trim();
            foreach (GameObject objeto in Reproductor.Recorrer())
            {
                if (!(objeto.GetComponent<InputField>() is InputField campo) || (campo.placeholder as Text)?.text != ayuda || !Visible(objeto)) continue;
                Entregar(() => campo.text = valor);
                Reproductor.Fotograma();
                return "";
            }
            return $"No hay ningún campo «{ayuda}».";
        }

        private static string Arrastrar(string resto)
        {
            string[] partes = resto.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The numbers are read from the end, since object names may hold spaces.
            int numeros = 0;
            while (numeros < 5 && numeros < partes.Length - 1 && float.TryParse(partes[partes.Length - 1 - numeros], NumberStyles.Float, CultureInfo.InvariantCulture, out _)) numeros++;
            if (numeros < 4) return "Escribe así: arrastrar <objeto> x1 y1 x2 y2 [segundos]";
            int n = partes.Length - numeros;
            string nombre = string.Join(" ", partes.Take(n));
            float[] v = partes.Skip(n).Select(p => Numero(p, 0f)).ToArray();
            GameObject objetivo = Reproductor.Recorrer().FirstOrDefault(o => o.name == nombre && o.transform is RectTransform);
            if (objetivo == null) return $"No hay ningún objeto «{nombre}».";
            var rect = (RectTransform)objetivo.transform;
            Vector2 desde = new Vector2(v[0], v[1]), hasta = new Vector2(v[2], v[3]);
            float segundos = v.Length > 4 ? v[4] : 0.25f;
            // The finger keeps a steady speed on the frames' clock, which is what the app stamps its
            // touches with, and lets go on the first frame at or past the end.
            float inicio = Time.unscaledTime;
            Puntero.Bajar(Puntero.Pantalla(rect, desde));
            Reproductor.Fotograma();
            Vector2 punto;
            float t;
            do
            {
                Reproductor.Esperar(0);
                t = segundos <= 0f ? 1f : (Time.unscaledTime - inicio) / segundos;
                punto = Puntero.Pantalla(rect, Vector2.LerpUnclamped(desde, hasta, t));
                Puntero.Mover(punto);
            } while (t < 1f);
            Puntero.Subir(punto);
            Reproductor.Fotograma();
            return "";
        }

        private static string Tecla(string resto)
        {
            string[] partes = resto.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length == 0 || !Enum.TryParse(partes[0], true, out KeyCode tecla)) return $"No conozco la tecla «{resto}».";
            float segundos = Numero(partes, 1, 0.1f);
            Input.Pulsar(tecla, segundos);
            Reproductor.Esperar(segundos);
            return "";
        }
    }
}
