using System;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
#if UNITY_ANDROID && !UNITY_EDITOR
using UnityEngine.Android;
#endif

namespace TaldaLia
{
    /// <summary>
    /// Entidades de la vista de entregas entre la app y TaldaLia.
    /// </summary>
    sealed class ListaEntregasAula
    {
        public ActividadEntregaAula actividad;
        public EntregaAula[] entregas;
    }

    sealed class ActividadEntregaAula
    {
        public string titulo;
        public string instrucciones;
        public string rubrica;
    }

    sealed class EntregaAula
    {
        public string id;
        public string nombre;
        public string tipo;
        public string estado;
        public string lenguaje;
        public string fecha;
        public string mensaje;
        public ActividadEntregaAula actividad;
        public RevisionEntregaAula resultado;
        public RevisionEntregaAula resultado_parcial;
        public RevisionEntregaAula feedback_inmediato;
    }

    sealed class RevisionEntregaAula
    {
        public string resumen;
        public string explicacion;
        public string moderacion;
        public string tipo;
        public string perfil_material;
        public double? nota;
        public int? escala;
        public string[] pasos;
        public string[] fortalezas;
        public string[] mejoras;
        public CriterioEntregaAula[] criterios;
        public DiagnosticoEntregaAula[] diagnosticos;
    }

    sealed class CriterioEntregaAula
    {
        public string criterio;
        public string nombre;
        public string comentario;
        public string explicacion;
        public double? puntos;
        public double? maximo;
    }

    sealed class DiagnosticoEntregaAula
    {
        public int? linea;
        public string mensaje;
        public string pista;
    }

    [JsonObject(MemberSerialization.OptIn)]
    sealed class SolicitudEntregaAula
    {
        [JsonProperty]
        public string alumno;

        [JsonProperty]
        public string nombre;

        [JsonProperty]
        public string contenido_base64;
        [JsonProperty]
        public string lenguaje;
        [JsonProperty]
        public string formato_revision;
        [JsonProperty]
        public string solicitud_id;
    }

    sealed class EntregasMovil : MonoBehaviour
    {
        ClienteAula cliente;
        EstiloMovil estilo;
        RectTransform lista;
        RectTransform actividad;
        RectTransform formulario;
        RectTransform tarjetaDetalle;
        RectTransform historial;
        RectTransform filas;
        RectTransform formato;
        Text aviso;
        Text tituloActividad;
        Text instrucciones;
        Text rubrica;
        Text nombreAdjunto;
        Text avisoAdjunto;
        Text tituloDetalle;
        Text estadoDetalle;
        Text devolucion;
        Text analisis;
        Text ayudaLenguaje;
        Button elegir;
        Button quitar;
        Button enviar;
        Button formatoAutomatico;
        Button formatoRespuestas;
        InputField lenguaje;
        ScrollRect scroll;
        string seleccion;
        string ultimaEnviada;
        string firmaHistorial;
        string avisoSelector;
        AdjuntoEntrega adjuntoAnterior;
        float proximaLista;
        float proximoDetalle;
        bool seleccionando;
        bool llevarAlDetalle;
        bool permitido;

        internal static void Montar(RectTransform padre, EstiloMovil estilo, ClienteAula cliente)
        {
            var entregas = padre.gameObject.AddComponent<EntregasMovil>();
            entregas.cliente = cliente;
            entregas.estilo = estilo;
            entregas.Construir(padre);
            cliente.Cambiado += entregas.Actualizar;
            entregas.Actualizar();
        }

