/*
 * Builds the Inicio tab and keeps it current: a droplet portrait with its animation, the brand
 * mark, a card to join or leave the class, and the class's challenges. Montar adds the component
 * to the panel, builds the controls once, subscribes Refrescar to ClienteAula.Cambiado and paints
 * at once; every later change of the client repaints from its state. Challenge cards are rebuilt
 * only when their signature changes. Their buttons go into botonesRetos so Refrescar can disable
 * them while the client is busy, and answers and hint requests go straight to the client.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    /// <summary>
    /// Home screen: the class connection, the droplet and the class's challenges. It repaints on
    /// every Cambiado and unsubscribes when destroyed.
    /// </summary>
    internal sealed class InicioMovil : MonoBehaviour
    {
        private ClienteAula cliente;
        private EstiloMovil estilo;
        private VistaGotita vista;
        private InputField invitacion;
        private InputField nombre;
        private InputField codigo;
        private Button conectar;
        private Button salir;
        private Text clase;
        private Text mensaje;
        private RectTransform retos;
        /// <summary>
        /// Every challenge button now on screen; cleared whenever the cards are rebuilt, so
        /// Refrescar toggles only live buttons.
        /// </summary>
        private readonly List<Button> botonesRetos = new List<Button>();
        /// <summary>
        /// Signature of the last list drawn. It starts null, so the first call always rebuilds even
        /// when the new signature is "".
        /// </summary>
        private string firmaRetos;

        internal static void Montar(RectTransform padre, Sprite gota, EstiloMovil estilo, ClienteAula cliente, Action abrirMascota)
        {
            var inicio = padre.gameObject.AddComponent<InicioMovil>();
            inicio.cliente = cliente;
            inicio.estilo = estilo;
            inicio.Construir(padre, gota, abrirMascota);
            // Subscribed only after Construir has filled the fields Refrescar uses; OnDestroy
            // removes it.
            cliente.Cambiado += inicio.Refrescar;
            // Painted once now instead of waiting for the client's next Cambiado.
            inicio.Refrescar();
        }

        private void Construir(RectTransform padre, Sprite gota, Action abrirMascota)
        {
            // The droplet keeps its own corner: AnimacionGotitaInicio rewrites the body's position
            // every frame, and the portrait must be an ancestor of the body to receive its touches.
            var retrato = EstiloMovil.Nodo(padre, "Retrato de la gotita");
            EstiloMovil.Zona(retrato, new Vector2(0f, .35f), new Vector2(.38f, 1f), new Vector2(16, 0), new Vector2(-16, -16));
            vista = VistaGotita.Montar(retrato, gota);
            AnimacionGotitaInicio.Montar(retrato, vista, cliente);
            var marca = EstiloMovil.Nodo(padre, "Marca de Selmelio");
            EstiloMovil.Zona(marca, Vector2.zero, new Vector2(.38f, .35f), new Vector2(24, 24), new Vector2(-24, -24));
            MarcaSelmelio.Montar(marca, false);

            var lado = EstiloMovil.Nodo(padre, "Clase y retos");
            EstiloMovil.Zona(lado, new Vector2(.38f, 0f), Vector2.one, Vector2.zero, Vector2.zero);
            var columna = EstiloMovil.ContenidoDesplazable(lado, "Inicio desplazable");
            var tarjeta = estilo.Tarjeta(columna, "Mi clase", EstiloMovil.Superficie, 23, 12);
            estilo.Texto(tarjeta, "Inicio", 38, EstiloMovil.Blanco, true);
            clase = estilo.Texto(tarjeta, "", 26, EstiloMovil.Acento, true);
            mensaje = estilo.Texto(tarjeta, "", 22, EstiloMovil.Muted);
            invitacion = estilo.Entrada(tarjeta, "Invitación del profesor");
            nombre = estilo.Entrada(tarjeta, "Tu nombre (opcional)");
            codigo = estilo.Entrada(tarjeta, "Código de Selmelio (opcional)");
            conectar = estilo.Boton(tarjeta, "Conectar", EstiloMovil.Primario, EstiloMovil.Fondo, Conectar);
            // The button calls the client directly; Refrescar shows it only while connected.
            salir = estilo.Boton(tarjeta, "Salir de la clase", EstiloMovil.Elevado, EstiloMovil.Blanco, cliente.Desconectar);
            if (GotitaFlotanteAndroid.Disponible)
                GotitaFlotanteAndroid.Crear(cliente.gameObject, cliente).Montar(tarjeta, estilo);
            if (abrirMascota != null)
                estilo.Boton(tarjeta, "Gotita de escritorio", EstiloMovil.Elevado, EstiloMovil.Acento, abrirMascota, 54);
            retos = EstiloMovil.Nodo(columna, "Retos de la clase");
            EstiloMovil.Columna(retos, 17, 0);
        }

        private void Conectar()
        {
            // A readable invitation gives the address and key. Otherwise the text is split once at
            // its first bar or space: "abc|xyz" gives address "abc" and key "xyz", "abc" alone
            // gives an empty key, and an empty box gives two empty strings.
            if (!ClienteAula.TryLeerInvitacion(invitacion.text, out var direccion, out var clave))
            {
                // An unreadable invitation goes on as typed, so Conectar names the part that is wrong.
                var partes = invitacion.text.Trim().Split(new[] { '|', ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                direccion = partes.Length > 0 ? partes[0] : "";
                clave = partes.Length > 1 ? partes[1].Trim() : "";
            }
            cliente.Conectar(direccion, clave, nombre.text, codigo.text);
        }

        private void Refrescar()
        {
            var estado = cliente.Estado;
            // With no state from the server yet, the droplet shows the appearance last saved on
            // this device; each state received is passed to Guardar.
            vista.Mostrar(estado ?? AparienciaGuardada.Leer());
            AparienciaGuardada.Guardar(estado);
            clase.text = cliente.Conectado ? "Clase de " + cliente.NombreClase : "Pega la invitación que compartió el profesor.";
            // While connected, the class's lock notice takes the place of the client's message;
            // when neither exists the text is empty.
            mensaje.text = (cliente.Conectado ? cliente.AvisoBloqueoAula : null) ?? cliente.Mensaje ?? "";
            conectar.interactable = !cliente.Ocupado;
            salir.gameObject.SetActive(cliente.Conectado);
            // A null list hides the challenges, which happens while the class is locked or the
            // teacher has turned challenges off.
            MostrarRetos(cliente.AvisoBloqueoAula == null && estado.politica.retos ? estado.retos : null);
            // Applied after MostrarRetos because an unchanged list keeps its old buttons, which
            // must still follow Ocupado.
            foreach (var boton in botonesRetos) boton.interactable = !cliente.Ocupado;
        }

        /// <summary>
        /// Cards are rebuilt only when a challenge changes, so an answer being typed survives the
        /// state polls.
        /// </summary>
        private void MostrarRetos(RetoAula[] lista)
        {
            // The signature joins every field that changes a card's status, attempts or hint, so a
            // poll with the same values keeps the current cards and any typed answer.
            var firma = new StringBuilder();
            foreach (var reto in lista ?? Array.Empty<RetoAula>())
                firma.Append(reto.id).Append(reto.resuelto).Append(reto.perdido).Append(reto.bloqueado)
                    .Append(reto.intentos_restantes).Append(reto.pista_disponible).Append(reto.pista).Append('|');
            if (firma.ToString() == firmaRetos) return;
            firmaRetos = firma.ToString();
            botonesRetos.Clear();
            // Deactivated before Destroy, which completes only at the end of the frame, so the old
            // cards stop drawing and responding while the new ones are built in the same frame.
            for (int i = retos.childCount - 1; i >= 0; i--)
            {
                var hijo = retos.GetChild(i).gameObject;
                hijo.SetActive(false);
                Destroy(hijo);
            }
            // A null list leaves the area empty, without even a heading.
            if (lista == null) return;
            estilo.Texto(retos, lista.Length == 0 ? "No hay retos publicados." : "Retos", 32, EstiloMovil.Blanco, true);
            foreach (var reto in lista) Tarjeta(reto);
        }

        private void Tarjeta(RetoAula reto)
        {
            var tarjeta = estilo.Tarjeta(retos, reto.titulo, EstiloMovil.Superficie, 23, 10);
            estilo.Texto(tarjeta, reto.titulo, 28, EstiloMovil.Blanco, true);
            estilo.Texto(tarjeta, reto.pregunta, 23, EstiloMovil.Blanco);
            var abierto = !reto.resuelto && !reto.perdido && !reto.bloqueado;
            // Resuelto, perdido and bloqueado are checked in that order; only an open challenge
            // shows its remaining attempts and reward, such as "Intentos restantes: 2 · " followed
            // by the text EstiloMovil.Monedas gives for the reward.
            estilo.Texto(tarjeta, reto.resuelto ? "Resuelto" : reto.perdido ? "Sin intentos" : reto.bloqueado ? "Bloqueado" :
                $"Intentos restantes: {reto.intentos_restantes} · {EstiloMovil.Monedas(reto.PremioMonedas)}", 21, EstiloMovil.Amarillo);
            if (!string.IsNullOrEmpty(reto.pista)) estilo.Texto(tarjeta, "Pista: " + reto.pista, 21, EstiloMovil.Muted);
            if (!abierto) return;
            var id = reto.id;
            // With options, each option becomes a button that sends its index; without them, a
            // text field and a Responder button send the written answer.
            if (reto.opciones != null && reto.opciones.Length > 0)
            {
                for (int i = 0; i < reto.opciones.Length; i++)
                {
                    // A copy of i: with 3 options, capturing i would make every button send 3,
                    // past the last index.
                    var opcion = i;
                    botonesRetos.Add(estilo.Boton(tarjeta, reto.opciones[i], EstiloMovil.Elevado, EstiloMovil.Blanco, () => cliente.Responder(id, opcion), 60));
                }
            }
            else
            {
                var respuesta = estilo.Entrada(tarjeta, "Escribe tu respuesta");
                // respuesta.text is read when the button is pressed, not when the card is built.
                botonesRetos.Add(estilo.Boton(tarjeta, "Responder", EstiloMovil.Primario, EstiloMovil.Fondo, () => cliente.Responder(id, respuesta.text), 60));
            }
            // Shown only while the server offers a hint; once a hint is granted, the server
            // returns its text in pista, which appears on the card above.
            if (reto.pista_disponible)
                botonesRetos.Add(estilo.Boton(tarjeta, "Pedir pista", EstiloMovil.Elevado, EstiloMovil.Acento, () => cliente.PedirPista(id), 54));
        }

        private void OnDestroy()
        {
            // The client lives on the app's root object, so without this it would keep calling
            // Refrescar on a destroyed screen.
            if (cliente != null) cliente.Cambiado -= Refrescar;
        }
    }
}
