/*
 * Builds a scrollable tutor panel and keeps it in step with a ClienteAula. The panel has topic
 * buttons, a multiline question box, a send button, a status line, an answer card and a card of
 * class questions. Montar attaches the component, builds the controls and then subscribes to
 * Cambiado, so every client change runs Actualizar. Actualizar picks a single status message by
 * priority and decides whether an answer can be shown from its moderation state. While a job is
 * running, Update polls the client on a timer. OnDestroy removes the subscription.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    internal sealed class TutorMovil : MonoBehaviour
    {
        /// <summary>
        /// Shown instead of an answer that is still unpublished; RevisarEnClase replaces it only
        /// when the record is "rechazada".
        /// </summary>
        private const string EnRevision = "El profesor está revisando esta respuesta.";
        private const string RevisarEnClase = "El profesor pidió revisar esta consulta en clase.";
        private const string RespuestaVacia = "El aula no devolvió una respuesta de texto.";
        private static readonly string[] Temas = new[] { "Programación", "Python", "JavaScript" };
        private ClienteAula cliente;
        private InputField entrada;
        /// <summary>
        /// Both arrays are sized from Temas, so index i in opciones, rotulos and Temas refers to
        /// the same topic.
        /// </summary>
        private readonly Button[] opciones = new Button[Temas.Length];
        private readonly Text[] rotulos = new Text[Temas.Length];
        private Button enviar;
        private Text estado;
        private Text preguntaRespondida;
        private Text respuesta;
        private Text anteriores;
        private RectTransform tarjetaRespuesta;
        private RectTransform tarjetaAnteriores;
        /// <summary>
        /// Index into Temas; Construir ends with ElegirTema(0), so the first topic starts selected.
        /// </summary>
        private int tema;
        /// <summary>
        /// Unscaled time before which Update will not poll; it uses unscaledTime, so a zero
        /// timeScale does not stop polling.
        /// </summary>
        private float proximaConsulta;

        /// <summary>
        /// Construir must run before the subscription and the first Actualizar, because Actualizar
        /// writes to the controls it creates.
        /// </summary>
        internal static void Montar(RectTransform padre, EstiloMovil estilo, ClienteAula cliente)
        {
            var tutor = padre.gameObject.AddComponent<TutorMovil>();
            tutor.cliente = cliente;
            tutor.Construir(padre, estilo);
            cliente.Cambiado += tutor.Actualizar;
            tutor.Actualizar();
        }

        private void Construir(RectTransform padre, EstiloMovil estilo)
        {
            var raiz = EstiloMovil.ContenidoDesplazable(padre, "Tutor desplazable");
            var pregunta = estilo.Tarjeta(raiz, "Preguntar a Gota", EstiloMovil.Superficie, 23, 12);
            estilo.Texto(pregunta, "Preguntar a Gota", 34, EstiloMovil.Blanco, true, TextAnchor.MiddleLeft);
            var fila = EstiloMovil.Fila(pregunta, "Tema", 8, 59);
            for (var i = 0; i < Temas.Length; i++)
            {
                // Copies the loop variable so each button's lambda captures its own index rather
                // than the final value of i.
                var indice = i;
                var opcion = estilo.Boton(fila, Temas[i], EstiloMovil.Elevado, EstiloMovil.Blanco, () => ElegirTema(indice), 58);
                opciones[i] = opcion;
                rotulos[i] = opcion.GetComponentInChildren<Text>();
                rotulos[i].fontSize = 20;
                EstiloMovil.Zona(rotulos[i].rectTransform, Vector2.zero, Vector2.one, new Vector2(4, 4), new Vector2(-4, -4));
            }

            entrada = estilo.Entrada(pregunta, "Ej. ¿Qué es una función y cuándo conviene usarla?", false);
            var altura = entrada.GetComponent<LayoutElement>();
            // Sets both minimum and preferred height, so the layout gives the box a fixed 135
            // units.
            altura.minHeight = altura.preferredHeight = 135;
            entrada.lineType = InputField.LineType.MultiLineNewline;
            entrada.characterLimit = 12000;
            entrada.textComponent.horizontalOverflow = HorizontalWrapMode.Wrap;
            entrada.textComponent.alignment = TextAnchor.UpperLeft;
            ((Text)entrada.placeholder).alignment = TextAnchor.UpperLeft;
            // Insets the text area 18 horizontally and 12 vertically inside the field; this relies
            // on the text component's parent being a RectTransform.
            EstiloMovil.Zona(entrada.textComponent.rectTransform.parent as RectTransform,
                Vector2.zero, Vector2.one, new Vector2(18, 12), new Vector2(-18, -12));
            // Actualizar only runs on client changes, so typing re-checks the send button here;
            // blank text keeps it disabled.
            entrada.onValueChanged.AddListener(_ => ActualizarControles());
            enviar = estilo.Boton(pregunta, "Preguntar", EstiloMovil.Primario, EstiloMovil.Fondo, EnviarPregunta, 60);
            estado = estilo.Texto(pregunta, "", 21, EstiloMovil.Muted);

            tarjetaRespuesta = estilo.Tarjeta(raiz, "Respuesta", EstiloMovil.Elevado, 23, 9);
            estilo.Texto(tarjetaRespuesta, "Respuesta", 24, EstiloMovil.Acento, true, TextAnchor.MiddleLeft);
            preguntaRespondida = estilo.Texto(tarjetaRespuesta, "", 21, EstiloMovil.Muted);
            respuesta = estilo.Texto(tarjetaRespuesta, "", 23, EstiloMovil.Blanco);

            tarjetaAnteriores = estilo.Tarjeta(raiz, "Consultas del aula", EstiloMovil.Superficie, 23, 9);
            estilo.Texto(tarjetaAnteriores, "Consultas del aula", 24, EstiloMovil.Acento, true, TextAnchor.MiddleLeft);
            anteriores = estilo.Texto(tarjetaAnteriores, "", 21, EstiloMovil.Blanco);
            ElegirTema(0);
        }

        private void OnDestroy()
        {
            // Unsubscribes so the client never calls Actualizar on a destroyed component.
            if (cliente != null) cliente.Cambiado -= Actualizar;
        }

        private void Update()
        {
            // Polls only when consultations are allowed and a job is running, at most every 0.9 s:
            // a poll at t=10.0 blocks the next until t=10.9.
            if (!cliente.PuedeConsultarTutor || !cliente.TutorEnCurso || Time.unscaledTime < proximaConsulta) return;
            proximaConsulta = Time.unscaledTime + 0.9f;
            cliente.ConsultarTutor();
        }

        private void ElegirTema(int indice)
        {
            tema = indice;
            for (var i = 0; i < opciones.Length; i++)
            {
                opciones[i].image.color = i == tema ? EstiloMovil.Primario : EstiloMovil.Elevado;
                rotulos[i].color = i == tema ? EstiloMovil.Fondo : EstiloMovil.Blanco;
            }
        }

        private void EnviarPregunta()
        {
            // After a successful send, the first poll comes 0.5 s later instead of waiting a full
            // 0.9 s interval.
            if (cliente.PreguntarTutor(entrada.text, Temas[tema]))
                proximaConsulta = Time.unscaledTime + 0.5f;
        }

        private void ActualizarControles()
        {
            // Topic buttons and the input lock while a question is sending or a job is running.
            var habilitado = cliente.PuedeConsultarTutor && !cliente.EnviandoTutor && !cliente.TutorEnCurso;
            entrada.interactable = habilitado;
            foreach (var opcion in opciones) opcion.interactable = habilitado;
            // Sending also needs the client not to be Ocupado and the question not to be blank.
            enviar.interactable = habilitado && !cliente.Ocupado && !string.IsNullOrWhiteSpace(entrada.text);
        }

        private void Actualizar()
        {
            // Changes that arrive while the panel is inactive are ignored until the next Cambiado.
            if (!isActiveAndEnabled) return;
            ActualizarControles();
            string aviso = null;
            string mostrar = null;
            // Only the first matching condition sets the message. Answer text is produced only for
            // a "completo" job, and it may also return a moderation message instead.
            if (!cliente.Conectado) aviso = "Conéctate a tu clase para hacer una consulta.";
            else if (!cliente.PuedeConsultarTutor) aviso = "Las consultas están desactivadas para tu sesión.";
            else if (cliente.EnviandoTutor) aviso = "Enviando la pregunta…";
            else if (cliente.TutorEnCurso) aviso = cliente.TrabajoTutor.estado == "en_cola"
                ? "Esperando turno…"
                : "Preparando la respuesta…";
            else if (cliente.ErrorTutor != null) aviso = cliente.ErrorTutor;
            else if (cliente.TrabajoTutor?.estado == "error") aviso = cliente.TrabajoTutor.error ?? "No se pudo completar la consulta.";
            else if (cliente.TrabajoTutor?.estado == "completo") mostrar = RespuestaActual(out aviso);
            estado.text = aviso ?? "";
            estado.gameObject.SetActive(!string.IsNullOrEmpty(aviso));
            // The question echo appears only alongside a displayed answer; it is hidden when the
            // answer is withheld for moderation.
            preguntaRespondida.text = mostrar != null ? cliente.TrabajoTutor?.resultado?.pregunta ?? "" : "";
            preguntaRespondida.gameObject.SetActive(!string.IsNullOrWhiteSpace(preguntaRespondida.text));
            MostrarTexto(tarjetaRespuesta, respuesta, mostrar);
            MostrarTexto(tarjetaAnteriores, anteriores, ConsultasDelAula());
        }

        /// <summary>
        /// If the class state holds a question whose id matches the result's pregunta_id, that
        /// record's state decides the outcome: "publicada" returns its text, and any other state
        /// returns null with a review message. Otherwise the result's own moderacion field decides.
        /// A result with no moderacion and no pregunta_id counts as published.
        /// </summary>
        private string RespuestaActual(out string aviso)
        {
            aviso = null;
            var resultado = cliente.TrabajoTutor.resultado;
            if (resultado == null) return RespuestaVacia;
            var preguntas = cliente.Estado?.preguntas;
            if (!string.IsNullOrEmpty(resultado.pregunta_id) && preguntas != null)
            {
                foreach (var pregunta in preguntas)
                {
                    if (pregunta == null || pregunta.id != resultado.pregunta_id) continue;
                    if (pregunta.estado == "publicada") return TextoPublicado(pregunta.respuesta) ?? RespuestaVacia;
                    aviso = pregunta.estado == "rechazada" ? RevisarEnClase : EnRevision;
                    return null;
                }
            }
            // For example, moderacion "pendiente" with pregunta_id "q7" not found in the list
            // skips this branch and returns null with EnRevision.
            if (resultado.moderacion == "publicada" ||
                (string.IsNullOrEmpty(resultado.moderacion) && string.IsNullOrEmpty(resultado.pregunta_id)))
                return FormatearResultado(resultado) ?? RespuestaVacia;
            aviso = resultado.moderacion == "rechazada" ? RevisarEnClase : EnRevision;
            return null;
        }

        private string ConsultasDelAula()
        {
            var preguntas = cliente.Estado?.preguntas;
            // A null return hides the class card through MostrarTexto.
            if (!cliente.PuedeConsultarTutor || preguntas == null) return null;
            var lista = new List<string>();
            var actual = cliente.TrabajoTutor?.resultado?.pregunta_id;
            // Walks the array from its end backwards and stops after 10 collected entries.
            for (var i = preguntas.Length - 1; i >= 0 && lista.Count < 10; i--)
            {
                var consulta = preguntas[i];
                // Skips null entries, the question already shown in the answer card, and entries
                // that are not of type "pregunta", not recognised by EsConsultaDelTutor and whose
                // answer lacks a string "tipo" equal to "comandos".
                if (consulta == null || consulta.id == actual || (consulta.tipo != "pregunta" &&
                    !cliente.EsConsultaDelTutor(consulta.id) &&
                    !((consulta.respuesta as JObject)?["tipo"]?.Type == JTokenType.String &&
                      (string)((JObject)consulta.respuesta)["tipo"] == "comandos"))) continue;
                var respuesta = consulta.estado == "publicada"
                    ? TextoPublicado(consulta.respuesta) ?? RespuestaVacia
                    : consulta.estado == "rechazada" ? RevisarEnClase : EnRevision;
                // Each entry is its question, a newline, then its answer or status; entries are
                // separated by a blank line.
                lista.Add(string.IsNullOrWhiteSpace(consulta.pregunta) ? respuesta : consulta.pregunta + "\n" + respuesta);
            }
            return string.Join("\n\n", lista);
        }

        /// <summary>
        /// A string answer is used as is, and an object is read as a ResultadoTutorAula and
        /// formatted. Any other token, or a JsonException, gives null, and callers then fall back
        /// to RespuestaVacia.
        /// </summary>
        private static string TextoPublicado(JToken contenido)
        {
            if (contenido?.Type == JTokenType.String) return (string)contenido;
            if (!(contenido is JObject objeto)) return null;
            try { return FormatearResultado(objeto.ToObject<ResultadoTutorAula>()); }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Output order is resumen, explicacion, respuesta, bulleted pasos, then each example's
        /// code followed by its explanation, joined by blank lines. It returns null if nothing
        /// non-blank remains.
        /// </summary>
        private static string FormatearResultado(ResultadoTutorAula resultado)
        {
            if (resultado == null) return null;
            var lineas = new List<string>();
            Agregar(lineas, resultado.resumen);
            Agregar(lineas, resultado.explicacion);
            Agregar(lineas, resultado.respuesta);
            if (resultado.pasos != null)
                foreach (string paso in resultado.pasos) if (!string.IsNullOrWhiteSpace(paso)) Agregar(lineas, "• " + paso);
            if (resultado.ejemplos != null)
                foreach (EjemploTutorAula ejemplo in resultado.ejemplos)
                {
                    Agregar(lineas, ejemplo?.codigo);
                    Agregar(lineas, ejemplo?.explicacion);
                }
            return lineas.Count > 0 ? string.Join("\n\n", lineas) : null;
        }

        private static void Agregar(List<string> lineas, string texto)
        {
            // Drops blank text and exact repeats, so a resumen identical to respuesta appears
            // once.
            if (!string.IsNullOrWhiteSpace(texto) && !lineas.Contains(texto)) lineas.Add(texto);
        }

        private static void MostrarTexto(RectTransform tarjeta, Text texto, string valor)
        {
            // Empty or whitespace values hide the whole card rather than showing an empty one.
            texto.text = valor ?? "";
            tarjeta.gameObject.SetActive(!string.IsNullOrWhiteSpace(valor));
        }
    }
}