        void Construir(RectTransform padre)
        {
            lista = EstiloMovil.ContenidoDesplazable(padre, "Entregas desplazables");
            scroll = lista.GetComponentInParent<ScrollRect>();
            RectTransform clase = estilo.Tarjeta(lista, "Entregas", EstiloMovil.Superficie, 22, 7);
            estilo.Texto(clase, "Entregas", 34, EstiloMovil.Blanco, true);
            aviso = estilo.Texto(clase, "", 21, EstiloMovil.Muted);

            actividad = estilo.Tarjeta(lista, "Actividad del aula", EstiloMovil.Elevado, 22, 9);
            tituloActividad = estilo.Texto(actividad, "", 25, EstiloMovil.Acento, true);
            instrucciones = estilo.Texto(actividad, "", 22, EstiloMovil.Blanco);
            rubrica = estilo.Texto(actividad, "", 21, EstiloMovil.Muted);

            formulario = estilo.Tarjeta(lista, "Entregar archivo", EstiloMovil.Superficie, 22, 9);
            estilo.Texto(formulario, "Entregar archivo", 25, EstiloMovil.Blanco, true);
            estilo.Texto(formulario, "Código, TXT o Markdown hasta 256 KB. Word DOCX, PNG o JPEG hasta 2 MB.",
                19, EstiloMovil.Muted);
            nombreAdjunto = estilo.Texto(formulario, "", 23, EstiloMovil.Acento, true);
            RectTransform acciones = EstiloMovil.Fila(formulario, "Archivo", 8, 56);
            elegir = estilo.Boton(acciones, "Adjuntar archivo", EstiloMovil.Elevado, EstiloMovil.Blanco,
                ElegirArchivo, 56);
            quitar = estilo.Boton(acciones, "Quitar", EstiloMovil.Elevado, EstiloMovil.Blanco,
                QuitarAdjunto, 56);
            formato = EstiloMovil.Fila(formulario, "Formato de revisión", 8, 56);
            formatoAutomatico = estilo.Boton(formato, "Detectar automáticamente", EstiloMovil.Elevado,
                EstiloMovil.Blanco, () => ElegirFormato(false), 56);
            formatoRespuestas = estilo.Boton(formato, "Respuestas escritas", EstiloMovil.Elevado,
                EstiloMovil.Blanco, () => ElegirFormato(true), 56);
            formatoAutomatico.GetComponentInChildren<Text>().fontSize = 20;
            formatoRespuestas.GetComponentInChildren<Text>().fontSize = 20;
            lenguaje = estilo.Entrada(formulario, "Lenguaje del TXT (opcional)", false);
            lenguaje.characterLimit = 20;
            lenguaje.onValueChanged.AddListener(_ => ActualizarFormulario());
            ayudaLenguaje = estilo.Texto(formulario,
                "Indica el lenguaje si tu TXT contiene código.", 19, EstiloMovil.Muted);
            enviar = estilo.Boton(formulario, "Enviar al profesor", EstiloMovil.Primario,
                EstiloMovil.Fondo, Enviar, 58);
            avisoAdjunto = estilo.Texto(formulario, "", 20, EstiloMovil.Amarillo);

            tarjetaDetalle = estilo.Tarjeta(lista, "Estado y retroalimentación", EstiloMovil.Elevado, 22, 9);
            tituloDetalle = estilo.Texto(tarjetaDetalle, "", 24, EstiloMovil.Acento, true);
            estadoDetalle = estilo.Texto(tarjetaDetalle, "", 21, EstiloMovil.Muted);
            devolucion = estilo.Texto(tarjetaDetalle, "", 22, EstiloMovil.Blanco);
            analisis = estilo.Texto(tarjetaDetalle, "", 21, EstiloMovil.Muted);

            historial = estilo.Tarjeta(lista, "Mis entregas", EstiloMovil.Superficie, 22, 7);
            estilo.Texto(historial, "Mis entregas", 25, EstiloMovil.Blanco, true);
            filas = EstiloMovil.Nodo(historial, "Trabajos");
            EstiloMovil.Columna(filas, 7, 0);
        }

        void OnDestroy()
        {
            if (cliente != null) cliente.Cambiado -= Actualizar;
        }

        void Update()
        {
            if (cliente == null || !cliente.PuedeGestionarEntregas || cliente.EnviandoEntrega) return;
            float ahora = Time.unscaledTime;
            if (ahora >= proximaLista && cliente.ActualizarEntregas()) proximaLista = ahora + 4;
            else if (seleccion != null && ahora >= proximoDetalle && cliente.ConsultarEntrega(seleccion))
                proximoDetalle = ahora + (cliente.DetalleEntrega?.estado == "devuelta"
                    || cliente.DetalleEntrega?.estado == "calificado" ? 5 : 1.6f);
        }

        void ElegirArchivo()
        {
            if (seleccionando || !cliente.PuedeGestionarEntregas
                || cliente.EnviandoEntrega) return;
            seleccionando = true;
            avisoSelector = null;
            ActualizarFormulario();
            string identificador = cliente.Estado.perfil.id_publico;
            StartCoroutine(AdjuntoEntrega.Elegir((adjunto, fallo) =>
            {
                seleccionando = false;
                avisoSelector = fallo;
                if (adjunto != null && cliente.PuedeGestionarEntregas
                    && cliente.Estado.perfil.id_publico == identificador)
                    cliente.SeleccionarAdjunto(adjunto);
                else ActualizarFormulario();
            }));
        }

