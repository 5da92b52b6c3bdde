/*
 * Builds a coin shop for a classroom character inside an existing panel and keeps it in step with
 * the client's shared state. Montar builds the layout once, subscribes Actualizar to the client's
 * change event and calls it. Each later change then refreshes the coin balance, status message,
 * collection summary and filter buttons. It rebuilds the item cards only when a text signature of
 * the visible data changes, and refreshes the try-on overlay. Buy, equip and colour actions run
 * through Enviar, which marks a change as pending so the next refresh can report the client's
 * message once the client is no longer busy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    /// <summary>Tienda portátil y su vista previa, conectadas a la misma máquina de estado.</summary>
    internal sealed class TiendaMovil : MonoBehaviour
    {
        /// <summary>
        /// Category keys, indexed by categoria. The first six line up with Titulos for the filter
        /// buttons; index 6, "armario", has its own "Mi armario" button built in Construir.
        /// </summary>
        private static readonly string[] Categorias = { "todo", "basicos", "color", "capa", "lentes", "bigote", "armario" };

        /// <summary>
        /// Labels for filter buttons 0 to 5, matched to Categorias by index, so "Especiales"
        /// selects the "color" category.
        /// </summary>
        private static readonly string[] Titulos =
        {
            "Todo", "Básicos", "Especiales", "Capas", "Lentes", "Bigotes"
        };

        /// <summary>
        /// Coral, Menta, Noche and Hielo are blended with Color.Lerp for panel backgrounds, filter
        /// highlights and preview stages; Coral only tints cape thumbnails.
        /// </summary>
        private static readonly Color Coral = new Color32(255, 107, 107, 255);
        private static readonly Color Menta = new Color32(78, 205, 196, 255);
        private static readonly Color Noche = new Color32(26, 26, 46, 255);
        private static readonly Color Hielo = new Color32(247, 255, 247, 255);

        /// <summary>
        /// Source of state, flags and actions; Montar subscribes to its Cambiado event and
        /// OnDestroy removes that subscription.
        /// </summary>
        private ClienteAula cliente;
        private EstiloMovil estilo;
        private Sprite gota;
        private VistaGotita mascota;
        private VistaGotita vistaPrueba;
        private Text saldo;
        private Text mensaje;
        private Text renovacion;
        private Text totalArticulos;
        private Text nombrePrueba;
        private Text descripcionPrueba;
        private Text accionPruebaTexto;
        private RectTransform listado;
        private RectTransform panelPrueba;
        private RectTransform filaCatalogo;
        private Button accionPrueba;
        /// <summary>
        /// Item shown in the try-on overlay; null means the overlay is closed, and
        /// ActualizarVistaPrueba then does nothing.
        /// </summary>
        private ArticuloTiendaAula articuloPrueba;
        /// <summary>
        /// Action behind the overlay's main button, reset on each overlay refresh and cleared on
        /// close.
        /// </summary>
        private Action confirmarPrueba;
        private ScrollRect scroll;
        /// <summary>
        /// One button per entry in Categorias: slots 0 to 5 are filled by the loop in Construir and
        /// slot 6 is the wardrobe button.
        /// </summary>
        private readonly Button[] filtros = new Button[Categorias.Length];
        /// <summary>
        /// Action buttons on the current cards, each paired with the enabled flag computed when the
        /// card was built, so Actualizar can reapply the busy state without rebuilding.
        /// </summary>
        private readonly List<ValueTuple<Button, bool>> botones = new List<ValueTuple<Button, bool>>();
        private int categoria;
        /// <summary>
        /// When true, the next card rebuild scrolls to the top; it starts true and CambiarCategoria
        /// sets it again.
        /// </summary>
        private bool reiniciaScroll = true;
        /// <summary>
        /// Signature of the data behind the current cards; a card rebuild happens only when Firma
        /// returns something different.
        /// </summary>
        private string firmaLista;
        /// <summary>
        /// Public id of the profile seen on the last refresh, used to notice a change of student.
        /// </summary>
        private string perfilActual;
        /// <summary>
        /// Last message taken from the client after a pending change finished; shown while the shop
        /// is open.
        /// </summary>
        private string resultado;
        /// <summary>
        /// True from Enviar until a refresh sees the client no longer busy; while set, the status
        /// line reads "Guardando cambio…".
        /// </summary>
        private bool pendiente;

        /// <summary>Monta la tienda dentro del panel de pantalla única ya existente.</summary>
        internal static void Montar(RectTransform padre, Sprite gota, EstiloMovil estilo, ClienteAula cliente)
        {
            // Construir must run before the event subscription and the first Actualizar, because
            // Actualizar writes to texts, filters and the scroll view that Construir creates.
            var raiz = EstiloMovil.Nodo(padre, "Tienda del aula");
            EstiloMovil.Llenar(raiz, 0);
            TiendaMovil componente = raiz.gameObject.AddComponent<TiendaMovil>();
            componente.estilo = estilo;
            componente.cliente = cliente;
            componente.gota = gota;
            componente.Construir(raiz, gota);
            cliente.Cambiado += componente.Actualizar;
            componente.Actualizar();
        }

        /// <summary>
        /// Unsubscribes so the client's event stops calling Actualizar on a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (cliente != null) cliente.Cambiado -= Actualizar;
        }

        private void Construir(RectTransform padre, Sprite gota)
        {
            var cabecera = EstiloMovil.Nodo(padre, "Cabecera de tienda");
            EstiloMovil.Zona(cabecera, Vector2.up, Vector2.one, new Vector2(17, -55), new Vector2(-17, -5));
            var titulo = estilo.Texto(cabecera, "Tienda", 31, EstiloMovil.Blanco, true);
            EstiloMovil.Zona(titulo.rectTransform, Vector2.zero, new Vector2(0.5f, 1),
                Vector2.zero, Vector2.zero);
            var bolsa = EstiloMovil.Nodo(cabecera, "Saldo de monedas");
            EstiloMovil.Zona(bolsa, new Vector2(0.55f, 0.08f), new Vector2(1, 0.92f),
                Vector2.zero, Vector2.zero);
            estilo.Placa(bolsa, Color.Lerp(Noche, EstiloMovil.Amarillo, 0.14f), false);
            saldo = estilo.Texto(bolsa, "", 22, EstiloMovil.Amarillo, true, TextAnchor.MiddleCenter);
            EstiloMovil.Llenar(saldo.rectTransform, 6);
            mensaje = estilo.Texto(padre, "", 20, EstiloMovil.Muted);
            EstiloMovil.Zona(mensaje.rectTransform, Vector2.up, Vector2.one,
                new Vector2(17, -106), new Vector2(-17, -55));

            var vitrina = EstiloMovil.Nodo(padre, "Vitrina");
            EstiloMovil.Zona(vitrina, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0, -110));
            // Keeps the ScrollRect so ActualizarArticulos can read and restore its vertical
            // position around a rebuild.
            RectTransform contenido = EstiloMovil.ContenidoDesplazable(vitrina, "Tienda desplazable");
            scroll = contenido.GetComponentInParent<ScrollRect>();
            VerticalLayoutGroup disposicion = contenido.GetComponent<VerticalLayoutGroup>();
            disposicion.padding = new RectOffset(16, 16, 3, 16);
            disposicion.spacing = 13;

            var preview = EstiloMovil.Fila(contenido, "Tu gotita", 18, 178);
            estilo.Placa(preview, Color.Lerp(Noche, Menta, 0.1f), false);
            preview.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset(13, 16, 11, 11);
            var muestra = EstiloMovil.Nodo(preview, "Tu apariencia");
            EstiloMovil.Tamano(muestra, 154, 154, -1);
            // El personaje necesita mucha menos anchura que la vitrina: ocupa la izquierda de su
            // placa y deja la derecha libre para redactar y navegar el inventario.
            mascota = VistaGotita.Montar(Escenario(muestra, Menta), gota);
            var inventario = EstiloMovil.Nodo(preview, "Colección del aula");
            EstiloMovil.Tamano(inventario, -1, -1, 1);
            EstiloMovil.Columna(inventario, 3, 0);
            estilo.Texto(inventario, "Tu gotita", 28, Hielo, true);
            totalArticulos = estilo.Texto(inventario, "", 18, Menta, true);
            renovacion = estilo.Texto(inventario, "", 17, EstiloMovil.Muted);
            // The wardrobe filter sits in the character panel, not the category rows, but shares
            // filtros and CambiarCategoria with them.
            filtros[6] = estilo.Boton(inventario, "Mi armario", EstiloMovil.Superficie,
                EstiloMovil.Muted, () => CambiarCategoria(6), 36f);
            filtros[6].GetComponentInChildren<Text>().fontSize = 18;

            var catalogo = EstiloMovil.Nodo(contenido, "Categorías");
            EstiloMovil.Columna(catalogo, 5, 0);
            RectTransform colores = EstiloMovil.Fila(catalogo, "Colores", 6, 44);
            RectTransform accesorios = EstiloMovil.Fila(catalogo, "Accesorios", 6, 44);
            for (int i = 0; i < Titulos.Length; i++)
            {
                // A per-iteration copy, because a lambda capturing i would share one variable and
                // see its final value.
                int indice = i;
                Button filtro = estilo.Boton(i < 3 ? colores : accesorios, Titulos[i],
                    EstiloMovil.Superficie, EstiloMovil.Muted, () => CambiarCategoria(indice), 44);
                filtro.GetComponentInChildren<Text>().fontSize = 20;
                filtros[i] = filtro;
            }
            // Container for the card rows; ActualizarArticulos empties and refills it.
            listado = EstiloMovil.Nodo(contenido, "Artículos");
            EstiloMovil.Columna(listado, 10, 0);
            // The overlay is built last, so it is the last child of padre and draws over the
            // header and the scroll view.
            ConstruirVistaPrueba(padre);
        }

        private void ConstruirVistaPrueba(RectTransform padre)
        {
            // Vista temporal sobre la misma tienda. Se cierra al conservar el atuendo actual con el
            // botón “Cerrar”; así comprar o equipar nunca necesita otra capa del menú.
            panelPrueba = EstiloMovil.Nodo(padre, "Probar artículo");
            EstiloMovil.Llenar(panelPrueba, 0);
            // The dark, nearly opaque backdrop covers the whole shop; as an Image it also receives
            // pointer input, so taps do not reach the cards underneath.
            Image cortina = panelPrueba.gameObject.AddComponent<Image>();
            cortina.color = new Color(0.015f, 0.025f, 0.06f, 0.91f);
            RectTransform tarjeta = EstiloMovil.Nodo(panelPrueba, "Vista previa");
            EstiloMovil.Zona(tarjeta, new Vector2(0.06f, 0.15f), new Vector2(0.94f, 0.85f),
                Vector2.zero, Vector2.zero);
            estilo.Placa(tarjeta, Noche, true);
            nombrePrueba = estilo.Texto(tarjeta, "", 34, Hielo, true, TextAnchor.MiddleCenter);
            EstiloMovil.Zona(nombrePrueba.rectTransform, new Vector2(0, 0.82f), Vector2.one,
                new Vector2(16, 0), new Vector2(-16, -10));
            RectTransform muestra = EstiloMovil.Nodo(tarjeta, "Gotita con el artículo");
            EstiloMovil.Zona(muestra, new Vector2(0.05f, 0.26f), new Vector2(0.95f, 0.82f),
                Vector2.zero, Vector2.zero);
            vistaPrueba = VistaGotita.Montar(Escenario(muestra, Menta), gota);
            descripcionPrueba = estilo.Texto(tarjeta, "", 21, EstiloMovil.Muted, false, TextAnchor.MiddleCenter);
            EstiloMovil.Zona(descripcionPrueba.rectTransform, new Vector2(0, 0.12f), new Vector2(1, 0.26f),
                new Vector2(16, 0), new Vector2(-16, 0));
            RectTransform acciones = EstiloMovil.Fila(tarjeta, "Acciones de la vista previa", 8, -1);
            EstiloMovil.Zona(acciones, Vector2.zero, new Vector2(1, 0.12f), new Vector2(14, 0), new Vector2(-14, 0));
            estilo.Boton(acciones, "Cerrar", EstiloMovil.Superficie, EstiloMovil.Blanco, CerrarVistaPrueba, 46);
            // The main button sends confirmarPrueba through Enviar, so it gets the same block,
            // busy and pending handling as the card buttons.
            accionPrueba = estilo.Boton(acciones, "Comprar", Menta, Noche, () =>
            {
                if (confirmarPrueba != null) Enviar(confirmarPrueba);
            }, 46);
            accionPruebaTexto = accionPrueba.GetComponentInChildren<Text>();
            // The overlay starts hidden and AbrirVistaPrueba shows it.
            panelPrueba.gameObject.SetActive(false);
        }

        private void AbrirVistaPrueba(ArticuloTiendaAula item)
        {
            // Previews cannot open while a classroom block notice is active.
            if (cliente.AvisoBloqueoAula != null) return;
            articuloPrueba = item;
            panelPrueba.gameObject.SetActive(true);
            // Fills the overlay at once from the current state, taking abierta from the shop
            // policy flag.
            ActualizarVistaPrueba(cliente.Estado, true, cliente.Estado.politica.tienda);
        }

        private void CerrarVistaPrueba()
        {
            // Clearing both fields means later refreshes skip the overlay and its button has no
            // action.
            articuloPrueba = null;
            confirmarPrueba = null;
            panelPrueba.gameObject.SetActive(false);
        }

        private void ActualizarVistaPrueba(EstadoAula estado, bool habilitado, bool abierta)
        {
            // Nothing to refresh while the overlay is closed.
            if (articuloPrueba == null) return;
            if (!habilitado)
            {
                CerrarVistaPrueba();
                return;
            }
            // El servidor es autoritativo: si el profesor retiró el artículo, la vista temporal
            // desaparece con el siguiente estado en vez de ocultar el cambio.
            ArticuloTiendaAula item = articuloPrueba;
            // Replaces the held item with the catalogue entry that has the same id, so price, name
            // and ownership follow the latest state. A base colour (type "color" whose id does not
            // start with "color_") comes from colores_disponibles and is not in the catalogue, so
            // it is kept; any other item no longer in the catalogue closes the overlay.
            if (estado?.perfil != null)
            {
                ArticuloTiendaAula actualizado = null;
                if (estado.catalogo != null)
                    foreach (ArticuloTiendaAula candidato in estado.catalogo)
                        if (candidato?.id == item.id) { actualizado = candidato; break; }
                bool colorIncluido = item.tipo == "color" && !item.id.StartsWith("color_", StringComparison.Ordinal);
                if (actualizado == null && !colorIncluido) { CerrarVistaPrueba(); return; }
                item = actualizado ?? item;
            }
            // Item1 is the status text, Item2 the button label, Item3 whether it is enabled and
            // Item4 the action.
            ValueTuple<string, string, bool, Action> opciones = OpcionesArticulo(estado?.perfil, item, habilitado, abierta);
            nombrePrueba.text = item.nombre;
            descripcionPrueba.text = string.IsNullOrEmpty(item.descripcion) ? opciones.Item1 :
                item.descripcion + "\n" + opciones.Item1;
            vistaPrueba.Mostrar(estado, item);
            confirmarPrueba = opciones.Item4;
            accionPrueba.gameObject.SetActive(opciones.Item4 != null);
            accionPruebaTexto.text = opciones.Item2;
            // The button is enabled only when the options allow it and the client is not busy, the
            // same rule Actualizar applies to card buttons.
            accionPrueba.interactable = opciones.Item3 && !cliente.Ocupado;
        }

        private void CambiarCategoria(int indice)
        {
            // Choosing the current category again, or any category while blocked, changes nothing.
            if (categoria == indice || cliente.AvisoBloqueoAula != null) return;
            categoria = indice;
            // A new category starts at the top of the list instead of keeping the old scroll
            // offset.
            reiniciaScroll = true;
            Actualizar();
        }

        private void Actualizar()
        {
            // A block notice makes the state null, so the rest of the refresh draws the shop as
            // disabled.
            EstadoAula estado = cliente.AvisoBloqueoAula == null ? cliente.Estado : null;
            PerfilAula perfil = estado?.perfil;
            // The first refresh after a pending change finishes takes the client's message as the
            // result to show.
            if (pendiente && !cliente.Ocupado)
            {
                pendiente = false;
                resultado = cliente.Mensaje;
            }
            // A new non-null profile clears the previous result; losing the profile keeps it.
            if (perfil?.id_publico != perfilActual)
            {
                perfilActual = perfil?.id_publico;
                if (perfilActual != null) resultado = null;
            }
            bool habilitado = perfil != null;
            // The shop counts as open only with a profile and the policy's tienda flag.
            bool abierta = habilitado && estado.politica.tienda;
            saldo.text = habilitado ? EstiloMovil.Monedas(perfil.SaldoMonedas) : "— monedas";
            mascota.Mostrar(estado, null);
            mensaje.color = habilitado ? EstiloMovil.Muted : EstiloMovil.Amarillo;
            // Message priority: pending change, then missing access (the block notice or a
            // default), then closed shop, then the last result or the welcome text.
            if (pendiente) mensaje.text = "Guardando cambio…";
            else if (!habilitado) mensaje.text = cliente.AvisoBloqueoAula ?? "La tienda requiere acceso al aula.";
            else if (!abierta) mensaje.text = "La tienda está cerrada. Puedes elegir colores básicos.";
            else mensaje.text = resultado ?? "Compra atuendos con las monedas de los retos o las que te dé el profesor.";
            MostrarColeccion(estado);

            // Every filter, wardrobe included, is disabled without a profile; the selected one
            // gets a Menta background with Noche text, the rest Noche with muted text.
            for (int i = 0; i < filtros.Length; i++)
            {
                filtros[i].interactable = habilitado;
                filtros[i].image.color = i == categoria ? Menta : Noche;
                filtros[i].GetComponentInChildren<Text>(true).color = i == categoria ? Noche : EstiloMovil.Muted;
            }

            // Cualquier cambio visible de saldo, colores o estado de compra reconstruye las tarjetas;
            // en cambio el balanceo de la mascota no depende de esta firma y no pierde fotogramas.
            string firma = Firma(estado, habilitado, abierta);
            // Equal signatures leave the cards and their scroll position untouched.
            if (firma != firmaLista)
            {
                firmaLista = firma;
                ActualizarArticulos(estado, habilitado, abierta);
            }
            // Busy state is not part of the signature, so card buttons are re-enabled or disabled
            // on every refresh.
            foreach (ValueTuple<Button, bool> boton in botones)
                boton.Item1.interactable = boton.Item2 && !cliente.Ocupado;
            // The overlay is refreshed after the cards so it sees the same estado, habilitado and
            // abierta values.
            ActualizarVistaPrueba(estado, habilitado, abierta);
        }

        private void MostrarColeccion(EstadoAula estado)
        {
            // Counts only non-null items marked disponible, so the total matches what the cards
            // can sell; with zero the line is left empty.
            ColeccionTiendaAula coleccion = estado?.tienda;
            // El servidor entrega el catálogo ya seleccionado por rotación semanal o por
            // temporada. Contamos lo que realmente llega para no prometer un total distinto del de
            // las tarjetas.
            int disponibles = 0;
            if (estado?.catalogo != null)
                foreach (ArticuloTiendaAula item in estado.catalogo)
                    if (item != null && item.disponible) disponibles++;
            totalArticulos.text = disponibles > 0 ? string.Format("{0} artículos en la tienda", disponibles) : "";
            // Only a positive renueva_en below this bound is converted, keeping
            // FromUnixTimeSeconds inside its supported range; any other value shows a hint, or
            // nothing without a profile.
            if (coleccion != null && coleccion.renueva_en > 0 && coleccion.renueva_en < 253402214400)
            {
                DateTimeOffset cambio = DateTimeOffset.FromUnixTimeSeconds(coleccion.renueva_en).ToLocalTime();
                renovacion.text = string.Format("Las ediciones semanales cambian el {0:dd/MM}.", cambio);
            }
            else renovacion.text = estado?.perfil == null ? "" : "Prueba artículos antes de comprar.";
        }

        /// <summary>
        /// Joins with '|' every value that changes what the cards show: category, access flags,
        /// balance, level, colour and equipped slot, then each listed colour or item. It uses the
        /// same Basico and Coincide filters as ActualizarArticulos so the signature covers exactly
        /// the cards that would be built.
        /// </summary>
        private string Firma(EstadoAula estado, bool habilitado, bool abierta)
        {
            System.Text.StringBuilder firma = new System.Text.StringBuilder(512);
            PerfilAula perfil = estado?.perfil;
            firma.Append(categoria).Append('|').Append(habilitado).Append('|').Append(abierta);
            // Without a profile the cards are a single notice, so the category and flags are
            // enough.
            if (perfil == null) return firma.ToString();
            string tipo = Categorias[categoria];
            firma.Append('|').Append(perfil.SaldoMonedas).Append('|').Append(perfil.nivel)
                .Append('|').Append(perfil.color_id).Append('|').Append(perfil.equipado?.De(tipo));
            // For "basicos" the cards come from colores_disponibles, so their fields are joined
            // instead of the catalogue's.
            if (tipo == "basicos" && estado.colores_disponibles != null)
            {
                foreach (ColorAula color in estado.colores_disponibles)
                    if (Basico(color)) firma.Append('|').Append(color.id).Append('|').Append(color.nombre)
                        .Append('|').Append(color.color).Append('|').Append(color.efecto);
            }
            else if (estado.catalogo != null)
            {
                // For each catalogue item, ownership and whether it fills its equipped slot are
                // included, so buying or equipping changes the signature even when the price stays
                // the same.
                foreach (ArticuloTiendaAula item in estado.catalogo)
                    if (Coincide(item, tipo, perfil))
                        firma.Append('|').Append(item.id).Append('|').Append(item.precio).Append('|')
                            .Append(item.color).Append('|').Append(item.acento).Append('|')
                            .Append(item.forro).Append('|').Append(item.estilo).Append('|').Append(item.patron)
                            .Append('|').Append(item.efecto).Append('|').Append(item.nombre).Append('|')
                            .Append(item.nivel_minimo).Append('|').Append(item.disponible).Append('|')
                            .Append(item.fuera_temporada)
                            .Append('|').Append(Adquirido(perfil, item))
                            .Append('|').Append(perfil.equipado?.De(item.tipo) == item.id);
            }
            return firma.ToString();
        }

        private void ActualizarArticulos(EstadoAula estado, bool habilitado, bool abierta)
        {
            // The layout position is read before clearing; 1 is the top of a vertical ScrollRect.
            string tipo = Categorias[categoria];
            // Las vistas previas no reposicionan la ventana de la tienda.
            float posicion = reiniciaScroll ? 1 : scroll.verticalNormalizedPosition;
            reiniciaScroll = false;
            // Destroy difiere la eliminación hasta el final del fotograma. Desligar y ocultar cada
            // tarjeta antes del LayoutRebuilder impide que una cuadrícula vieja comparta celdas con
            // la categoría nueva; la destrucción diferida solo retira objetos ya inalcanzables.
            for (int i = listado.childCount - 1; i >= 0; i--)
            {
                GameObject hijo = listado.GetChild(i).gameObject;
                hijo.SetActive(false);
                hijo.transform.SetParent(null, false);
                Destroy(hijo);
            }
            // The old buttons are being destroyed, so their entries go too; filaCatalogo is reset
            // so the first card starts a new row.
            botones.Clear();
            filaCatalogo = null;
            PerfilAula perfil = estado?.perfil;
            if (perfil == null)
                estilo.Texto(listado, "Entra a tu clase para ver esta sección.", 21, EstiloMovil.Muted);
            else if (tipo == "basicos" && estado.colores_disponibles != null)
            {
                // Base colours become temporary items of type "color"; because Basico keeps only
                // ids without the "color_" prefix, OpcionesArticulo treats them all as included.
                foreach (ColorAula color in estado.colores_disponibles)
                    if (Basico(color)) MostrarArticulo(perfil, new ArticuloTiendaAula
                    {
                        id = color.id, tipo = "color", nombre = color.nombre,
                        color = color.color, efecto = color.efecto
                    }, habilitado, abierta);
            }
            else if (estado.catalogo != null)
                foreach (ArticuloTiendaAula item in estado.catalogo)
                    if (Coincide(item, tipo, perfil)) MostrarArticulo(perfil, item, habilitado, abierta);
            // With a profile but no cards, a notice replaces the grid. Otherwise, if the last row
            // holds only one card, a flexible spacer fills the second cell so that card keeps half
            // the width.
            if (perfil != null && filaCatalogo == null)
                estilo.Texto(listado, tipo == "armario" ? "Aquí aparecerán tus compras." :
                    "No hay artículos disponibles en esta categoría.", 21, EstiloMovil.Muted);
            else if (filaCatalogo != null && filaCatalogo.childCount == 1)
                EstiloMovil.Tamano(EstiloMovil.Nodo(filaCatalogo, "Espacio de vitrina"), -1, -1, 1);
            // The layout must be rebuilt before the saved position is set, so the position applies
            // to the new content height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(scroll.content);
            scroll.verticalNormalizedPosition = posicion;
        }

        /// <summary>
        /// Decides for one item the status text, button label, enabled flag and action from profile
        /// ownership, equipped state, level, balance and shop flags. Cards and the overlay both use
        /// it, so they always offer the same action.
        /// </summary>
        private ValueTuple<string, string, bool, Action> OpcionesArticulo(
            PerfilAula perfil, ArticuloTiendaAula item, bool habilitado, bool abierta)
        {
            bool color = item.tipo == "color";
            bool adquirido = Adquirido(perfil, item);
            bool usado = item.id == (color ? perfil.color_id : perfil.equipado?.De(item.tipo));
            // An included colour is free and ignores whether the shop is open: "Usar" picks it,
            // and it is disabled only when it is already in use or there is no access.
            if (color && !item.id.StartsWith("color_", StringComparison.Ordinal))
                return new ValueTuple<string, string, bool, Action>(
                    "Incluido", usado ? "En uso" : "Usar", habilitado && !usado, () => cliente.ElegirColor(item.id));
            bool nivelCubierto = perfil.nivel >= item.nivel_minimo;
            // Example: price 30 with a balance of 25 gives falta 5, shown as " · Te faltan " plus
            // 5 coins; falta 1 uses the singular wording.
            int falta = item.precio - perfil.SaldoMonedas;
            string precio = usado ? "En uso" : adquirido ?
                (item.fuera_temporada ? "Colección anterior" : "En tu armario") :
                EstiloMovil.Monedas(item.precio) +
                (nivelCubierto ? "" : string.Format(" · Nivel {0}", item.nivel_minimo));
            if (!adquirido && abierta && item.disponible && nivelCubierto && falta > 0)
                precio += falta == 1 ? " · Te falta 1 moneda" : " · Te faltan " + EstiloMovil.Monedas(falta);
            // For an item in use, the action sets the colour back to "agua" or empties the
            // accessory slot; it is enabled only while the shop is open.
            if (usado) return new ValueTuple<string, string, bool, Action>(
                precio, "Guardar", abierta, () =>
                {
                    if (color) cliente.ElegirColor("agua");
                    else cliente.EquiparAccesorio(item.tipo, "");
                });
            // An owned item that is not in use can be equipped only while the shop is open.
            if (adquirido) return new ValueTuple<string, string, bool, Action>(precio, "Equipar", abierta, () =>
            {
                if (color) cliente.ElegirColor(item.id);
                else cliente.EquiparAccesorio(item.tipo, item.id);
            });
            // A purchase needs the shop open, the item available, the level met and falta at or
            // below 0; for example a price of 20 with a balance of 20 gives 0, so it is allowed.
            return new ValueTuple<string, string, bool, Action>(
                precio,
                "Comprar",
                abierta && item.disponible && nivelCubierto && falta <= 0,
                () => cliente.ComprarArticulo(item.id));
        }

        private void MostrarArticulo(PerfilAula perfil, ArticuloTiendaAula item, bool habilitado, bool abierta)
        {
            var opciones = OpcionesArticulo(perfil, item, habilitado, abierta);
            // El catálogo se reparte en filas de dos tarjetas dentro de la vitrina, mientras el
            // scroll vertical sigue reservado a la página.
            if (filaCatalogo == null || filaCatalogo.childCount == 2)
            {
                // A new row starts when there is none or the current one already holds two cards.
                filaCatalogo = EstiloMovil.Fila(listado, "Vitrina de artículos", 10, 262);
                filaCatalogo.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;
            }
            RectTransform card = estilo.Tarjeta(filaCatalogo, item.nombre ?? "Artículo", Noche, 9, 4);
            // Zero minimum and preferred width leave only the flexible share, so both cards in a
            // row get equal widths whatever their text.
            LayoutElement ancho = EstiloMovil.Tamano(card, 262, -1, 1);
            ancho.minWidth = ancho.preferredWidth = 0;
            var muestra = EstiloMovil.Nodo(card, "Miniatura");
            EstiloMovil.Tamano(muestra, 120, -1, -1);
            MontarMiniatura(muestra, item);
            estilo.Texto(card, item.nombre ?? "Artículo", 21, Hielo, true);
            bool colorIncluido = item.tipo == "color" && !item.id.StartsWith("color_", StringComparison.Ordinal);
            // Included or owned items show their status in Menta; prices and other states use
            // yellow.
            estilo.Texto(card, opciones.Item1, 17, colorIncluido || Adquirido(perfil, item) ? Menta : EstiloMovil.Amarillo);
            RectTransform acciones = EstiloMovil.Fila(card, "Acciones", 6, 42);
            // "Probar" captures this card's item and opens the overlay with it.
            Text previa = estilo.Boton(acciones, "Probar", EstiloMovil.Elevado, Hielo,
                () => AbrirVistaPrueba(item), 42).GetComponentInChildren<Text>(true);
            previa.fontSize = 17;
            // An action button is added only when an action exists, and it is registered in
            // botones so busy-state refreshes can reach it.
            if (opciones.Item4 != null)
            {
                Button boton = estilo.Boton(acciones, opciones.Item2, Menta, Noche, () => Enviar(opciones.Item4), 42);
                boton.GetComponentInChildren<Text>(true).fontSize = 17;
                botones.Add(new ValueTuple<Button, bool>(boton, opciones.Item3));
            }
        }

        /// <summary>
        /// Builds a card thumbnail. The stage colour depends on the item type and blends 48% toward
        /// the item's own colour when item.color parses as an HTML colour string.
        /// </summary>
        private void MontarMiniatura(RectTransform muestra, ArticuloTiendaAula item)
        {
            Color refuerzo;
            switch (item.tipo)
            {
                case "capa": refuerzo = Coral; break;
                case "lentes": refuerzo = EstiloMovil.Amarillo; break;
                case "bigote": refuerzo = EstiloMovil.Acento; break;
                default: refuerzo = Menta; break;
            }
            bool tintado = ColorUtility.TryParseHtmlString(item.color ?? "", out Color tinte);
            // Cada placa conserva su propia paleta de refuerzo. Si un artículo trae color propio,
            // el fondo se mezcla con ese pigmento.
            RectTransform contenedor = Escenario(muestra, tintado ? Color.Lerp(refuerzo, tinte, 0.48f) : refuerzo);
            switch (item.tipo)
            {
                // Capes, glasses and moustaches are drawn as a piece alone, not on a full
                // character.
                case "capa":
                case "lentes":
                case "bigote":
                    // Los accesorios se presentan como pieza sola, sin una gotita completa debajo.
                    VistaGotita.CapaGrafica(contenedor, "Pieza de catálogo").PresentarPieza(item);
                    break;
                // Colours and any other type get a full character wearing the item, with no state
                // passed in.
                default:
                    VistaGotita vitrina = VistaGotita.Montar(contenedor, gota);
                    vitrina.Mostrar(null, item);
                    break;
            }
        }

        /// <summary>
        /// Draws a backdrop at 30% of the tone over Noche and a pedestal at 49% in its lower
        /// middle, then returns a container with an 8-unit inset where the art goes.
        /// </summary>
        private RectTransform Escenario(RectTransform muestra, Color tono)
        {
            estilo.Placa(muestra, Color.Lerp(Noche, tono, 0.3f), false);
            var pedestal = EstiloMovil.Nodo(muestra, "Pedestal de la vitrina");
            EstiloMovil.Zona(pedestal, new Vector2(0.16f, 0.12f), new Vector2(0.84f, 0.34f),
                Vector2.zero, Vector2.zero);
            estilo.Placa(pedestal, Color.Lerp(Noche, tono, 0.49f), false);
            RectTransform contenedor = EstiloMovil.Nodo(muestra, "Arte de la vitrina");
            EstiloMovil.Llenar(contenedor, 8);
            return contenedor;
        }

        /// <summary>
        /// Runs a shop action unless the client is blocked or busy. If the action leaves the client
        /// not busy and pendiente is still set, the change is treated as finished at once: the flag
        /// is cleared and the view is refreshed.
        /// </summary>
        private void Enviar(Action accion)
        {
            if (cliente.AvisoBloqueoAula != null || cliente.Ocupado) return;
            pendiente = true;
            accion();
            if (!cliente.Ocupado && pendiente) { pendiente = false; Actualizar(); }
        }

        /// <summary>
        /// Base colours are those with a non-empty id that does not start with "color_"; they are
        /// listed in "basicos".
        /// </summary>
        private static bool Basico(ColorAula color) => !string.IsNullOrEmpty(color?.id) && !color.id.StartsWith("color_", StringComparison.Ordinal);

        private static bool Coincide(ArticuloTiendaAula item, string filtro, PerfilAula perfil) =>
            !string.IsNullOrEmpty(item?.id) && (item.tipo == filtro || filtro == "todo" ||
            (filtro == "armario" && perfil != null && Adquirido(perfil, item)));

        /// <summary>
        /// Ownership comes from the item's own flag or from its id appearing in the profile's
        /// purchase list.
        /// </summary>
        private static bool Adquirido(PerfilAula perfil, ArticuloTiendaAula item) =>
            item.adquirido || (perfil.comprados != null && Array.IndexOf(perfil.comprados, item.id) >= 0);
    }
}
