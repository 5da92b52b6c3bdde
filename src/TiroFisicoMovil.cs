/*
 * Runs two slingshot games, block toppling and bubble carom, inside a private 2D physics scene
 * that advances only when FixedUpdate calls Simulate during a shot. Montar sets the component up
 * once: it builds the canvas UI, creates the physics scene with its fixed walls and the drop, and
 * then loads a level whose obstacles and targets are tracked so the next load can remove them.
 * Pointer events turn a drag near the start point into a launch velocity and a predicted path.
 * FixedUpdate steps the shot, scores targets, waits for rest, and then either readies the next
 * shot or ends the round. Drawing layers read the exposed properties, and progress is stored in
 * PlayerPrefs separately for each game.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TaldaLia
{
	/// <summary>
	/// Derribo y Carambola sobre una escena de física 2D propia de Unity.
	/// Derribo usa gravedad, rozamiento y bloques apilados. Carambola usa
	/// rebotes elásticos sin gravedad. Reiniciar conserva el nivel actual.
	/// </summary>
	internal sealed class TiroFisicoMovil : MonoBehaviour, IPointerDownHandler, IInitializePotentialDragHandler, IDragHandler, IPointerUpHandler
	{
		/// <summary>
		/// Board sizes are in physics units, and Carambola uses 12 by 7.4 through Ancho and Alto.
		/// The board is centred on the origin, so its edges lie at plus or minus half of each size.
		/// </summary>
		internal const float AnchoDerribo = 16.8f;
		internal const float AltoDerribo = 8.6f;
		internal const float RadioGota = 0.29f;
		internal const float RadioBurbuja = 0.43f;
		internal const float LadoBloque = 0.71f;
		internal const float RadioTope = 0.64f;
		/// <summary>
		/// Sentinel meaning that no pointer is aiming; Apuntando compares against it.
		/// </summary>
		private const int SinPuntero = int.MinValue;
		/// <summary>
		/// Maximum drag length in board units. Multiplied by VelocidadDerribo it caps the launch
		/// speed at 20.68, or at 21.385 with VelocidadCarambola.
		/// </summary>
		private const float FuerzaMaxima = 2.35f;
		private const float VelocidadCarambola = 9.1f;
		private const float VelocidadDerribo = 8.8f;
		/// <summary>
		/// Seconds that every Derribo body must stay at rest before a shot ends.
		/// </summary>
		private const float ReposoDerribo = 0.6f;
		/// <summary>
		/// Squared speed limit for rest, which is 0.15 units per second. GiroEnReposo is in degrees
		/// per second, like Rigidbody2D.angularVelocity.
		/// </summary>
		private const float VelocidadEnReposoCuadrada = 0.0225f;
		private const float GiroEnReposo = 11f;

		/// <summary>
		/// Piece palette. ColorPieza cycles through it, so piece 7 reuses the second colour.
		/// </summary>
		private static readonly Color32[] Colores =
		{
			new Color32(109, 200, 247, 255),
			new Color32(114, 229, 204, 255),
			new Color32(168, 157, 255, 255),
			new Color32(255, 187, 135, 255),
			new Color32(238, 143, 186, 255),
			new Color32(249, 221, 137, 255)
		};

		/// <summary>
		/// Per-target state. logrado marks a target already scored so it is counted only once;
		/// retirada marks a block that left the board and was taken out of the simulation.
		/// </summary>
		private sealed class Pieza
		{
			internal Rigidbody2D cuerpo;
			internal Collider2D colision;
			internal bool logrado;
			internal bool retirada;
		}

		private Pieza[] piezas;
		private NivelTiroFisico[] catalogo;
		private NivelTiroFisico nivel;
		private int indiceNivel, nivelesSuperados;
		private Scene mundo;
		private PhysicsScene2D fisica;
		private PhysicsMaterial2D rebote, bloqueMaterial;
		private Rigidbody2D gota;
		private Collider2D colisionGota;
		/// <summary>
		/// trazo keeps the drop's recent positions, newest first, up to 14 of them. guia holds the
		/// predicted path, up to 16 points. The matching length fields say how many entries are
		/// valid.
		/// </summary>
		private Vector2[] trazo = new Vector2[14], guia = new Vector2[16];
		/// <summary>
		/// Objects created for the current level only. The walls and the drop made in CrearMundo
		/// are not listed here, so they survive level changes.
		/// </summary>
		private readonly System.Collections.Generic.List<GameObject> objetosNivel = new System.Collections.Generic.List<GameObject>();
		private int longitudTrazo, longitudGuia;
		private RectTransform arena;
		private Image imagen;
		private TiroFisicoDibujo dibujo, fondoDibujo, blancosDibujo;
		private Text rondas, puntos, mensaje, rotuloNiveles, rotuloAccion, resumenNiveles;
		private Button reinicio, niveles;
		private GameObject selector;
		private Button[] botonesNivel;
		private ClienteAula cliente;
		private Vector2 inicio, puntoPresion, arrastre;
		private int puntero = SinPuntero;
		private int tiros, logros;
		/// <summary>
		/// tiempoTiro counts seconds since launch, quietud counts consecutive seconds at rest, and
		/// pulso holds the remaining seconds of the score pulse.
		/// </summary>
		private float tiempoTiro, quietud, pulso;
		private bool disparada, terminado, dibujoPendiente;
		private Vector2 ultimoLogro;
		/// <summary>
		/// Text of the client's games-lock notice; null means play is allowed.
		/// </summary>
		private string bloqueo;

		internal bool EsDerribo { get; private set; }
		internal float Ancho => EsDerribo ? AnchoDerribo : 12f;
		internal float Alto => EsDerribo ? AltoDerribo : 7.4f;
		/// <summary>
		/// Groups levels in fives: indices 0 to 4 give 0, and 5 to 9 give 1.
		/// </summary>
		internal int Tema => indiceNivel / 5;
		internal System.Collections.Generic.IReadOnlyList<PlataformaTiro> Plataformas => nivel.Plataformas;
		internal System.Collections.Generic.IReadOnlyList<Vector2> Topes => nivel.Topes;
		internal Vector2 Inicio => inicio;
		internal Vector2 Arrastre => arrastre;
		internal bool Apuntando => puntero != SinPuntero;
		internal bool Disparada => disparada;
		internal int Piezas => piezas.Length;
		/// <summary>
		/// Launch velocity points opposite the drag, so dragging by (1, 0) in Carambola yields
		/// (-9.1, 0).
		/// </summary>
		private Vector2 Impulso => -arrastre * (EsDerribo ? VelocidadDerribo : VelocidadCarambola);
		internal int LongitudTrazo => longitudTrazo;
		internal int LongitudGuia => longitudGuia;
		internal Vector2 PuntoTrazo(int indice) => trazo[indice];
		internal Vector2 PuntoGuia(int indice) => guia[indice];
		/// <summary>
		/// Reads 0 whenever animations are off, which suppresses the score pulse.
		/// </summary>
		internal float Pulso => Animaciones ? pulso : 0f;
		internal Vector2 UltimoLogro => ultimoLogro;
		internal bool Logrado(int indice) => piezas[indice].logrado;
		internal bool Retirado(int indice) => piezas[indice].retirada;
		internal Vector2 Posicion(int indice) => piezas[indice].cuerpo.position;
		internal float Giro(int indice) => piezas[indice].cuerpo.rotation;
		internal static Color32 ColorPieza(int indice) => Colores[indice % Colores.Length];
		/// <summary>
		/// Animations stay on while the client is disconnected; once connected, they need the
		/// policy flag to be true.
		/// </summary>
		private bool Animaciones => !cliente.Conectado || cliente.Estado?.politica?.animaciones == true;
		private string ClaveProgreso => EsDerribo ? "TaldaLia.Derribo.Niveles" : "TaldaLia.Carambola.Niveles";
		private bool Ganado => terminado && logros == piezas.Length;
		private bool TieneSiguiente => Ganado && indiceNivel + 1 < catalogo.Length;
		/// <summary>
		/// Level changes and restarts are refused while locked, and in Derribo also during a shot.
		/// Carambola can restart mid-shot.
		/// </summary>
		private bool PuedeCambiarTablero => bloqueo == null && (!EsDerribo || !disparada);

		/// <summary>
		/// The order of these steps matters. catalogo and EsDerribo must be set before Construir,
		/// which sizes the level grid and picks the labels. CrearMundo must run before CargarNivel,
		/// which places pieces in the new scene and resets the drop. Stored progress is clamped to
		/// the catalogue size, and the loaded level is the first unbeaten one, or the last level
		/// when all are beaten.
		/// </summary>
		internal static void Montar(RectTransform padre, Sprite arte, EstiloMovil estilo, ClienteAula cliente, bool derribo)
		{
			var juego = padre.gameObject.AddComponent<TiroFisicoMovil>();
			juego.cliente = cliente;
			juego.EsDerribo = derribo;
			juego.catalogo = derribo ? NivelesDerribo.Catalogo : NivelesCarambola.Catalogo;
			juego.nivelesSuperados = Mathf.Clamp(PlayerPrefs.GetInt(juego.ClaveProgreso), 0, juego.catalogo.Length);
			juego.Construir(padre, arte, estilo);
			juego.CrearMundo();
			juego.CargarNivel(Mathf.Min(juego.nivelesSuperados, juego.catalogo.Length - 1));
			cliente.Cambiado += juego.RefrescarBloqueo;
			juego.RefrescarBloqueo();
		}

		/// <summary>
		/// Lays out the score bar, the arena (masked and kept at the board's aspect ratio), the
		/// three drawing layers, the drop image, the message and the two buttons. The layers are
		/// the static background, the Carambola target bubbles, and the moving pieces with the
		/// guide. Layers added later render above earlier ones, and none of them takes raycasts.
		/// </summary>
		private void Construir(RectTransform padre, Sprite arte, EstiloMovil estilo)
		{
			var marcador = EstiloMovil.Nodo(padre, "Marcador de tiros");
			EstiloMovil.Zona(marcador, new Vector2(0.04f, 0.87f), new Vector2(0.96f, 0.99f), Vector2.zero, Vector2.zero);
			estilo.Placa(marcador, EstiloMovil.Superficie, false);
			var titulo = estilo.Texto(marcador, EsDerribo ? "Derribo de bloques" : "Carambola de burbujas", 29, EstiloMovil.Blanco, true, TextAnchor.MiddleLeft);
			DisposicionJuego.AjustarRotulo(titulo, titulo.fontSize);
			EstiloMovil.Zona(titulo.rectTransform, Vector2.zero, new Vector2(0.52f, 1f), new Vector2(16f, 0f), Vector2.zero);
			puntos = Marcador(estilo, marcador, 0.52f, 0.79f, EstiloMovil.Turquesa);
			rondas = Marcador(estilo, marcador, 0.79f, 1f, EstiloMovil.Amarillo);
			var marco = EstiloMovil.Nodo(padre, "Marco de tiros físicos");
			EstiloMovil.Zona(marco, new Vector2(0.04f, 0.19f), new Vector2(0.96f, 0.855f), Vector2.zero, Vector2.zero);
			arena = EstiloMovil.Nodo(marco, EsDerribo ? "Arena de Derribo" : "Arena de Carambola");
			var relacion = arena.gameObject.AddComponent<AspectRatioFitter>();
			relacion.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
			relacion.aspectRatio = Ancho / Alto;
			estilo.Placa(arena, EsDerribo ? new Color32(15, 28, 51, 255) : new Color32(15, 39, 55, 255), true);
			arena.gameObject.AddComponent<RectMask2D>();
			var paisaje = EstiloMovil.Nodo(arena, "Paisaje y plataformas");
			EstiloMovil.Llenar(paisaje);
			fondoDibujo = paisaje.gameObject.AddComponent<TiroFisicoDibujo>();
			fondoDibujo.Juego = this;
			fondoDibujo.Estatico = true;
			fondoDibujo.raycastTarget = false;
			if (!EsDerribo)
			{
				var capaBlancos = EstiloMovil.Nodo(arena, "Burbujas objetivo");
				EstiloMovil.Llenar(capaBlancos);
				blancosDibujo = capaBlancos.gameObject.AddComponent<TiroFisicoDibujo>();
				blancosDibujo.Juego = this;
				blancosDibujo.SoloBurbujas = true;
				blancosDibujo.raycastTarget = false;
			}
			var capa = EstiloMovil.Nodo(arena, "Piezas y guía del tiro");
			EstiloMovil.Llenar(capa);
			dibujo = capa.gameObject.AddComponent<TiroFisicoDibujo>();
			dibujo.Juego = this;
			dibujo.raycastTarget = false;
			// The drop is anchored at the arena centre, so the anchoredPosition set by
			// RefrescarDibujo equals board coordinates times pixels per unit.
			var gota = EstiloMovil.Nodo(arena, "Gota lanzable");
			gota.anchorMin = gota.anchorMax = Vector2.one * .5f;
			imagen = gota.gameObject.AddComponent<Image>();
			imagen.sprite = arte;
			imagen.preserveAspect = true;
			imagen.raycastTarget = false;
			mensaje = estilo.Texto(padre, "", 22, EstiloMovil.Muted, false, TextAnchor.MiddleCenter);
			DisposicionJuego.AjustarRotulo(mensaje, mensaje.fontSize);
			EstiloMovil.Zona(mensaje.rectTransform, new Vector2(0.04f, 0.098f), new Vector2(0.96f, 0.19f), Vector2.zero, Vector2.zero);
			niveles = estilo.Boton(padre, "Niveles", EstiloMovil.Elevado, EstiloMovil.Blanco, AbrirSelector);
			rotuloNiveles = niveles.GetComponentInChildren<Text>();
			EstiloMovil.Zona((RectTransform)niveles.transform, new Vector2(0.04f, 0.015f), new Vector2(0.48f, 0.095f), Vector2.zero, Vector2.zero);
			reinicio = estilo.Boton(padre, "Reiniciar", EstiloMovil.Elevado, EstiloMovil.Blanco, AccionPrincipal);
			rotuloAccion = reinicio.GetComponentInChildren<Text>();
			EstiloMovil.Zona((RectTransform)reinicio.transform, new Vector2(0.52f, 0.015f), new Vector2(0.96f, 0.095f), Vector2.zero, Vector2.zero);
			CrearSelector(padre, estilo);
		}

		/// <summary>
		/// Builds a hidden full-screen level grid of four columns, with the row count rounded up.
		/// For example, ten levels give three rows, and index 5 lands in column 1, row 1, spanning
		/// x 0.263 to 0.487 and y 0.345 to 0.655.
		/// </summary>
		private void CrearSelector(RectTransform padre, EstiloMovil estilo)
		{
			var panel = EstiloMovil.Nodo(padre, "Selector de niveles");
			EstiloMovil.Llenar(panel);
			estilo.Placa(panel, new Color32(12, 20, 38, 242), true);
			selector = panel.gameObject;
			var titulo = estilo.Texto(panel, "Niveles", 31, EstiloMovil.Blanco, true, TextAnchor.MiddleCenter);
			EstiloMovil.Zona(titulo.rectTransform, new Vector2(.08f, .85f), new Vector2(.92f, .97f), Vector2.zero, Vector2.zero);
			resumenNiveles = estilo.Texto(panel, "", 21, EstiloMovil.Muted, false, TextAnchor.MiddleCenter);
			EstiloMovil.Zona(resumenNiveles.rectTransform, new Vector2(.08f, .75f), new Vector2(.92f, .85f), Vector2.zero, Vector2.zero);
			var cuadricula = EstiloMovil.Nodo(panel, "Tableros");
			EstiloMovil.Zona(cuadricula, new Vector2(.055f, .18f), new Vector2(.945f, .74f), Vector2.zero, Vector2.zero);
			botonesNivel = new Button[catalogo.Length];
			int filas = (catalogo.Length + 3) / 4;
			for (int i = 0; i < catalogo.Length; i++)
			{
				// Takes a copy on each iteration so each button's lambda keeps its own index.
				int copia = i;
				int columna = i % 4, fila = i / 4;
				var boton = estilo.Boton(cuadricula, (i + 1).ToString(), EstiloMovil.Elevado, EstiloMovil.Blanco, () => ElegirNivel(copia));
				EstiloMovil.Zona((RectTransform)boton.transform,
					new Vector2(columna / 4f + .013f, 1f - (fila + 1f) / filas + .012f),
					new Vector2((columna + 1f) / 4f - .013f, 1f - fila / (float)filas - .012f), Vector2.zero, Vector2.zero);
				botonesNivel[i] = boton;
			}
			var volver = estilo.Boton(panel, "Volver al juego", EstiloMovil.Elevado, EstiloMovil.Blanco, () => selector.SetActive(false));
			EstiloMovil.Zona((RectTransform)volver.transform, new Vector2(.24f, .035f), new Vector2(.76f, .15f), Vector2.zero, Vector2.zero);
			selector.SetActive(false);
		}

		/// <summary>
		/// Refreshes the grid each time it opens. Only levels up to the first unbeaten one are
		/// clickable, the current level gets the Superficie background, and beaten levels get
		/// turquoise text.
		/// </summary>
		private void AbrirSelector()
		{
			if (!PuedeCambiarTablero) return;
			CancelarArrastre();
			RefrescarDibujo();
			resumenNiveles.text = $"{nivelesSuperados} de {catalogo.Length} superados";
			for (int i = 0; i < botonesNivel.Length; i++)
			{
				var boton = botonesNivel[i];
				boton.interactable = i <= nivelesSuperados;
				if (boton.targetGraphic is Image fondo)
					fondo.color = i == indiceNivel ? EstiloMovil.Superficie : EstiloMovil.Elevado;
				boton.GetComponentInChildren<Text>(true).color =
					i < nivelesSuperados ? EstiloMovil.Turquesa : EstiloMovil.Blanco;
			}
			selector.SetActive(true);
		}

		/// <summary>
		/// Rechecks the grid's rules, so no call can load an out-of-range or still-locked level, or
		/// switch levels during a Derribo shot.
		/// </summary>
		private void ElegirNivel(int indice)
		{
			if (!PuedeCambiarTablero || indice < 0 || indice >= catalogo.Length || indice > nivelesSuperados) return;
			selector.SetActive(false);
			CargarNivel(indice);
		}

		/// <summary>
		/// Advances only after a win that has a following level; otherwise it restarts, which
		/// Reiniciar may still refuse.
		/// </summary>
		private void AccionPrincipal()
		{
			if (TieneSiguiente) ElegirNivel(indiceNivel + 1);
			else Reiniciar();
		}

		private static Text Marcador(EstiloMovil estilo, Transform padre, float izquierda, float derecha, Color color)
		{
			var texto = estilo.Texto(padre, "", 20, color, true, TextAnchor.MiddleCenter);
			DisposicionJuego.AjustarRotulo(texto, 16);
			EstiloMovil.Zona(texto.rectTransform, new Vector2(izquierda, 0), new Vector2(derecha, 1), Vector2.zero, Vector2.zero);
			return texto;
		}

		/// <summary>
		/// The scene uses local 2D physics, so its bodies never move on their own and
		/// fisica.Simulate drives them. Walls are half a unit thick and sit just outside the board,
		/// and the floor is raised so its top lies 0.07 units inside the bottom edge. The drop uses
		/// continuous collision detection because it can reach about 21 units per second.
		/// </summary>
		private void CrearMundo()
		{
			mundo = SceneManager.CreateScene($"Tiros de agua {GetInstanceID()}", new CreateSceneParameters(LocalPhysicsMode.Physics2D));
			fisica = mundo.GetPhysicsScene2D();
			rebote = new PhysicsMaterial2D("Rebote de gota")
			{
				bounciness = EsDerribo ? 0.24f : .94f,
				friction = EsDerribo ? 0.52f : .03f
			};
			bloqueMaterial = new PhysicsMaterial2D("Superficie de bloques") { bounciness = 0.035f, friction = 0.63f };
			var superficie = EsDerribo ? bloqueMaterial : rebote;
			Pared(new Vector2(-Ancho / 2 - .25f, 0), new Vector2(.5f, Alto + 1f), superficie);
			Pared(new Vector2(Ancho / 2 + .25f, 0), new Vector2(.5f, Alto + 1f), superficie);
			Pared(new Vector2(0, Alto / 2 + .25f), new Vector2(Ancho, .5f), superficie);
			Pared(new Vector2(0, -Alto / 2 - .18f), new Vector2(Ancho, .5f), superficie);
			var objeto = Objeto("Gota física", Vector2.zero);
			gota = objeto.AddComponent<Rigidbody2D>();
			// Gravity applies only in Derribo. Carambola shots glide and bounce on the material
			// with 0.94 bounciness.
			gota.gravityScale = EsDerribo ? 1 : 0;
			gota.linearDamping = .18f;
			if (EsDerribo) gota.angularDamping = 1.5f;
			gota.mass = 1.3f;
			gota.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
			var circulo = objeto.AddComponent<CircleCollider2D>();
			circulo.radius = RadioGota;
			circulo.sharedMaterial = rebote;
			colisionGota = circulo;
		}

		/// <summary>
		/// Deactivating each old object before Destroy takes its colliders out of the physics scene
		/// at once, because Destroy only completes later in the frame. Obstacle platforms get the
		/// bouncy material and the others get the block material. Derribo targets are dynamic
		/// boxes, while Carambola targets are static trigger circles, so the drop passes through
		/// them and scores by touch.
		/// </summary>
		private void CargarNivel(int indice)
		{
			foreach (var objeto in objetosNivel)
			{
				objeto.SetActive(false);
				Destroy(objeto);
			}
			objetosNivel.Clear();
			indiceNivel = indice;
			nivel = catalogo[indice];
			inicio = nivel.Inicio;
			foreach (var plataforma in Plataformas)
				Pared(plataforma.Centro, plataforma.Tamano, plataforma.EsObstaculo ? rebote : bloqueMaterial, plataforma.Giro, true);
			foreach (var tope in Topes)
			{
				var colisiones = Objeto("Tope de carambola", tope, true).AddComponent<CircleCollider2D>();
				colisiones.radius = RadioTope;
				colisiones.sharedMaterial = rebote;
			}
			var objetivos = nivel.Objetivos;
			piezas = new Pieza[objetivos.Length];
			for (int i = 0; i < piezas.Length; i++)
			{
				var pieza = Objeto(EsDerribo ? "Bloque de derribo" : "Burbuja objetivo", objetivos[i].Posicion, true);
				var cuerpo = pieza.AddComponent<Rigidbody2D>();
				Collider2D colision;
				if (EsDerribo)
				{
					cuerpo.mass = .42f;
					cuerpo.linearDamping = .3f;
					cuerpo.angularDamping = .88f;
					var caja = pieza.AddComponent<BoxCollider2D>();
					caja.size = Vector2.one * LadoBloque;
					caja.sharedMaterial = bloqueMaterial;
					colision = caja;
				}
				else
				{
					cuerpo.bodyType = RigidbodyType2D.Static;
					var burbuja = pieza.AddComponent<CircleCollider2D>();
					burbuja.radius = RadioBurbuja;
					burbuja.isTrigger = true;
					colision = burbuja;
				}
				piezas[i] = new Pieza { cuerpo = cuerpo, colision = colision };
			}
			// Resets the scores and places the drop, then marks the background layer for redraw
			// because the platforms changed.
			RestaurarTablero();
			fondoDibujo.SetVerticesDirty();
		}

		/// <summary>
		/// Every object goes into the private scene so that fisica simulates it instead of the
		/// default physics scene. deNivel registers the object for removal on the next load.
		/// </summary>
		private GameObject Objeto(string nombre, Vector2 posicion, bool deNivel = false)
		{
			var objeto = new GameObject(nombre);
			SceneManager.MoveGameObjectToScene(objeto, mundo);
			objeto.transform.position = posicion;
			if (deNivel) objetosNivel.Add(objeto);
			return objeto;
		}

		/// <summary>
		/// giro is in degrees about the Z axis.
		/// </summary>
		private void Pared(Vector2 posicion, Vector2 tamano, PhysicsMaterial2D material, float giro = 0, bool deNivel = false)
		{
			var objeto = Objeto("Borde de la arena", posicion, deNivel);
			var caja = objeto.AddComponent<BoxCollider2D>();
			objeto.transform.rotation = Quaternion.Euler(0, 0, giro);
			caja.size = tamano;
			caja.sharedMaterial = material;
		}

		private void Reiniciar()
		{
			if (PuedeCambiarTablero) RestaurarTablero();
		}

		/// <summary>
		/// Resets the counters and target flags. Each Derribo block is unsimulated while it is
		/// moved back to its start pose, then re-enabled and put to sleep so it stays still until
		/// hit. Carambola bubbles only get their colliders back.
		/// </summary>
		private void RestaurarTablero()
		{
			tiros = logros = 0;
			pulso = 0f;
			terminado = false;
			var objetivos = nivel.Objetivos;
			for (int i = 0; i < piezas.Length; i++)
			{
				var pieza = piezas[i];
				pieza.logrado = pieza.retirada = false;
				pieza.colision.enabled = true;
				if (EsDerribo)
				{
					pieza.cuerpo.simulated = false;
					pieza.cuerpo.position = objetivos[i].Posicion;
					pieza.cuerpo.rotation = 0;
					pieza.cuerpo.linearVelocity = Vector2.zero;
					pieza.cuerpo.angularVelocity = 0;
					pieza.cuerpo.simulated = true;
					pieza.cuerpo.Sleep();
				}
			}
			PrepararGota();
			blancosDibujo?.SetVerticesDirty();
		}

		/// <summary>
		/// Readies the next shot. The drop waits unsimulated at the start point, so it can neither
		/// move nor collide while aiming. The trail is cleared, and the image is shown again in
		/// case it was hidden after the drop left the board.
		/// </summary>
		private void PrepararGota()
		{
			CancelarArrastre();
			longitudTrazo = 0;
			disparada = false;
			tiempoTiro = quietud = 0;
			gota.simulated = false;
			gota.position = inicio;
			gota.rotation = 0;
			gota.linearVelocity = Vector2.zero;
			gota.angularVelocity = 0;
			imagen.enabled = true;
			ActualizarMarcador();
			RefrescarDibujo();
		}

		/// <summary>
		/// Runs at mount and whenever the client changes. A lock cancels aiming and closes the
		/// level grid.
		/// </summary>
		private void RefrescarBloqueo()
		{
			bloqueo = cliente.AvisoBloqueoJuegos;
			if (bloqueo != null)
			{
				CancelarArrastre();
				selector.SetActive(false);
				RefrescarDibujo();
			}
			ActualizarMarcador();
		}

		/// <summary>
		/// The message follows this precedence: lock notice first, then end of round, then shot in
		/// progress, then the level prompt.
		/// </summary>
		private void ActualizarMarcador()
		{
			puntos.text = $"{logros} / {piezas.Length} " + (EsDerribo ? "bloques" : "burbujas");
			rondas.text = $"{tiros} / {nivel.Tiros} tiros";
			rotuloNiveles.text = $"Nivel {indiceNivel + 1} / {catalogo.Length}";
			reinicio.interactable = niveles.interactable = PuedeCambiarTablero;
			rotuloAccion.text = TieneSiguiente ? "Siguiente nivel" : EsDerribo && disparada ? "Tiro en curso" : "Reiniciar";
			mensaje.text = bloqueo != null ? bloqueo
				: terminado ? (Ganado ? (TieneSiguiente ? "¡Nivel superado!" : $"¡Completaste los {catalogo.Length} niveles!") : $"Fin de los tiros · {logros} de {piezas.Length} objetivos")
				: disparada ? (EsDerribo ? "Espera a que la gota y los bloques se detengan" : "Sigue el rebote de la gotita")
				: nivel.Nombre + " · Jala hacia atrás y suelta";
		}

		/// <summary>
		/// Only raises stored progress. With 3 levels already beaten, winning index 1 changes
		/// nothing, while winning index 3 stores 4.
		/// </summary>
		private void GuardarNivelSuperado()
		{
			if (!Ganado || nivelesSuperados >= indiceNivel + 1) return;
			nivelesSuperados = indiceNivel + 1;
			PlayerPrefs.SetInt(ClaveProgreso, nivelesSuperados);
			PlayerPrefs.Save();
		}

		/// <summary>
		/// A press starts aiming only when it uses the left button, the game is idle and unlocked,
		/// and the press lies within sqrt(1.1), about 1.05 units, of the start point. The pointer
		/// id is kept so that other touches are ignored.
		/// </summary>
		public void OnPointerDown(PointerEventData evento)
		{
			if (terminado || disparada || Apuntando || selector.activeSelf || bloqueo != null || evento.button != PointerEventData.InputButton.Left ||
				!PuntoDelTablero(evento, out var punto) || (punto - inicio).sqrMagnitude > 1.1f) return;
			puntero = evento.pointerId;
			puntoPresion = punto;
			arrastre = Vector2.zero;
			RefrescarDibujo();
		}

		/// <summary>
		/// Turns off the drag threshold so OnDrag updates the aim from the first movement.
		/// </summary>
		public void OnInitializePotentialDrag(PointerEventData evento) => evento.useDragThreshold = false;

		public void OnDrag(PointerEventData evento)
		{
			if (!Apuntando || puntero != evento.pointerId || !PuntoDelTablero(evento, out var punto)) return;
			arrastre = Vector2.ClampMagnitude(punto - puntoPresion, FuerzaMaxima);
			TrazarGuia();
			RefrescarDibujo();
		}

		/// <summary>
		/// The release position updates the drag when it lands on the arena. A release whose launch
		/// speed is below 2 is dropped without spending a shot; that is a drag shorter than about
		/// 0.22 to 0.23 units.
		/// </summary>
		public void OnPointerUp(PointerEventData evento)
		{
			if (!Apuntando || puntero != evento.pointerId) return;
			if (PuntoDelTablero(evento, out var punto)) arrastre = Vector2.ClampMagnitude(punto - puntoPresion, FuerzaMaxima);
			var impulso = Impulso;
			CancelarArrastre();
			if (bloqueo == null && impulso.sqrMagnitude >= 4)
			{
				gota.simulated = true;
				gota.position = inicio;
				gota.linearVelocity = impulso;
				disparada = true;
				tiros++;
				ActualizarMarcador();
			}
			RefrescarDibujo();
		}

		/// <summary>
		/// Maps a screen point to board units centred on the arena. In a Derribo arena 840 pixels
		/// wide, a point 100 pixels right of centre gives x = 100 * 16.8 / 840 = 2. The mapping
		/// fails while the arena has no size.
		/// </summary>
		private bool PuntoDelTablero(PointerEventData evento, out Vector2 punto)
		{
			punto = default;
			var rect = arena.rect;
			if (rect.width <= 0 || rect.height <= 0 ||
				!RectTransformUtility.ScreenPointToLocalPointInRectangle(arena, evento.position, evento.pressEventCamera, out var local))
				return false;
			punto = new Vector2((local.x - rect.center.x) * Ancho / rect.width, (local.y - rect.center.y) * Alto / rect.height);
			return true;
		}

		private void CancelarArrastre()
		{
			puntero = SinPuntero;
			arrastre = Vector2.zero;
			longitudGuia = 0;
		}

		/// <summary>
		/// Predicts the path in 0.03-second steps and keeps every second point. Derribo runs 32
		/// steps with gravity and an approximation of damping, giving up to 16 points. Carambola
		/// runs 18 straight steps, giving up to 9 points. The path stops where the drop would touch
		/// the board edge, and in Derribo also at the first collider hit by a circle cast.
		/// Carambola shows no bounces.
		/// </summary>
		private void TrazarGuia()
		{
			longitudGuia = 0;
			var velocidad = Impulso;
			if (velocidad.sqrMagnitude < 4) return;
			var posicion = inicio;
			for (int i = 1; i <= (EsDerribo ? guia.Length * 2 : 18); i++)
			{
				if (EsDerribo)
					velocidad = (velocidad + Physics2D.gravity * .03f) / (1 + gota.linearDamping * .03f);
				var desplazamiento = velocidad * .03f;
				if (EsDerribo && fisica.CircleCast(posicion, RadioGota, desplazamiento.normalized, desplazamiento.magnitude, Physics2D.DefaultRaycastLayers))
					return;
				posicion += desplazamiento;
				if (FueraDelTablero(posicion, -RadioGota))
					return;
				if (i % 2 == 0) guia[longitudGuia++] = posicion;
			}
		}

		/// <summary>
		/// Nothing runs while locked or while the level grid is open, which pauses a shot in place.
		/// Between shots, this method only ticks down the score pulse.
		/// </summary>
		private void FixedUpdate()
		{
			if (bloqueo != null || selector.activeSelf || (!disparada && pulso <= 0)) return;
			float tiempo = Time.fixedDeltaTime;
			pulso = Mathf.Max(0, pulso - tiempo);
			if (disparada && !terminado)
			{
				fisica.Simulate(tiempo);
				tiempoTiro += tiempo;
				// Carambola counts as resting below a speed of about 1.1.
				bool reposo = EsDerribo ? DerriboEnReposo() : gota.linearVelocity.sqrMagnitude < 1.2f;
				quietud = reposo ? quietud + tiempo : 0;
				BuscarObjetivos();
				if (Animaciones && gota.simulated) GuardarTrazo();
				// Derribo waits for 0.6 seconds of rest. Carambola also ends the shot once every
				// bubble is hit or after 5.1 seconds.
				bool tiroAcabado = EsDerribo
					? quietud >= ReposoDerribo
					: logros == piezas.Length || tiempoTiro >= 5.1f || quietud >= .85f;
				if (tiroAcabado)
				{
					// The round ends when all targets are scored or the last shot is spent.
					// Otherwise the drop returns to the start, while Derribo blocks stay where
					// they fell.
					terminado = logros == piezas.Length || tiros == nivel.Tiros;
					if (terminado)
					{
						disparada = false;
						gota.simulated = false;
						GuardarNivelSuperado();
						ActualizarMarcador();
					}
					else PrepararGota();
				}
			}
			// Drawing is deferred to LateUpdate, so it happens once per frame however many physics
			// steps ran.
			dibujoPendiente = true;
		}

		/// <summary>
		/// A body more than one unit past the board is taken out of the simulation. The drop is
		/// also hidden, and a block is marked retirada, which scores it. Unsimulated bodies count
		/// as at rest, so this check can still finish.
		/// </summary>
		private bool DerriboEnReposo()
		{
			if (gota.simulated && FueraDelTablero(gota.position, 1f))
			{
				gota.simulated = false;
				imagen.enabled = false;
			}
			bool reposo = CuerpoEnReposo(gota);
			foreach (var pieza in piezas)
			{
				if (pieza.cuerpo.simulated && FueraDelTablero(pieza.cuerpo.position, 1f))
				{
					pieza.retirada = true;
					pieza.cuerpo.simulated = false;
				}
				reposo &= CuerpoEnReposo(pieza.cuerpo);
			}
			return reposo;
		}

		/// <summary>
		/// A body is at rest when it is unsimulated, asleep, or moving slower than both 0.15 units
		/// per second and 11 degrees per second.
		/// </summary>
		private static bool CuerpoEnReposo(Rigidbody2D cuerpo) => !cuerpo.simulated || cuerpo.IsSleeping()
			|| (cuerpo.linearVelocity.sqrMagnitude <= VelocidadEnReposoCuadrada && Mathf.Abs(cuerpo.angularVelocity) <= GiroEnReposo);
		/// <summary>
		/// A positive margen widens the board and a negative one shrinks it.
		/// </summary>
		private bool FueraDelTablero(Vector2 posicion, float margen) => Mathf.Abs(posicion.x) > Ancho / 2 + margen || Mathf.Abs(posicion.y) > Alto / 2 + margen;

		/// <summary>
		/// Scores each target once. In Derribo a block counts when it is retired or when its level
		/// objective reports it off its base. In Carambola a bubble counts when its trigger touches
		/// the drop, and its collider is then disabled. Each score sets a 0.48-second pulse at the
		/// target's position, and the UI updates only when the count changed.
		/// </summary>
		private void BuscarObjetivos()
		{
			int antes = logros;
			for (int indice = 0; indice < piezas.Length; indice++)
			{
				var pieza = piezas[indice];
				bool encontrada = (EsDerribo ? pieza.retirada || nivel.Objetivos[indice].FueraDeSuBase(pieza.cuerpo.position) : pieza.colision.IsTouching(colisionGota));
				if (pieza.logrado || !encontrada) continue;
				pieza.logrado = true;
				if (!EsDerribo) pieza.colision.enabled = false;
				ultimoLogro = pieza.cuerpo.position;
				pulso = .48f;
				logros++;
			}
			if (logros != antes)
			{
				ActualizarMarcador();
				blancosDibujo?.SetVerticesDirty();
			}
		}

		/// <summary>
		/// Skips any point closer than about 0.145 units to the newest one. Otherwise it shifts
		/// older points back and stores the newest at index 0, dropping the oldest once 14 are
		/// held.
		/// </summary>
		private void GuardarTrazo()
		{
			if (longitudTrazo > 0 && (trazo[0] - gota.position).sqrMagnitude < .021f) return;
			longitudTrazo = Mathf.Min(trazo.Length, longitudTrazo + 1);
			for (int i = longitudTrazo - 1; i > 0; i--) trazo[i] = trazo[i - 1];
			trazo[0] = gota.position;
		}

		/// <summary>
		/// Converts board units to arena pixels. While aiming, the drop is drawn pulled back by 40
		/// percent of the drag, and the image is always 1.09 units wide.
		/// </summary>
		private void RefrescarDibujo()
		{
			dibujoPendiente = false;
			var gotaRect = imagen.rectTransform;
			float escala = arena.rect.width / Ancho;
			var posicion = Apuntando ? inicio + arrastre * .4f : gota.position;
			gotaRect.anchoredPosition = posicion * escala;
			gotaRect.sizeDelta = Vector2.one * (1.09f * escala);
			gotaRect.localRotation = Quaternion.Euler(0, 0, gota.rotation);
			dibujo.SetVerticesDirty();
		}

		/// <summary>
		/// Also refreshes when the arena width has changed, so the drop follows layout changes.
		/// </summary>
		private void LateUpdate()
		{
			if (dibujoPendiente || !Mathf.Approximately(imagen.rectTransform.sizeDelta.x, arena.rect.width / Ancho * 1.09f))
				RefrescarDibujo();
		}

		private void OnDisable() => CancelarArrastre();

		/// <summary>
		/// Unsubscribes from the client, unloads the private scene and destroys the two materials
		/// created in CrearMundo.
		/// </summary>
		private void OnDestroy()
		{
			if (cliente != null) cliente.Cambiado -= RefrescarBloqueo;
			if (mundo.IsValid() && mundo.isLoaded) SceneManager.UnloadSceneAsync(mundo);
			Destroy(rebote);
			Destroy(bloqueMaterial);
		}
	}
}