        void QuitarAdjunto()
        {
            avisoSelector = null;
            cliente.SeleccionarAdjunto(null);
        }

        string LenguajeEscrito()
        {
            string escrito = lenguaje.text.Trim();
            if (escrito.Length == 0) return null;
            foreach (string autorizado in AdjuntoEntrega.Lenguajes)
                if (string.Equals(autorizado, escrito, StringComparison.OrdinalIgnoreCase)) return autorizado;
            return "";
        }

        void Enviar()
        {
            AdjuntoEntrega adjunto = cliente.BorradorEntrega;
            string escrito = LenguajeEscrito();
            bool respuestas = adjunto?.FormatoRevision == "respuestas";
            if (adjunto == null || (adjunto.PuedeElegirLenguaje && !respuestas && escrito == "")) return;
            adjunto.ElegirRevision(escrito, respuestas);
            avisoSelector = null;
            cliente.EnviarEntrega();
        }

        void ElegirFormato(bool respuestas)
        {
            if (cliente.BorradorEntrega?.PuedeElegirFormato != true) return;
            string escrito = LenguajeEscrito();
            cliente.BorradorEntrega.ElegirRevision(escrito == "" ? null : escrito, respuestas);
            ActualizarFormulario();
        }

        void Actualizar()
        {
            if (!isActiveAndEnabled) return;
            bool permitidoAhora = cliente.PuedeGestionarEntregas;
            bool listaLista = permitidoAhora && cliente.ListaEntregas != null;
            if (permitidoAhora && !permitido) proximaLista = proximoDetalle = 0;
            permitido = permitidoAhora;
            aviso.text = cliente.Conectado
                ? (permitidoAhora ? cliente.AvisoListaEntregas ?? (listaLista ? "" : "Cargando tus entregas…")
                    : "El profesor tiene desactivadas las entregas para tu sesión.")
                : "Conéctate a tu clase para entregar trabajos.";
            aviso.gameObject.SetActive(aviso.text.Length > 0);
            formulario.gameObject.SetActive(listaLista);
            historial.gameObject.SetActive(listaLista);
            this.actividad.gameObject.SetActive(listaLista);
            tarjetaDetalle.gameObject.SetActive(listaLista && seleccion != null);
            if (!listaLista) return;

            ActividadEntregaAula actividad = cliente.ListaEntregas.actividad;
            tituloActividad.text = TextoValido(actividad?.titulo, "Actividad del aula");
            Poner(instrucciones, TextoValido(actividad?.instrucciones,
                "El profesor todavía no ha publicado instrucciones."));
            Poner(rubrica, string.IsNullOrWhiteSpace(actividad?.rubrica) ? null
                : "Criterios de revisión\n" + actividad.rubrica);
            ActualizarFormulario();

            string enviada = cliente.UltimaEntregaEnviada;
            if (enviada != null && enviada != ultimaEnviada)
            {
                ultimaEnviada = enviada;
                SeleccionarEntrega(enviada, true);
                proximaLista = 0;
            }
            EntregaAula[] entregas = cliente.ListaEntregas.entregas ?? Array.Empty<EntregaAula>();
            if (seleccion == null && entregas.Length > 0 && ClienteAula.IdentificadorEntregaValido(entregas[0]?.id))
                SeleccionarEntrega(entregas[0].id, false);
            MostrarHistorial(entregas);
            MostrarDetalle(cliente.DetalleEntrega);
        }

