/*
 * Builds the Games screen under a given parent: a header with two tabs switches between a
 * scrollable list of practice games and a multiplayer panel built by RetosCodigoMovil. Each
 * practice card's button reports its game id through abrirPractica. The screen follows the
 * client's Cambiado event, so whenever the client reports a lock notice the practice buttons are
 * disabled and the notice is shown above them; OnDestroy removes that subscription.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    internal sealed class JuegosMovil : MonoBehaviour
    {
        /// <summary>
        /// One entry per practice game: the id handed to abrirPractica, the card title, its
        /// description and an accent colour used to tint the card and its button.
        /// </summary>
        static readonly (string id, string nombre, string descripcion, Color32 color)[] Practicas =
        {
            ("basquet", "Básquet 3D", "Tiros por gesto, aros estrechos, viento y rachas.", new Color32(255, 191, 128, 255)),
            ("manzanas", "Estelas", "Come manzanas en la arena clásica, en Turbo o entre barreras.", new Color32(152, 233, 149, 255)),
            ("combate", "Duelo de gotitas", "Elige un combate clásico, rápido o táctico.", new Color32(251, 159, 177, 255)),
            ("corriente", "Corriente", "Recoge burbujas en tres corrientes distintas.", new Color32(135, 231, 244, 255)),
            ("rebote", "Rebote de Agua", "Guía el rebote en clásico, zigzag o caza libre.", new Color32(208, 178, 255, 255)),
            ("derribo", "Derribo de bloques", "Tumba torres y pirámides en 20 niveles.", new Color32(255, 191, 149, 255)),
            ("carambola", "Carambola de burbujas", "Usa paredes y topes para alcanzar las burbujas de 20 tableros.", new Color32(112, 230, 209, 255))
        };
        ClienteAula cliente;
        RectTransform practica;
        RectTransform red;
        Button elegirPractica;
        Button elegirRed;
        /// <summary>
        /// Sized from Practicas so that juegos[i] is the button for Practicas[i].
        /// </summary>
        readonly Button[] juegos = new Button[Practicas.Length];
        Text aviso;

        /// <summary>
        /// cliente must be assigned before Construir, which hands it on to the multiplayer panel;
        /// the first ActualizarPermisos call sets the initial lock state without waiting for a
        /// Cambiado event.
        /// </summary>
        internal static void Montar(RectTransform padre, EstiloMovil estilo, ClienteAula cliente, Action<string> abrirPractica, Action<string, string> abrirSala, Action irAClase, bool entrarEnRed)
        {
            var juegos = padre.gameObject.AddComponent<JuegosMovil>();
            juegos.cliente = cliente;
            juegos.Construir(padre, estilo, abrirPractica, abrirSala, irAClase);
            juegos.Mostrar(entrarEnRed);
            cliente.Cambiado += juegos.ActualizarPermisos;
            juegos.ActualizarPermisos();
        }

        void Construir(RectTransform padre, EstiloMovil estilo, Action<string> abrirPractica, Action<string, string> abrirSala, Action irAClase)
        {
            var cabecera = EstiloMovil.Nodo(padre, "Cabecera de Juegos");
            // Anchored to the top edge, spanning from 5 to 126 px down and 16 px in from each
            // side; the panels below start 127 px from the top.
            EstiloMovil.Zona(cabecera, Vector2.up, Vector2.one, new Vector2(16f, -126), new Vector2(-16f, -5));
            EstiloMovil.Columna(cabecera, 7, 0);
            estilo.Texto(cabecera, "Juegos", 38, EstiloMovil.Blanco, true, TextAnchor.MiddleLeft);

            var botones = EstiloMovil.Fila(cabecera, "Modos de Juegos", 8, 54f);
            elegirPractica = estilo.Boton(botones, "Práctica", EstiloMovil.Superficie, EstiloMovil.Blanco, () => Mostrar(false), 53f);
            elegirRed = estilo.Boton(botones, "Multijugador", EstiloMovil.Superficie, EstiloMovil.Blanco, () => Mostrar(true), 53f);

            practica = EstiloMovil.Nodo(padre, "Juegos de práctica");
            red = EstiloMovil.Nodo(padre, "Juegos multijugador");
            EstiloMovil.Zona(practica, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0, -127));
            EstiloMovil.Zona(red, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0, -127));

            var contenido = EstiloMovil.ContenidoDesplazable(practica, "Elegir un juego");
            aviso = estilo.Texto(contenido, "", 22, EstiloMovil.Amarillo, false, TextAnchor.MiddleLeft);
            for (var i = 0; i < Practicas.Length; i++)
            {
                var juego = Practicas[i];
                var tarjeta = estilo.Tarjeta(contenido, juego.nombre, Color.Lerp(EstiloMovil.Superficie, juego.color, .1f), 18, 6);
                // juego is declared inside the loop body, so each lambda captures its own entry
                // and opens its own id rather than the last one.
                juegos[i] = estilo.Boton(tarjeta, juego.nombre, Color.Lerp(EstiloMovil.Elevado, juego.color, .14f), juego.color, () => abrirPractica(juego.id), 52f);
                estilo.Texto(tarjeta, juego.descripcion, 20, EstiloMovil.Muted, false, TextAnchor.MiddleLeft);
            }
            RetosCodigoMovil.Montar(red, estilo, cliente, abrirSala, irAClase);
        }

        void Mostrar(bool enRed)
        {
            practica.gameObject.SetActive(!enRed);
            red.gameObject.SetActive(enRed);
            Marcar(elegirPractica, !enRed);
            Marcar(elegirRed, enRed);
        }

        internal static void Marcar(Button boton, bool seleccionado)
        {
            boton.image.color = seleccionado ? EstiloMovil.Primario : EstiloMovil.Superficie;
            boton.GetComponentInChildren<Text>().color = seleccionado ? EstiloMovil.Fondo : EstiloMovil.Blanco;
        }

        void ActualizarPermisos()
        {
            // A null notice means games are allowed; any non-null string, even an empty one,
            // disables every practice button and shows the warning line. The mode tabs stay usable
            // either way.
            var bloqueo = cliente.AvisoBloqueoJuegos;
            var permitido = bloqueo == null;
            foreach (var juego in juegos)
                juego.interactable = permitido;
            aviso.text = bloqueo ?? "";
            aviso.gameObject.SetActive(!permitido);
        }

        void OnDestroy()
        {
            // Unsubscribing keeps Cambiado from calling into this component after it is destroyed.
            if (cliente != null)
                cliente.Cambiado -= ActualizarPermisos;
        }
    }
}
