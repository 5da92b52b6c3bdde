/*
 * Builds and runs a Unity mobile screen for one of two two-player games: a turn-based combat duel
 * between gotitas, or a race steered by directions on a board. Either game is played in practice
 * mode against a local engine or in class mode through ClienteAula. Montar creates the component,
 * builds every widget once and then hooks Refrescar to the client's change events. From then on
 * Refrescar chooses between the room panel (sala) and the game panel (juego) and repaints it.
 * Button, board and keyboard input all go through Mover, which checks PuedeMover and then calls
 * either the practice engine or the client. In class mode LeerSalas must run before repainting so
 * that partida reflects the latest polled state.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TaldaLia
{
    internal sealed class DuelosMovil:MonoBehaviour
    {
        /// <summary>
        /// Value stored in tipo. It is also compared with each PartidaAula.tipo and looked up in
        /// Estado.juegos_red, so it must equal the game type string that the class state uses.
        /// </summary>
        private const string TipoCombate="combate";
        private const string TipoCarrera="manzanas";
        private static readonly Color Coral=new Color32(255,177,135,255);
        private MotorEstelasLocal practicaEstelas;
        private MotorCombateLocal practicaCombate;
        private Button[] acciones;
        private ClienteAula cliente;
        private EstiloMovil estilo;
        private TableroEstelas tablero;
        private ArenaCombateMovil arena;
        /// <summary>
        /// juego holds the match view and sala holds the room card, and Refrescar shows exactly one
        /// of the two. The other nodes are regions inside juego that AjustarDisposicion places.
        /// </summary>
        private RectTransform juego,sala,modos,nombres,soporte,mandos,pie,variantes;
        private SelectorGotitasMovil selectorSala;
        private RectTransform seleccionCampeon;
        private Text estadoSeleccion;
        private Button[] campeones;
        /// <summary>
        /// Starts true, so combat practice opens on the champion selection overlay; while it is
        /// true Duelo returns null in combat practice.
        /// </summary>
        private bool eligiendoCampeon=true;
        private TipoGotita gotaSala=TipoGotita.Marea;
        private VarianteCombate varianteCombate=VarianteCombate.Clasico;
        private Text detalleGotaSala;
        /// <summary>
        /// Six slots, one per combat button built in CrearMandos, so RotularMando can rewrite a
        /// button's two-line label by index.
        /// </summary>
        private readonly Text[] rotulosMando=new Text[6];
        /// <summary>
        /// Three slots, matching the three variant names built in CrearJuego for either game.
        /// </summary>
        private readonly Button[] opcionesVariante=new Button[3];
        /// <summary>
        /// Number of combat buttons currently laid out. It starts at 0, so the first
        /// DistribuirMandosCombate call always lays them out.
        /// </summary>
        private int cantidadMandos;
        /// <summary>
        /// Together with the two flags below, this caches the inputs of the last layout so
        /// AjustarDisposicion can skip identical passes.
        /// </summary>
        private Vector2 espacioDispuesto;
        private bool ultimaDisposicionClase,ultimaSeleccion;
        private Button modoPractica,modoClase,crear,unirse,abierta,cerrarOtra,cerrar,copiar;
        private Text titulo,estado,indicacion,jugador,rival,rotuloCerrar,avisoSala;
        private InputField codigo;
        private bool enClase;
        /// <summary>
        /// Unscaled time at which Update next calls cliente.Actualizar; CambiarModo sets it to the
        /// current time to force an immediate poll.
        /// </summary>
        private float siguienteConsulta;
        /// <summary>
        /// Set by LeerSalas. partida is the class match shown here. disponible is a waiting match
        /// of this type that the user has not joined, with one participant. otraPartida is a live
        /// joined match of the other game type, and it blocks creating or joining.
        /// </summary>
        private PartidaAula partida,disponible,otraPartida;
        /// <summary>
        /// saliendo holds the id of a match being left until the client is no longer busy.
        /// descartada holds a finished match the user dismissed, so LeerSalas skips it. avisoCodigo
        /// holds the join-code error shown in the room card.
        /// </summary>
        private string tipo,saliendo,descartada,avisoCodigo;
        /// <summary>
        /// Id handed to Montar. When it is non-empty the screen starts in class mode, and LeerSalas
        /// picks this match first while it is not finished.
        /// </summary>
        private string partidaInicial;
        private bool EsCombate=>tipo==TipoCombate;
        /// <summary>
        /// The champion overlay exists only in combat practice, before a gotita has been picked.
        /// </summary>
        private bool MostrarSeleccion=>EsCombate&&!enClase&&eligiendoCampeon;
        private string NombreJuego=>EsCombate?"Duelo de gotitas":"Estelas";
        /// <summary>
        /// Live race view from the client, used only in class race mode and only when its match id
        /// equals partida's id; otherwise null, so callers fall back to the polled state.
        /// </summary>
        private VistaCarreraAula VistaEnVivo=>enClase&&!EsCombate&&partida!=null&&cliente.Carrera?.partida?.id==partida.id?cliente.Carrera:null;
        /// <summary>
        /// Chooses between the live race match and the polled partida. The live one wins only if it
        /// exists, is not behind the polled one in estado (a finished polled match beats a live one
        /// that is not finished), and its tic is at least the polled tic, with a missing carrera
        /// counted as -1. Example: polled tic 40 and live tic 38 returns partida. Without a live
        /// view it returns partida, which may be null.
        /// </summary>
        private PartidaAula PartidaVigente
        {
            get
            {
                PartidaAula activa=VistaEnVivo?.partida;
                return activa!=null&&(partida.estado!="terminada"||activa.estado=="terminada")&&(partida.carrera?.tic??-1)<=(activa.carrera?.tic??-1)?activa:partida;
            }
        }
        /// <summary>
        /// Current game state. Combat in class reads partida.combate; combat practice returns null
        /// while choosing a champion, otherwise the engine state. The race reads
        /// PartidaVigente.carrera in class, otherwise the practice engine state.
        /// </summary>
        private DueloAula Duelo
        {
            get
            {
                if(EsCombate)return enClase?partida?.combate:eligiendoCampeon?null:practicaCombate.Estado;
                return enClase?PartidaVigente?.carrera:practicaEstelas.Estado;
            }
        }
        /// <summary>
        /// In class the local side comes from the match, and it is -1 when there is none; in
        /// practice the local player is always side 0.
        /// </summary>
        private int JugadorLocal=>enClase?partida?.jugador_local??-1:0;

        /// <summary>
        /// Only the engine for the chosen game is created and the other stays null, which is why
        /// engine calls elsewhere sit behind EsCombate or mode checks. The widgets must exist
        /// before the subscriptions and the first Refrescar, because Refrescar writes to them.
        /// </summary>
        internal static void Montar(RectTransform padre,Sprite gota,EstiloMovil estilo,ClienteAula cliente,bool combate,string partidaInicial=null)
        {
            RectTransform raiz=EstiloMovil.Nodo(padre,combate?"Combate de TaldaLia":"Estelas de TaldaLia");
            EstiloMovil.Llenar(raiz,20);
            DuelosMovil duelo=raiz.gameObject.AddComponent<DuelosMovil>();
            duelo.tipo=combate?TipoCombate:TipoCarrera;
            duelo.partidaInicial=partidaInicial;
            duelo.enClase=!string.IsNullOrEmpty(partidaInicial);
            if(combate)duelo.practicaCombate=new MotorCombateLocal();
            else duelo.practicaEstelas=new MotorEstelasLocal();
            duelo.cliente=cliente;
            duelo.estilo=estilo;
            duelo.CrearInterfaz(raiz,gota);
            cliente.Cambiado+=duelo.Refrescar;
            // Only the race listens to live race updates; combat repaints on the general Cambiado
            // event alone.
            if(!combate)cliente.CarreraCambiada+=duelo.Refrescar;
            duelo.Refrescar();
        }

        private void OnDestroy()
        {
            // Removes every handler added in Montar and CrearJuego. Removing CarreraCambiada in
            // combat, where it was never added, is a no-op for a C# event.
            if(arena!=null)arena.RondaAnimada-=RefrescarJuego;
            if(cliente!=null)
            {
                cliente.Cambiado-=Refrescar;
                cliente.CarreraCambiada-=Refrescar;
            }
        }

        private void OnDisable()
        {
            // Stops the client's race following whenever the race screen is hidden; combat holds
            // no such stream.
            if(!EsCombate&&cliente!=null)cliente.DetenerCarrera();
        }

        /// <summary>
        /// Resizes re-run the layout; AjustarDisposicion returns early until the widgets exist and
        /// skips sizes it has already laid out.
        /// </summary>
        private void OnRectTransformDimensionsChange()=>AjustarDisposicion();

        private void Update()
        {
            // True for a class race that is active, or that already has race data, and is not
            // being left. While it holds, the client is asked to watch that match every frame.
            bool sigueEnPartida=!EsCombate&&enClase&&(partida?.estado=="activa"||partida?.carrera!=null)&&saliendo==null;
            if(sigueEnPartida)cliente.VigilarCarrera(partida.id);
            // The practice race advances on unscaled time, so Time.timeScale does not affect it,
            // and it repaints only when Avanzar reports a change.
            if(!EsCombate&&!enClase&&JuegosPermitidos()&&practicaEstelas.Avanzar(Time.unscaledDeltaTime))RefrescarJuego();
            if(cliente.Conectado&&Time.unscaledTime>=siguienteConsulta)
            {
                // Poll interval: 3 s while a live race is being watched, 0.65 s in class
                // otherwise, and 2 s in practice. For example, a class combat polls about every
                // 0.65 s.
                siguienteConsulta=Time.unscaledTime+(sigueEnPartida?3f:enClase?0.65f:2f);
                cliente.Actualizar();
            }
            // Keyboard moves need the game panel shown, a legal move according to PuedeMover, and
            // permission from ControlTecladoJuego.
            if(!juego.gameObject.activeSelf||!PuedeMover()||!ControlTecladoJuego.PuedeLeer)return;
            if(EsCombate)
            {
                // Keys 1 to 6 send the same action ids, in the same order, as the six combat
                // buttons; the race takes arrows or WASD. Only one key is handled per frame.
                if(Input.GetKeyDown(KeyCode.Alpha1))Mover("rapido");
                else if(Input.GetKeyDown(KeyCode.Alpha2))Mover("fuerte");
                else if(Input.GetKeyDown(KeyCode.Alpha3))Mover("bloqueo");
                else if(Input.GetKeyDown(KeyCode.Alpha4))Mover("habilidad");
                else if(Input.GetKeyDown(KeyCode.Alpha5))Mover("elemental");
                else if(Input.GetKeyDown(KeyCode.Alpha6))Mover("definitiva");
            }
            else if(Input.GetKeyDown(KeyCode.UpArrow)||Input.GetKeyDown(KeyCode.W))Mover("arriba");
            else if(Input.GetKeyDown(KeyCode.RightArrow)||Input.GetKeyDown(KeyCode.D))Mover("derecha");
            else if(Input.GetKeyDown(KeyCode.DownArrow)||Input.GetKeyDown(KeyCode.S))Mover("abajo");
            else if(Input.GetKeyDown(KeyCode.LeftArrow)||Input.GetKeyDown(KeyCode.A))Mover("izquierda");
        }

        /// <summary>
        /// Builds the title, the two-way mode toggle and both panels, then applies the layout once
        /// at the end, after every region exists.
        /// </summary>
        private void CrearInterfaz(RectTransform raiz,Sprite gota)
        {
            titulo=estilo.Texto(raiz,NombreJuego,31,EstiloMovil.Blanco,true,TextAnchor.MiddleLeft);
            modos=EstiloMovil.Nodo(raiz,"Modos de duelo");
            modoPractica=BotonFijo(modos,"Contra la computadora",0f,0.5f,0f,1f,()=>CambiarModo(false));
            modoClase=BotonFijo(modos,"Duelo en clase",0.5f,1f,0f,1f,()=>CambiarModo(true));
            juego=EstiloMovil.Nodo(raiz,"Partida de "+NombreJuego);
            sala=EstiloMovil.Nodo(raiz,"Sala de "+NombreJuego);
            CrearJuego(gota);
            CrearSala();
            AjustarDisposicion();
        }

        private void CrearJuego(Sprite gota)
        {
            nombres=EstiloMovil.Nodo(juego,"Jugadores");
            estilo.Placa(nombres,EstiloMovil.Elevado,false);
            jugador=Rotulo(nombres,"",23,EstiloMovil.Acento,0f,0.5f,0f,1f);
            rival=Rotulo(nombres,"",23,Coral,0.5f,1f,0f,1f);
            variantes=EstiloMovil.Nodo(juego,"Variantes de práctica");
            // The index of each name is cast to VarianteCombate or VarianteEstelas in
            // CambiarVariante, so the order here must follow those enums.
            string[] nombresVariantes=EsCombate?new[] { "Clásico","Ráfaga","Táctico" }:new[] { "Clásico","Turbo","Barreras" };
            for(int indice=0;indice<nombresVariantes.Length;indice++)
            {
                // Copy of the loop index for the lambda. A C# for-loop variable is shared across
                // iterations, so capturing indice directly would make every button pass 3.
                int seleccionada=indice;
                opcionesVariante[indice]=BotonFijo(variantes,nombresVariantes[indice],
                    indice/3f,(indice+1)/3f,0f,1f,()=>CambiarVariante(seleccionada));
            }
            estado=estilo.Texto(juego,"",22,EstiloMovil.Blanco,true,TextAnchor.MiddleCenter);
            DisposicionJuego.AjustarRotulo(estado,22,14);
            soporte=EstiloMovil.Nodo(juego,"Área del tablero");
            // Combat draws in an arena whose round animation triggers a repaint when it ends. The
            // race board receives Mover, so board input goes through the same checks as the
            // buttons.
            if(EsCombate)
            {
                arena=ArenaCombateMovil.Montar(soporte,gota,estilo);
                arena.RondaAnimada+=RefrescarJuego;
            }
            else tablero=TableroEstelas.Montar(soporte,gota,Mover);
            CrearMandos();
            indicacion=estilo.Texto(juego,"",18,EstiloMovil.Muted,false,TextAnchor.MiddleCenter);
            DisposicionJuego.AjustarRotulo(indicacion,18,14);
            pie=EstiloMovil.Nodo(juego,"Acciones de la partida");
            // Starts at full width; RefrescarJuego narrows it to the left half while the match
            // code and Copiar button are shown.
            cerrar=BotonFijo(pie,"Reiniciar",0f,1f,0f,1f,Cerrar);
            // Cached because the label changes with the mode and the match state in
            // RefrescarJuego.
            rotuloCerrar=cerrar.GetComponentInChildren<Text>();
            copiar=BotonFijo(pie,"Copiar código",0.5f,1f,0f,1f,CopiarCodigo);
            // Built last so it is the last child of juego and draws over the game regions.
            if(EsCombate)CrearSeleccion(gota);
        }

        /// <summary>
        /// One button per TipoGotita.Todas entry, in two columns chosen by index % 2. Indices 0 and
        /// 1 use the upper row at y 0.39, and every later index uses the lower row at y 0.04.
        /// Example: index 3 is column 1, lower row, x from 0.5 to 0.975.
        /// </summary>
        private void CrearSeleccion(Sprite spriteGota)
        {
            seleccionCampeon=EstiloMovil.Nodo(juego,"Selección de campeón");
            estilo.Placa(seleccionCampeon,EstiloMovil.Superficie,false);
            Rotulo(seleccionCampeon,"Elige tu Gotita",36,EstiloMovil.Blanco,0.02f,0.98f,0.84f,0.97f);
            estadoSeleccion=Rotulo(seleccionCampeon,"",20,EstiloMovil.Muted,0.02f,0.98f,0.74f,0.85f);
            campeones=new Button[TipoGotita.Todas.Length];
            for(int indice=0;indice<campeones.Length;indice++)
            {
                TipoGotita gota=TipoGotita.Todas[indice];
                Button opcion=estilo.Boton(seleccionCampeon,gota.Nombre,
                    Color.Lerp(EstiloMovil.Elevado,gota.Color,0.16f),
                    EstiloMovil.Blanco,()=>ElegirCampeon(gota),0f);
                campeones[indice]=opcion;
                int columna=indice%2;
                float fila=indice<2?0.39f:0.04f;
                EstiloMovil.Zona((RectTransform)opcion.transform,new Vector2(0.025f+0.475f*columna,fila),
                    new Vector2(0.5f+0.475f*columna,fila+0.35f),new Vector2(4,4),new Vector2(-4,-4));
                RectTransform imagen=EstiloMovil.Nodo(opcion.transform,"Elemento "+gota.Elemento);
                EstiloMovil.Zona(imagen,new Vector2(0.1f,0.36f),new Vector2(0.9f,0.94f),Vector2.zero,Vector2.zero);
                // Without a sprite the image node stays empty; the name and summary are still
                // shown.
                if(spriteGota!=null)
                {
                    EstiloMovil.Imagen(imagen,spriteGota);
                    imagen.GetComponentInChildren<Image>().color=gota.Color;
                }
                Text nombre=opcion.GetComponentInChildren<Text>();
                nombre.text=gota.Nombre+" · "+gota.Elemento;
                DisposicionJuego.AjustarRotulo(nombre,24,14);
                EstiloMovil.Zona(nombre.rectTransform,new Vector2(0.04f,0.19f),
                    new Vector2(0.96f,0.38f),Vector2.zero,Vector2.zero);
                Rotulo((RectTransform)opcion.transform,gota.Resumen,18,gota.Color,0.035f,0.965f,0.02f,0.19f);
            }
        }

        /// <summary>
        /// Picking only works while the overlay is showing and games are allowed. The arena is
        /// cleared before the practice match starts with the chosen gotita and the current variant,
        /// and the layout is redone because MostrarSeleccion has just changed.
        /// </summary>
        private void ElegirCampeon(TipoGotita gota)
        {
            if(!MostrarSeleccion||!JuegosPermitidos())return;
            arena.Restablecer();
            practicaCombate.Empezar(gota,varianteCombate);
            eligiendoCampeon=false;
            AjustarDisposicion();
            RefrescarJuego();
        }

        private void AjustarDisposicion()
        {
            // OnRectTransformDimensionsChange can fire before CrearJuego finishes, so nothing is
            // laid out until the last regions exist.
            if(pie==null||copiar==null)return;
            Vector2 espacio=((RectTransform)transform).rect.size;
            // Zero-sized rects are skipped, and so are passes where the size, the mode and the
            // overlay state all match the last pass.
            if(espacio.x<=0||espacio.y<=0||
                (espacio==espacioDispuesto&&ultimaDisposicionClase==enClase&&ultimaSeleccion==MostrarSeleccion))
                return;
            espacioDispuesto=espacio;
            ultimaDisposicionClase=enClase;
            ultimaSeleccion=MostrarSeleccion;
            // DisposicionJuego decides from the size whether to use a side layout, in which the
            // controls stack in a right column of width AnchoPanel and the board fills the rest.
            bool lateral=DisposicionJuego.UsarPanelLateral(espacio);
            modoPractica.GetComponentInChildren<Text>().text=lateral?"Computadora":"Contra la computadora";
            // Height kept for the title and mode row: 52 in the side layout and 86 in the stacked
            // layout.
            float reservaSuperior=lateral?52f:86f;
            // The room card is centered and at most 680 wide.
            float anchoSala=Mathf.Min(espacio.x,680f);
            EstiloMovil.Zona(juego,Vector2.zero,Vector2.one,Vector2.zero,new Vector2(0,-reservaSuperior));
            EstiloMovil.Zona(sala,new Vector2(0.5f,0),new Vector2(0.5f,1),new Vector2(-anchoSala/2,0),
                new Vector2(anchoSala/2,-reservaSuperior));
            if(EsCombate)
            {
                // Offsets reach anchoSeleccion on each side, so the overlay is min(width, 784)
                // wide.
                float anchoSeleccion=Mathf.Min(espacio.x/2f,392f);
                EstiloMovil.Zona(seleccionCampeon,new Vector2(0.5f,0),new Vector2(0.5f,1),
                    new Vector2(-anchoSeleccion,0),new Vector2(anchoSeleccion,-52));
            }
            if(lateral)
            {
                EstiloMovil.Zona(titulo.rectTransform,Vector2.up,Vector2.one,new Vector2(5,-45),new Vector2(-434,0));
                EstiloMovil.Zona(modos,Vector2.one,Vector2.one,new Vector2(-426,-44),Vector2.zero);
                float panel=DisposicionJuego.AnchoPanel(espacio.x);
                Vector2 anclaDerecha=new Vector2(1,0.5f);
                EstiloMovil.Zona(soporte,Vector2.zero,Vector2.one,Vector2.zero,new Vector2(-panel-16,0));
                EstiloMovil.Zona(nombres,anclaDerecha,anclaDerecha,new Vector2(-panel,143),new Vector2(0,184));
                EstiloMovil.Zona(variantes,anclaDerecha,anclaDerecha,new Vector2(-panel,188),new Vector2(0,230));
                // Combat replaces the name and variant rows just set with its own offsets; the
                // same happens for estado and indicacion below.
                if(EsCombate)
                {
                    EstiloMovil.Zona(nombres,anclaDerecha,anclaDerecha,new Vector2(-panel,144),new Vector2(0,185));
                    EstiloMovil.Zona(variantes,anclaDerecha,anclaDerecha,new Vector2(-panel,189),new Vector2(0,229));
                }
                EstiloMovil.Zona(estado.rectTransform,anclaDerecha,anclaDerecha,new Vector2(-panel,99),new Vector2(0,139));
                EstiloMovil.Zona(indicacion.rectTransform,anclaDerecha,anclaDerecha,new Vector2(-panel,47),new Vector2(0,95));
                if(EsCombate)
                {
                    EstiloMovil.Zona(estado.rectTransform,anclaDerecha,anclaDerecha,new Vector2(-panel,103),new Vector2(0,141));
                    EstiloMovil.Zona(indicacion.rectTransform,anclaDerecha,anclaDerecha,new Vector2(-panel,51),new Vector2(0,100));
                }
                // Offsets are measured from the right-middle anchor, so the controls and the
                // footer sit below the center of the panel, lower in combat.
                float bajoPanel=EsCombate?-112:-68;
                EstiloMovil.Zona(mandos,anclaDerecha,anclaDerecha,new Vector2(-panel,bajoPanel),new Vector2(0,EsCombate?48:40));
                EstiloMovil.Zona(pie,anclaDerecha,anclaDerecha,new Vector2(-panel,bajoPanel-50),new Vector2(0,bajoPanel-6));
            }
            else
            {
                EstiloMovil.Zona(titulo.rectTransform,Vector2.up,Vector2.one,new Vector2(5,-38),Vector2.zero);
                EstiloMovil.Zona(modos,Vector2.up,Vector2.one,new Vector2(0,-80),new Vector2(0,-39));
                EstiloMovil.Zona(nombres,Vector2.up,Vector2.one,new Vector2(0,-42),Vector2.zero);
                EstiloMovil.Zona(variantes,Vector2.up,Vector2.one,new Vector2(0,-86),new Vector2(0,-43));
                // The variant row is hidden in class by Refrescar, so in class the status text and
                // the board move up by its 46 units.
                float altoVariantes=enClase?0:46;
                float inicioTablero=EsCombate?238:168;
                EstiloMovil.Zona(estado.rectTransform,Vector2.up,Vector2.one,new Vector2(4,-84-altoVariantes),new Vector2(-4,-44-altoVariantes));
                EstiloMovil.Zona(soporte,Vector2.zero,Vector2.one,new Vector2(0,inicioTablero),new Vector2(0,-88-altoVariantes));
                EstiloMovil.Zona(indicacion.rectTransform,Vector2.zero,Vector2.right,new Vector2(4,EsCombate?199:131),new Vector2(-4,inicioTablero-2));
                // The race pad is inset by 10% of the width, capped at 64. For example, a width of
                // 400 gives 40 on each side.
                float margenHorizontal=EsCombate?0:Mathf.Min(64,espacio.x*0.1f);
                EstiloMovil.Zona(mandos,Vector2.zero,Vector2.right,new Vector2(margenHorizontal,48),new Vector2(-margenHorizontal,EsCombate?196:128));
                EstiloMovil.Zona(pie,Vector2.zero,Vector2.right,Vector2.zero,new Vector2(0,44));
            }
            // During champion selection the variant row moves to the top center above the overlay,
            // so the variant can still be changed before picking.
            if(MostrarSeleccion)
            {
                float anchoControl=Mathf.Min(espacio.x/2f,292f);
                EstiloMovil.Zona(variantes,new Vector2(0.5f,1),new Vector2(0.5f,1),
                    new Vector2(-anchoControl,-45),new Vector2(anchoControl,0));
            }
        }

        /// <summary>
        /// Grid for the visible combat buttons. Three buttons form one row of three; other counts
        /// use two columns and count/2 rows. Example with 6: 2 columns and 3 rows; index 4 gets row
        /// (3-1-2)/3 = 0, the bottom, and x 0 to 0.5, while index 0 starts at y 2/3 on the left.
        /// </summary>
        private void DistribuirMandosCombate(int cantidad)
        {
            if(cantidadMandos==cantidad)return;
            cantidadMandos=cantidad;
            int columnas=cantidad==3?3:2;
            int filas=cantidad/columnas;
            for(int indice=0;indice<acciones.Length;indice++)
            {
                acciones[indice].gameObject.SetActive(indice<cantidad);
                if(indice>=cantidad)continue;
                float fila=(filas-1-indice/columnas)/(float)filas;
                Vector2 min=new Vector2(indice%columnas/(float)columnas,fila);
                Vector2 max=min+new Vector2(1f/columnas,1f/filas);
                EstiloMovil.Zona((RectTransform)acciones[indice].transform,min,max,new Vector2(3,3),new Vector2(-3,-3));
            }
        }

        /// <summary>
        /// Combat buttons are created in a fixed order that RefrescarJuego pairs by index with
        /// MotorCombateLocal.Acciones. The race uses a cross-shaped pad: up in the top middle, with
        /// left, down and right along the bottom row.
        /// </summary>
        private void CrearMandos()
        {
            mandos=EstiloMovil.Nodo(juego,"Controles del duelo");
            if(EsCombate)
            {
                acciones=new[] { BotonGolpe("Rápido","rapido",EstiloMovil.Primario,EstiloMovil.Fondo),
                    BotonGolpe("Fuerte","fuerte",Coral,EstiloMovil.Fondo),
                    BotonGolpe("Defender","bloqueo",EstiloMovil.Elevado,EstiloMovil.Blanco),
                    BotonGolpe("Habilidad","habilidad",EstiloMovil.Elevado,EstiloMovil.Fondo),
                    BotonGolpe("Elemental","elemental",EstiloMovil.Elevado,EstiloMovil.Fondo),
                    BotonGolpe("Definitiva","definitiva",EstiloMovil.Elevado,EstiloMovil.Fondo) };
                for(int indice=0;indice<acciones.Length;indice++)
                    rotulosMando[indice]=acciones[indice].GetComponentInChildren<Text>();
            }
            else
            {
                acciones=new[] { BotonFijo(mandos,"↑",1/3f,2/3f,0.5f,1,()=>Mover("arriba")),
                    BotonFijo(mandos,"→",2/3f,1,0,0.5f,()=>Mover("derecha")),
                    BotonFijo(mandos,"↓",1/3f,2/3f,0,0.5f,()=>Mover("abajo")),
                    BotonFijo(mandos,"←",0,1/3f,0,0.5f,()=>Mover("izquierda")) };
            }
            foreach(Button accion in acciones)
            {
                if(!EsCombate)DisposicionJuego.AjustarRotulo(accion.GetComponentInChildren<Text>(),27,14);
                // Turning off UI navigation stops the arrow and WASD keys from also moving focus
                // between buttons while they steer the game.
                accion.navigation=new Navigation{mode=Navigation.Mode.None};
            }
        }

        /// <summary>
        /// The button is first placed over the whole control area; DistribuirMandosCombate gives it
        /// its cell later.
        /// </summary>
        private Button BotonGolpe(string titulo,string movimiento,Color color,Color tinta)
        {
            Button boton=BotonFijo(mandos,titulo,0,1,0,1,()=>Mover(movimiento));
            boton.image.color=color;
            Text rotulo=boton.GetComponentInChildren<Text>();
            rotulo.color=tinta;
            DisposicionJuego.AjustarRotulo(rotulo,21,14);
            return boton;
        }

        /// <summary>
        /// The room card sits in a scrolling area. Combat adds a gotita selector whose callback
        /// stores the choice and repaints the card.
        /// </summary>
        private void CrearSala()
        {
            RectTransform contenido=EstiloMovil.ContenidoDesplazable(sala,"Salas de clase");
            RectTransform panel=estilo.Tarjeta(contenido,"Duelo en clase",EstiloMovil.Superficie,26,12);
            estilo.Texto(panel,"Duelo en clase",31,EstiloMovil.Blanco,true,TextAnchor.MiddleLeft);
            avisoSala=estilo.Texto(panel,"",23,EstiloMovil.Muted,false,TextAnchor.MiddleLeft);
            if(EsCombate)
            {
                RectTransform selector=EstiloMovil.Nodo(panel,"Tu tipo de gotita");
                selector.gameObject.AddComponent<LayoutElement>().preferredHeight=50f;
                selectorSala=new SelectorGotitasMovil(selector,estilo,gota=>
                {
                    gotaSala=gota;
                    RefrescarSala();
                });
                detalleGotaSala=estilo.Texto(panel,"",20,EstiloMovil.Muted,false,TextAnchor.MiddleLeft);
            }

            crear=estilo.Boton(panel,"Crear partida",EstiloMovil.Primario,EstiloMovil.Fondo,CrearPartida,72f);
            abierta=estilo.Boton(panel,"Unirme a partida abierta",EstiloMovil.Elevado,EstiloMovil.Acento,()=>Unirse(disponible?.id),72f);
            codigo=estilo.Entrada(panel,"Código de partida",false);
            codigo.characterLimit=64;
            // Any edit to the code clears the previous join error before the card is repainted.
            codigo.onValueChanged.AddListener(_=>
            {
                avisoCodigo=null;
                RefrescarSala();
            });
            unirse=estilo.Boton(panel,"Unirme con código",EstiloMovil.Elevado,EstiloMovil.Blanco,()=>Unirse(codigo.text.Trim()),72f);
            cerrarOtra=estilo.Boton(panel,"Salir de mi otra partida",EstiloMovil.Elevado,Coral,()=>
            {
                // Leaving the other match is ignored while the client is busy with another
                // request.
                if(otraPartida!=null&&!cliente.Ocupado)cliente.SalirPartida(otraPartida.id);
            },72f);
        }

        /// <summary>
        /// Label whose text shrinks to fit between size 15 and the requested size, inset 10
        /// horizontally and 3 vertically within its anchor fractions.
        /// </summary>
        private Text Rotulo(RectTransform padre,string texto,int tamano,Color color,
            float xMin,float xMax,float yMin,float yMax)
        {
            Text rotulo=estilo.Texto(padre,texto,tamano,color,true,TextAnchor.MiddleCenter);
            rotulo.resizeTextForBestFit=true;
            rotulo.resizeTextMinSize=15;
            rotulo.resizeTextMaxSize=tamano;
            EstiloMovil.Zona(rotulo.rectTransform,new Vector2(xMin,yMin),new Vector2(xMax,yMax),new Vector2(10,3),new Vector2(-10,-3));
            return rotulo;
        }

        /// <summary>
        /// Button anchored by fractions of its parent, with 3 units of gap on each side and a label
        /// that fits between 21 and 14.
        /// </summary>
        private Button BotonFijo(RectTransform padre,string texto,float xMin,float xMax,float yMin,float yMax,Action accion)
        {
            Button boton=estilo.Boton(padre,texto,EstiloMovil.Elevado,EstiloMovil.Blanco,accion,0f);
            Text rotulo=boton.GetComponentInChildren<Text>();
            DisposicionJuego.AjustarRotulo(rotulo,21,14);
            EstiloMovil.Zona(rotulo.rectTransform,Vector2.zero,Vector2.one,new Vector2(6,3),new Vector2(-6,-3));
            EstiloMovil.Zona((RectTransform)boton.transform,new Vector2(xMin,yMin),new Vector2(xMax,yMax),new Vector2(3,3),new Vector2(-3,-3));
            return boton;
        }

        /// <summary>
        /// Switching to the current mode does nothing. Otherwise it clears the arena, stops the
        /// race stream when leaving class, drops any code error and forces an immediate poll. The
        /// layout runs before the repaint, because the variant row and offsets depend on enClase.
        /// </summary>
        private void CambiarModo(bool red)
        {
            if(enClase==red)return;
            enClase=red;
            arena?.Restablecer();
            if(!red&&!EsCombate)cliente.DetenerCarrera();
            avisoCodigo=null;
            siguienteConsulta=Time.unscaledTime;
            AjustarDisposicion();
            Refrescar();
        }

        /// <summary>
        /// Variants apply only in practice. Changing the combat variant sends the user back to
        /// champion selection, since the running match used the old one. The race engine switches
        /// variant in place, and picking the current variant does nothing.
        /// </summary>
        private void CambiarVariante(int indice)
        {
            if(enClase||!JuegosPermitidos())return;
            if(EsCombate)
            {
                VarianteCombate variante=(VarianteCombate)indice;
                if(variante==varianteCombate)return;
                varianteCombate=variante;
                VolverASeleccion();
            }
            else
            {
                VarianteEstelas variante=(VarianteEstelas)indice;
                if(variante==practicaEstelas.Variante)return;
                practicaEstelas.CambiarVariante(variante);
            }
            RefrescarJuego();
        }

        private void VolverASeleccion()
        {
            eligiendoCampeon=true;
            arena.Restablecer();
            AjustarDisposicion();
        }

        /// <summary>
        /// Every condition must hold: no block notice, and a live profile that is not explicitly
        /// disabled (a missing one passes). There must also be a policy with the class active,
        /// games on and not paused, and the user's own profile enabled. Class mode further needs
        /// multiplayer and support for this game type. The live race policy, when present,
        /// overrides the polled one.
        /// </summary>
        private bool JuegosPermitidos()
        {
            VistaCarreraAula vista=VistaEnVivo;
            PoliticaAula politica=vista?.politica??cliente.Estado?.politica;
            return cliente.AvisoBloqueoJuegos==null
                &&vista?.perfil?.habilitado!=false
                &&politica!=null&&politica.aula_activa&&politica.juegos&&!politica.pausa_juegos
                &&cliente.Estado?.perfil?.habilitado==true&&(!enClase||politica.multijugador
                    &&CompatibleConProfesor());
        }

        /// <summary>
        /// Looks for tipo in the list of network games from the class state; a missing list counts
        /// as unsupported.
        /// </summary>
        private bool CompatibleConProfesor()=>cliente.Estado?.juegos_red!=null
            &&Array.IndexOf(cliente.Estado.juegos_red,tipo)>=0;

        /// <summary>
        /// Practice needs only permission and an ongoing phase. Class also needs an active,
        /// unpaused match, an idle client, no pending leave and a local side of 0 or 1. In combat
        /// both ready flags must be present and the local one still unset, which allows one action
        /// per round.
        /// </summary>
        private bool PuedeMover()
        {
            DueloAula duelo=Duelo;
            int jugador=JugadorLocal;
            // Combat also waits until the arena has finished replaying the previous round.
            if(!JuegosPermitidos()||duelo?.fase!="jugando"||(EsCombate&&arena.Reproduciendo))return false;
            if(!enClase)return true;
            PartidaAula actual=PartidaVigente;
            return actual.estado=="activa"&&!actual.pausada
                &&!cliente.Ocupado&&saliendo==null&&jugador>=0&&jugador<2
                &&(!EsCombate||duelo.listos?.Length==2&&!duelo.listos[jugador]);
        }

        private void Mover(string direccion)
        {
            // Combat actions must also pass MotorCombateLocal.PuedeUsar for the local side. In
            // class the move is sent through the client, with the round's turno_id in combat; in
            // practice the screen repaints only when the engine accepts the move.
            if(!PuedeMover()||(EsCombate&&!MotorCombateLocal.PuedeUsar(Duelo as CombateAula,JugadorLocal,direccion)))return;
            if(enClase)
            {
                if(EsCombate)cliente.JugarCombate(partida.id,Duelo.turno_id,direccion);
                else cliente.GirarCarrera(partida.id,direccion);
            }
            else if(EsCombate?practicaCombate.Jugar(direccion):practicaEstelas.Jugar(direccion))Refrescar();
        }

        private void CrearPartida()
        {
            // Creating a match is refused while games are blocked, the client is busy or another
            // match of the other game is open.
            if(!JuegosPermitidos()||cliente.Ocupado||otraPartida!=null)return;
            if(EsCombate)cliente.CrearCombate(gotaSala.Id);
            else cliente.CrearCarrera();
        }

        private void Unirse(string id)
        {
            if(!JuegosPermitidos()||cliente.Ocupado||otraPartida!=null||string.IsNullOrWhiteSpace(id))return;
            // Codes are compared and sent trimmed and in lowercase.
            id=id.Trim().ToLowerInvariant();
            // A code that matches a known match of the other game type shows a notice instead of
            // being sent; unknown codes are still sent to the client.
            foreach(PartidaAula existente in cliente.Estado?.partidas??Array.Empty<PartidaAula>())
            {
                if(existente?.id!=id||existente.tipo==tipo)continue;
                avisoCodigo="Ese código pertenece a otro juego.";
                RefrescarSala();
                return;
            }
            avisoCodigo=null;
            if(EsCombate)cliente.UnirCombate(id,gotaSala.Id);
            else cliente.UnirPartida(id);
        }

        /// <summary>
        /// One button that restarts, leaves or returns depending on state. It is ignored while the
        /// final combat round is still animating.
        /// </summary>
        private void Cerrar()
        {
            if((EsCombate&&Duelo?.fase=="terminado"&&arena.Reproduciendo))return;
            // In practice, combat returns to champion selection and the race restarts, but only
            // when games are allowed; the screen repaints either way.
            if(!enClase)
            {
                if(JuegosPermitidos())
                {
                    if(EsCombate)VolverASeleccion();
                    else practicaEstelas.Reiniciar();
                }
                Refrescar();
            }
            else if(partida!=null&&!cliente.Ocupado)
            {
                // A finished match is only dismissed locally. Marking it descartada keeps
                // LeerSalas from choosing it again, so the repaint falls back to the room card.
                if(PartidaVigente.estado=="terminada")
                {
                    descartada=partida.id;
                    if(!EsCombate)cliente.DetenerCarrera();
                    Refrescar();
                }
                else
                {
                    // A running match is marked saliendo before the request, which blocks moves
                    // and shows the leaving status until LeerSalas clears the mark.
                    saliendo=partida.id;
                    if(!EsCombate)cliente.DetenerCarrera();
                    cliente.SalirPartida(partida.id);
                }
            }
        }

        private void CopiarCodigo()
        {
            if(partida==null)return;
            // The match id is the code other players type in the room card.
            GUIUtility.systemCopyBuffer=partida.id;
            indicacion.text="Código copiado. Compártelo con tu compañero.";
        }

        /// <summary>
        /// Rebuilds partida, disponible and otraPartida from the polled list. For this game type, a
        /// joined match qualifies if it is live or is the current one, so a result stays visible,
        /// and if it was not dismissed. A candidate replaces the current pick when there is none
        /// yet, when it is the client's partida_id, or when the pick has already finished.
        /// </summary>
        private void LeerSalas()
        {
            PartidaAula actual=null;
            disponible=null;otraPartida=null;
            if(cliente.Estado?.partidas!=null)
            {
                foreach(PartidaAula existente in cliente.Estado.partidas)
                {
                    if(existente==null)continue;
                    bool vigente=existente.estado!="terminada";
                    if(existente.tipo!=tipo)
                    {
                        if(vigente&&existente.unido)otraPartida=existente;
                    }
                    else if(existente.unido)
                    {
                        // Once the match being left shows as finished, it is dismissed so it does
                        // not reappear.
                        if(existente.id==saliendo&&!vigente)descartada=existente.id;
                        // The match passed to Montar wins outright while it is still live.
                        if(vigente&&existente.id==partidaInicial){actual=existente;break;}
                        if((vigente||existente.id==partida?.id)&&existente.id!=descartada&&
                            (actual==null||existente.id==cliente.Estado.partida_id||actual.estado=="terminada"))
                            actual=existente;
                    }
                    else if(existente.estado=="esperando"&&existente.participantes==1&&!existente.pausada)disponible=existente;
                }
            }
            // The leave mark lasts only while the client is busy; the next poll after the request
            // completes clears it.
            if(!cliente.Ocupado)saliendo=null;
            // A different match, or none, resets the arena so it does not replay the previous
            // match's rounds.
            if(EsCombate&&partida?.id!=actual?.id)arena.Restablecer();
            partida=actual;
        }

        /// <summary>
        /// Does nothing while the component is inactive. The game panel shows in practice, or in
        /// class once a match is chosen; otherwise the room card shows.
        /// </summary>
        private void Refrescar()
        {
            if(!isActiveAndEnabled)return;
            if(enClase)LeerSalas();
            modoPractica.image.color=enClase?EstiloMovil.Elevado:EstiloMovil.Primario;
            modoPractica.GetComponentInChildren<Text>().color=enClase?EstiloMovil.Blanco:EstiloMovil.Fondo;
            modoClase.image.color=enClase?EstiloMovil.Primario:EstiloMovil.Elevado;
            modoClase.GetComponentInChildren<Text>().color=enClase?EstiloMovil.Fondo:EstiloMovil.Blanco;
            variantes.gameObject.SetActive(!enClase);
            bool enPartida=!enClase||partida!=null;
            juego.gameObject.SetActive(enPartida);
            sala.gameObject.SetActive(!enPartida);
            if(enPartida)RefrescarJuego();else RefrescarSala();
        }

        /// <summary>
        /// libre requires class mode, permission, an idle client and no other open match. The
        /// join-by-code button also needs some text in the field.
        /// </summary>
        private void RefrescarSala()
        {
            bool permitido=enClase&&JuegosPermitidos();
            bool activo=permitido&&!cliente.Ocupado;
            bool libre=activo&&otraPartida==null;
            crear.interactable=libre;codigo.interactable=libre;
            unirse.interactable=libre&&!string.IsNullOrWhiteSpace(codigo.text);
            abierta.gameObject.SetActive(permitido&&disponible!=null&&otraPartida==null);
            abierta.interactable=libre;
            cerrarOtra.gameObject.SetActive(permitido&&otraPartida!=null);
            cerrarOtra.interactable=activo;
            if(EsCombate)
            {
                bool compatible=CompatibleConTipos();
                selectorSala.Rect.gameObject.SetActive(compatible&&otraPartida==null);
                detalleGotaSala.gameObject.SetActive(compatible&&otraPartida==null);
                bool ampliado=cliente.Estado?.combate_ampliado==true;
                // Without the extended roster, a stored Brasa choice falls back to Marea before
                // the selector is drawn.
                if(!ampliado&&gotaSala==TipoGotita.Brasa)gotaSala=TipoGotita.Marea;
                selectorSala.Mostrar(gotaSala,libre,ampliado);
                detalleGotaSala.text=gotaSala.Habilidad+" · "+gotaSala.Dano+" de daño · "+
                    gotaSala.Costo+" de maná\n"+gotaSala.Efecto;
            }
            // Notices go by priority: no connection, game not supported by the class, games
            // blocked, another match open, code error, then a classic-only notice for combat. Last
            // comes the client's message, unless it is empty or the plain connected message, in
            // which case a default hint is shown.
            if(!cliente.Conectado)avisoSala.text="Conecta los dos equipos a la misma clase para jugar.";
            else if(!CompatibleConProfesor())avisoSala.text=EsCombate?"Abre TaldaLia Profesor 2.32 en el equipo del maestro.":"Abre TaldaLia Profesor 2.27 en el equipo del maestro.";
            else if(!permitido)avisoSala.text=cliente.AvisoBloqueoJuegos??"El profesor tiene los juegos en pausa o el multijugador desactivado.";
            else if(otraPartida!=null)avisoSala.text="Ya tienes otra partida abierta en esta clase.";
            else if(!string.IsNullOrEmpty(avisoCodigo))avisoSala.text=avisoCodigo;
            else if(EsCombate&&!CompatibleConTipos())avisoSala.text="Esta versión de Profesor ofrece el duelo clásico. Actualízala para elegir gotita y usar maná.";
            else avisoSala.text=string.IsNullOrWhiteSpace(cliente.Mensaje)||cliente.Mensaje=="Conectado al aula."?
                "Crea una partida o únete a la que abrió tu compañero.":cliente.Mensaje;
        }

        private bool CompatibleConTipos()=>cliente.Estado?.combate_con_mana==true&&CompatibleConProfesor();

        /// <summary>
        /// Shows either the champion overlay or the game regions. It highlights the active variant
        /// in practice and stops there during selection; otherwise it draws the arena or the board,
        /// the names and the button labels.
        /// </summary>
        private void RefrescarJuego()
        {
            bool permitido=JuegosPermitidos();
            bool mostrarSeleccion=MostrarSeleccion;
            if(EsCombate)
            {
                seleccionCampeon.gameObject.SetActive(mostrarSeleccion);
                nombres.gameObject.SetActive(!mostrarSeleccion);
                soporte.gameObject.SetActive(!mostrarSeleccion);
                mandos.gameObject.SetActive(!mostrarSeleccion);
                estado.gameObject.SetActive(!mostrarSeleccion);
                indicacion.gameObject.SetActive(!mostrarSeleccion);
                pie.gameObject.SetActive(!mostrarSeleccion);
                estadoSeleccion.text=permitido?
                    "El rival sale al azar · "+MotorCombateLocal.VidaPorVariante(varianteCombate)+" de vida":
                    cliente.AvisoBloqueoJuegos??"Tu profesor controla el acceso a los juegos.";
                // While games are blocked the champion buttons stay visible but cannot be pressed.
                foreach(Button opcion in campeones)opcion.interactable=permitido;
            }
            if(!enClase)
            {
                int seleccionada=EsCombate?(int)varianteCombate:(int)practicaEstelas.Variante;
                for(int indice=0;indice<opcionesVariante.Length;indice++)
                {
                    Button opcion=opcionesVariante[indice];
                    bool activa=indice==seleccionada;
                    opcion.image.color=activa?EstiloMovil.Primario:EstiloMovil.Elevado;
                    opcion.GetComponentInChildren<Text>().color=activa?EstiloMovil.Fondo:EstiloMovil.Blanco;
                    opcion.interactable=permitido;
                }
            }
            if(mostrarSeleccion)return;
            DueloAula duelo=Duelo;
            int lado=JugadorLocal;
            // Animations play only when play is allowed and not paused, and either
            // offline or when the teacher's policy enables animations.
            bool animar=permitido&&(!enClase||!PartidaVigente.pausada)&&(!cliente.Conectado||(VistaEnVivo?.politica??cliente.Estado?.politica)?.animaciones==true);
            if(EsCombate)
            {
                CombateAula combate=duelo as CombateAula;
                // Class combat always draws with the classic variant; practice uses the chosen
                // one.
                arena.ConfigurarVariante(enClase?VarianteCombate.Clasico:varianteCombate);
                arena.Mostrar(combate,lado,animar);
                jugador.color=arena.ColorLocal;rival.color=arena.ColorRival;
                // The first two action buttons take the local and rival colors of the arena.
                acciones[0].image.color=arena.ColorLocal;
                acciones[1].image.color=arena.ColorRival;
                bool conMana=MotorCombateLocal.ConMana(combate);
                bool accionPermitida=PuedeMover();
                DistribuirMandosCombate(MotorCombateLocal.CantidadMovimientos(combate));
                for(int indice=0;indice<acciones.Length;indice++)
                    acciones[indice].interactable=accionPermitida&&
                        MotorCombateLocal.PuedeUsar(combate,lado,MotorCombateLocal.Acciones[indice]);
                TipoGotita local=MotorCombateLocal.GotaEn(combate,lado);
                RotularMando(0,"Rápido",conMana?"15 daño · 8 maná":"15 de daño");
                RotularMando(1,"Fuerte",conMana?"30 daño · 20 maná":"30 de daño");
                RotularMando(2,"Defender",conMana?"+24 maná":"Reduce el daño");
                // From index 3 up, visible buttons show the chosen gotita's own move name, color,
                // damage and cost.
                if(local!=null)for(int indice=3;indice<cantidadMandos;indice++)
                {
                    MovimientoCombate movimiento=MotorCombateLocal
                        .Movimiento(local,MotorCombateLocal.Acciones[indice]);
                    acciones[indice].image.color=movimiento.Color;
                    RotularMando(indice,movimiento.Nombre,
                        movimiento.Dano+" daño · "+movimiento.Costo+" maná");
                }
            }
            else
            {
                // Class races always draw the classic board with no barriers; practice passes its
                // variant and barrier cells.
                tablero.ConfigurarVariante(enClase?VarianteEstelas.Clasico:practicaEstelas.Variante,
                    enClase?new int[][] { }:practicaEstelas.Barreras);
                tablero.Mostrar(duelo as CarreraAula,lado,animar);
                jugador.color=tablero.ColorLocal;rival.color=tablero.ColorRival;
            }
            bool puedeMover=PuedeMover();
            jugador.text="Tú";
            // In class the rival's name comes from the match players, with a fallback in Nombre.
            rival.text=enClase?Nombre(duelo,1-lado):EsCombate?"Rival":"Computadora";
            if(EsCombate)
            {
                TipoGotita gotitaLocal=MotorCombateLocal.GotaEn(duelo as CombateAula,lado)
                    ??TipoGotita.Buscar(partida?.tipo_gota_local);
                TipoGotita gotitaRival=MotorCombateLocal.GotaEn(duelo as CombateAula,1-lado);
                if(gotitaLocal!=null)jugador.text+=" · "+gotitaLocal.Nombre;
                if(gotitaRival!=null)rival.text+=" · "+gotitaRival.Nombre;
            }
            // Apple counts are added only when both bodies exist and the local side is 0 or 1.
            if(duelo is CarreraAula carrera&&carrera.cuerpos?.Length==2&&lado>=0&&lado<2)
            {
                jugador.text+=" · "+Manzanas(carrera.cuerpos[lado]);
                rival.text+=" · "+Manzanas(carrera.cuerpos[1-lado]);
            }
            estado.text=TextoEstado(duelo,lado);
            // A waiting class match shows its code in place of the controls, reveals Copiar and
            // narrows the close button to the left half.
            bool muestraCodigo=enClase&&partida.estado=="esperando";
            indicacion.text=muestraCodigo?"Código: "+partida.id:IndicacionJuego();
            mandos.gameObject.SetActive(!muestraCodigo);
            if(!EsCombate)foreach(Button accionMovil in acciones)accionMovil.interactable=puedeMover;
            copiar.gameObject.SetActive(muestraCodigo);
            bool partidaTerminada=EsCombate&&duelo?.fase=="terminado";
            // Practice shows "Jugar otra vez" after a finished combat, otherwise the restart label
            // for each game; class shows "Volver a salas" once the match ended, otherwise "Salir".
            rotuloCerrar.text=!enClase?(partidaTerminada?"Jugar otra vez":
                EsCombate?"Elegir otra Gotita":"Reiniciar"):
                PartidaVigente.estado=="terminada"?"Volver a salas":"Salir";
            // Disabled while a finished combat is still animating. It also needs an idle client in
            // class, or games allowed in practice.
            cerrar.interactable=(!partidaTerminada||!arena.Reproduciendo)&&(enClase?!cliente.Ocupado:JuegosPermitidos());
            EstiloMovil.Zona((RectTransform)cerrar.transform,Vector2.zero,
                new Vector2(muestraCodigo?0.5f:1,1),new Vector2(3,3),new Vector2(-3,-3));
        }

        /// <summary>
        /// The name goes on the first line and the damage and cost on the second.
        /// </summary>
        private void RotularMando(int indice,string nombre,string detalle)
        {
            rotulosMando[indice].text=nombre+"\n"+detalle;
        }

        /// <summary>
        /// Race hints depend on the class rule flag or the practice variant. Combat hints come from
        /// the last round, then from the local gotita, then a general fallback.
        /// </summary>
        private string IndicacionJuego()
        {
            if(!EsCombate)
            {
                if(enClase&&Duelo is CarreraAula carreraRecibida&&!carreraRecibida.regla_choque_propio)
                    return "Actualiza Profesor a 2.31 para activar los choques con tu propia cola.";
                if(!enClase&&practicaEstelas.Variante==VarianteEstelas.Barreras)
                    return "Esquiva las barreras, la pared y ambas colas.";
                if(!enClase&&practicaEstelas.Variante==VarianteEstelas.Turbo)
                    return "La partida va más rápido y aparecen seis manzanas.";
                return "Come manzanas. Esquiva la pared, tu cola y la cola rival.";
            }
            CombateAula duelo=Duelo as CombateAula;
            // Once the end animation is over, the hint points to the next step: back to rooms in
            // class, or a new gotita in practice.
            if(duelo?.fase=="terminado"&&!arena.ResolviendoGolpe)
                return enClase?"Vuelve a salas para abrir otro duelo.":"Elige a tu próxima Gotita.";
            RondaCombateAula ultima=duelo?.ultima;
            int lado=JugadorLocal;
            TipoGotita gotita=MotorCombateLocal.GotaEn(duelo,lado);
            // propio is damage taken by the local side and causado is damage dealt to the rival.
            // Messages go by priority: healing, recoil, drain, mana gain, damage, then blocks.
            if(ultima?.danos?.Length==2&&lado>=0&&lado<=1)
            {
                // Each array is read only when it has exactly two entries; otherwise its value
                // counts as 0.
                int propio=ultima.danos[lado],causado=ultima.danos[1-lado];
                int curacion=ultima.curas?.Length==2?ultima.curas[lado]:0;
                int retroceso=ultima.retrocesos?.Length==2?ultima.retrocesos[lado]:0;
                int drenado=ultima.mana_drenado?.Length==2?ultima.mana_drenado[1-lado]:0;
                if(curacion>0)return "Recuperaste "+curacion+" de vida · −"+propio+" por el ataque rival";
                if(retroceso>0)return "Tu llama causó "+causado+" de daño · −"+retroceso+" de vida por el esfuerzo";
                if(drenado>0)return "Tu rival perdió "+drenado+" de maná y "+causado+" de vida.";
                if(ultima.mana_delta?.Length==2&&ultima.mana_delta[lado]>0)
                {
                    int recargado=ultima.mana_delta[lado];
                    return propio>0?"−"+propio+" de vida · +"+recargado+" de maná":
                        "Defendiste · +"+recargado+" de maná";
                }
                if(propio>0&&causado>0)return "Perdiste "+propio+" de vida y tu rival perdió "+causado+".";
                if(propio>0)return "Recibiste "+propio+" de daño.";
                if(causado>0)return "Tu rival perdió "+causado+" de vida.";
                if(ultima.acciones?.Length==2&&ultima.acciones[lado]=="bloqueo")
                    return ultima.acciones[1-lado]=="bloqueo"?
                        "Las dos gotitas se cubrieron.":"Bloqueaste el golpe.";
                if(ultima.acciones?.Length==2&&ultima.acciones[1-lado]=="bloqueo")
                    return "La otra gotita bloqueó tu golpe.";
            }
            // A class combat capped by rounds gets an update notice instead of the usual hint.
            if(enClase&&duelo?.max_rondas>0)
                return "Actualiza Profesor a 2.32 para jugar hasta que una gotita se quede sin vida.";
            if(gotita!=null)return gotita.Elemento+" · "+gotita.Resumen+" · Defiende para recargar maná.";
            // Shown in class when the class supports gotita types but this match has no local
            // gotita.
            if(enClase&&duelo!=null&&CompatibleConTipos())
                return "Duelo clásico. Las dos personas necesitan una versión con tipos de gotita para usar maná.";
            return "Gana cuando la otra gotita se quede sin vida. Bloqueo reduce el golpe fuerte.";
        }

        /// <summary>
        /// Status text, by priority: hit animation, result, opponent left, pause or block, waiting,
        /// leaving, race countdown or prompt, sending, then the round prompt.
        /// </summary>
        private string TextoEstado(DueloAula duelo,int lado)
        {
            if(EsCombate&&arena.ResolviendoGolpe)return "Choque de gotitas";
            if(duelo?.fase=="terminado")
            {
                // No winner is a draw. In combat it shows a longer text when both lives are 0.
                if(!duelo.ganador.HasValue)
                    return duelo is CombateAula empate&&empate.vida?.Length==2&&
                        empate.vida[0]==0&&empate.vida[1]==0?
                        "Empate. Las dos gotitas se quedaron sin vida.":
                        EsCombate?"Empate":"Empate. Choque simultáneo.";
                // A loss says the player ran out of life only when the local combat life is
                // exactly 0.
                return duelo.ganador.Value==lado?"¡Ganaste el duelo!":
                    duelo is CombateAula gano&&gano.vida?.Length==2&&
                        (lado==0||lado==1)&&gano.vida[lado]==0?
                    "Te quedaste sin vida.":"La otra gota ganó el duelo.";
            }
            if(enClase&&PartidaVigente.estado=="terminada")return "La otra gota salió de la partida.";
            if(!JuegosPermitidos()||(enClase&&PartidaVigente.pausada))return cliente.AvisoBloqueoJuegos
                ??(VistaEnVivo?.perfil?.habilitado==false?"El profesor pausó tu acceso al aula.":"Pausa del profesor");
            if(duelo==null)return "Esperando a tu compañero…";
            if(enClase&&saliendo!=null)return "Saliendo de la partida…";
            // The race countdown rounds up to whole seconds; for example, espera_ms 1200 shows
            // "Inicio en 2". A client race notice in class takes priority.
            if(duelo is CarreraAula carrera)
                return enClase&&!string.IsNullOrEmpty(cliente.AvisoCarrera)?
                    "Recuperando conexión con la carrera…":
                    carrera.espera_ms>0?"Inicio en "+Mathf.CeilToInt(carrera.espera_ms/1000f):
                    "Desliza o toca una flecha";
            if(enClase&&cliente.Ocupado)return "Enviando tu jugada…";
            string ronda=duelo.ronda.ToString();
            // In class, a player whose ready flag is already set is told to wait for the other
            // side.
            if(enClase&&lado>=0&&lado<2&&duelo.listos?.Length==2&&duelo.listos[lado])return"Ronda "+ronda+" · Espera a la otra gota";
            return"Ronda "+ronda+" · Elige tu "+(EsCombate?"acción":"dirección");
        }

        /// <summary>
        /// Counts body cells beyond the first 3, never below 0. A length of 5 gives "2 manzanas", a
        /// length of 4 gives "1 manzana", and a null body gives "0 manzanas".
        /// </summary>
        private static string Manzanas(int[][] cuerpo)
        {
            int total=Mathf.Max(0,(cuerpo?.Length??0)-3);
            return total==1?"1 manzana":total+" manzanas";
        }

        /// <summary>
        /// Falls back to "Otra gota" when the side is out of range or the name is missing or blank.
        /// </summary>
        private static string Nombre(DueloAula duelo,int lado)
        {
            string nombre=duelo?.jugadores!=null&&lado>=0&&lado<duelo.jugadores.Length?duelo.jugadores[lado]?.nombre:null;
            return string.IsNullOrWhiteSpace(nombre)?"Otra gota":nombre;
        }
    }
}