        void ActualizarFormulario()
        {
            AdjuntoEntrega adjunto = cliente.BorradorEntrega;
            bool enviando = cliente.EnviandoEntrega;
            bool habilitado = cliente.PuedeGestionarEntregas && !enviando && !seleccionando;
            bool respuestas = adjunto?.FormatoRevision == "respuestas";
            bool pidenLenguaje = adjunto?.PuedeElegirLenguaje == true && !respuestas;
            if (!ReferenceEquals(adjunto, adjuntoAnterior))
            {
                adjuntoAnterior = adjunto;
                lenguaje.SetTextWithoutNotify(adjunto?.Lenguaje ?? "");
            }
            nombreAdjunto.text = adjunto?.Nombre ?? "Ningún archivo seleccionado";
            formato.gameObject.SetActive(adjunto?.PuedeElegirFormato ?? false);
            MarcarFormato(formatoAutomatico, !respuestas, habilitado);
            MarcarFormato(formatoRespuestas, respuestas, habilitado);
            lenguaje.gameObject.SetActive(pidenLenguaje);
            ayudaLenguaje.gameObject.SetActive(pidenLenguaje);
            lenguaje.interactable = habilitado;
            elegir.interactable = habilitado;
            quitar.gameObject.SetActive(adjunto != null);
            quitar.interactable = habilitado;
            bool lenguajeCorrecto = !pidenLenguaje || LenguajeEscrito() != "";
            enviar.interactable = habilitado && !cliente.Ocupado && adjunto != null && lenguajeCorrecto;
            Poner(avisoAdjunto, !seleccionando ? (!enviando ?
                avisoSelector ?? cliente.AvisoEnvioEntrega ??
                (lenguajeCorrecto ? null : "Escribe un lenguaje de clase o deja el campo vacío.")
                : "Enviando tu archivo…") : "Abriendo el selector de archivos…");
        }

        static void MarcarFormato(Button boton, bool activo, bool habilitado)
        {
            boton.image.color = activo ? EstiloMovil.Primario : EstiloMovil.Elevado;
            boton.GetComponentInChildren<Text>(true).color = activo ? EstiloMovil.Fondo : EstiloMovil.Blanco;
            boton.interactable = habilitado;
        }

        void SeleccionarEntrega(string id, bool desplazar)
        {
            seleccion = id;
            proximoDetalle = 0;
            llevarAlDetalle = desplazar;
            MostrarHistorial(cliente.ListaEntregas?.entregas ?? Array.Empty<EntregaAula>());
            MostrarDetalle(cliente.DetalleEntrega);
        }

        void MostrarHistorial(EntregaAula[] entregas)
        {
            var firma = new StringBuilder(seleccion);
            foreach (EntregaAula entrega in entregas)
                firma.Append('|').Append(entrega?.id).Append('|').Append(entrega?.nombre)
                    .Append('|').Append(entrega?.estado);
            string nueva = firma.ToString();
            if (firmaHistorial == nueva) return;
            firmaHistorial = nueva;
            for (int i = filas.childCount - 1; i >= 0; i--)
            {
                GameObject anterior = filas.GetChild(i).gameObject;
                anterior.SetActive(false);
                Destroy(anterior);
            }
            if (entregas.Length == 0)
                estilo.Texto(filas, "Todavía no has entregado trabajos.", 21, EstiloMovil.Muted);
            foreach (EntregaAula entrega in entregas)
            {
                if (!ClienteAula.IdentificadorEntregaValido(entrega?.id)) continue;
                bool actual = entrega.id == seleccion;
                Button boton = estilo.Boton(filas, TextoValido(entrega.nombre, "Trabajo") + "\n" +
                    EstadoVisible(entrega.estado), actual ? EstiloMovil.Campos : EstiloMovil.Elevado,
                    actual ? EstiloMovil.Acento : EstiloMovil.Blanco, () => SeleccionarEntrega(entrega.id, true), 78);
                Text texto = boton.GetComponentInChildren<Text>();
                texto.fontSize = 20;
                texto.alignment = TextAnchor.MiddleLeft;
            }
        }

        void MostrarDetalle(EntregaAula entrega)
        {
            bool visible = seleccion != null && cliente.ListaEntregas != null
                && cliente.PuedeGestionarEntregas;
            tarjetaDetalle.gameObject.SetActive(visible);
            if (!visible) return;

            bool actualizado = entrega?.id == seleccion;
            tituloDetalle.text = actualizado ? TextoValido(entrega.nombre, "Trabajo")
                : "Estado y retroalimentación";
            string fecha = actualizado && DateTimeOffset.TryParse(
                entrega.fecha, CultureInfo.InvariantCulture, DateTimeStyles.None,
                out DateTimeOffset hora) ? " · " + hora.ToLocalTime().ToString("dd/MM HH:mm") : "";
            string actividad = TextoValido(entrega?.actividad?.titulo, null);
            estadoDetalle.text = actualizado
                ? EstadoVisible(entrega.estado) + fecha
                    + (actividad == null ? "" : "\n" + actividad)
                    + (string.IsNullOrWhiteSpace(entrega.mensaje) ? "" : "\n" + entrega.mensaje)
                : cliente.AvisoDetalleEntrega ?? "Cargando la revisión…";

            string devolucionTexto = !actualizado || entrega.estado == "pendiente_profesor"
                || entrega.resultado?.moderacion == "pendiente"
                || entrega.resultado?.moderacion == "rechazada" ? null
                : FormatearRevision(entrega.resultado);
            Poner(devolucion, devolucionTexto);
            string parcial = actualizado
                ? FormatearRevision(entrega.resultado_parcial ?? entrega.feedback_inmediato) : null;
            Poner(analisis, parcial == null || parcial == devolucionTexto ? null
                : "Análisis preliminar\n" + parcial);
            if (llevarAlDetalle && actualizado)
            {
                llevarAlDetalle = false;
                Canvas.ForceUpdateCanvases();
                var limites = new Vector3[4];
                tarjetaDetalle.GetWorldCorners(limites);
                float espacio = lista.rect.height - scroll.viewport.rect.height;
                if (espacio > 0) scroll.verticalNormalizedPosition = Mathf.Clamp01(
                    1 + lista.InverseTransformPoint(limites[1]).y / espacio);
            }
        }

        static string EstadoVisible(string estado)
        {
            switch (estado)
            {
                case "en_cola": return "Recibido · esperando revisión";
                case "revisando":
                case "calificando": return "En revisión";
                case "calificado":
                case "devuelta": return "Revisión disponible";
                case "pendiente_profesor": return "En revisión del profesor";
                case "pendiente": return "Recibido · pendiente de revisión";
                case "error": return "Recibido · revisión pendiente";
                default: return "Recibido";
            }
        }

        static string FormatearRevision(RevisionEntregaAula revision)
        {
            if (revision == null) return null;
            var cuerpo = new StringBuilder();
            if (revision.nota != null)
                Agregar(cuerpo, "Calificación " + ((double)revision.nota).ToString(
                    "0.##", CultureInfo.CurrentCulture) + (revision.escala != null
                    ? "/" + revision.escala : null));
            Agregar(cuerpo, revision.resumen);
            if (revision.explicacion != revision.resumen) Agregar(cuerpo, revision.explicacion);
            AgregarLista(cuerpo, "Fortalezas", revision.fortalezas);
            AgregarLista(cuerpo, "Cómo mejorar", revision.mejoras);
            AgregarLista(cuerpo, revision.perfil_material == "texto" || revision.perfil_material == "mixto"
                ? "Revisión por pregunta" : "Siguientes pasos", revision.pasos);
            if (revision.criterios != null)
                foreach (CriterioEntregaAula criterio in revision.criterios)
                {
                    if (criterio == null) continue;
                    Agregar(cuerpo, TextoValido(criterio.nombre, criterio.criterio)
                        + (criterio.puntos == null ? "" : " (" + criterio.puntos
                            + (criterio.maximo == null ? null : "/" + criterio.maximo) + ")"), "• ");
                    Agregar(cuerpo, TextoValido(criterio.comentario, criterio.explicacion));
                }
            if (revision.diagnosticos != null)
                foreach (DiagnosticoEntregaAula diagnostico in revision.diagnosticos)
                {
                    if (diagnostico == null) continue;
                    Agregar(cuerpo, (diagnostico.linea == null ? ""
                            : "Línea " + diagnostico.linea + " · ")
                        + TextoValido(diagnostico.mensaje, diagnostico.pista), "• ");
                }
            return cuerpo.Length == 0 ? null : cuerpo.ToString();
        }

        static void AgregarLista(StringBuilder cuerpo, string titulo, string[] elementos)
        {
            if (elementos == null || elementos.Length == 0) return;
            Agregar(cuerpo, titulo);
            foreach (string elemento in elementos) Agregar(cuerpo, elemento, "• ");
        }

        static void Agregar(StringBuilder cuerpo, string texto, string prefijo = "")
        {
            if (string.IsNullOrWhiteSpace(texto)) return;
            if (cuerpo.Length > 0) cuerpo.AppendLine();
            cuerpo.Append(prefijo).Append(texto);
        }

        static void Poner(Text destino, string valor)
        {
            destino.text = valor ?? "";
            destino.gameObject.SetActive(!string.IsNullOrWhiteSpace(valor));
        }

        static string TextoValido(string texto, string defecto)
            => string.IsNullOrWhiteSpace(texto) ? defecto : texto;
    }
}
