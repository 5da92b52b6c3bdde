/*
 * Builds and updates a customizable droplet avatar on a UI canvas. VistaGotita.Montar stacks three
 * square-fitted layers: a RopaGotita behind (cape and glow), an Image body, and a RopaGotita in
 * front (glasses and moustache). Mostrar merges the saved profile with an optional item being
 * tried on, then touches only the layers whose inputs changed. RopaGotita draws every accessory as
 * coloured vertices on a 256-unit grid whose y axis grows downward. Each drawing helper writes
 * into the VertexHelper held only while ConstruirMalla runs, so the helpers must not be called
 * outside it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    // Participante personalizable del círculo. El trazado geométrico vive en RopaGotita para
    // mantenerse en la malla de la canvas; el tinte se comunica por material y no fabrica
    // texturas independientes en cada reconstrucción de la escena.
    internal sealed class VistaGotita : MonoBehaviour
    {
        /// <summary>
        /// Resolved once so every tint update reuses the same shader property ID instead of looking
        /// up the name each time.
        /// </summary>
        private static readonly int PropiedadTinte = Shader.PropertyToID("_Tinte");
        private Image cuerpo;
        private RopaGotita fondo;
        private RopaGotita frente;
        /// <summary>
        /// Created lazily the first time a visible tint is applied, and owned by this view until
        /// OnDestroy releases it.
        /// </summary>
        private Material material;
        /// <summary>
        /// Last values pushed to each layer; Mostrar compares against them so repeated calls with
        /// the same state do not mark meshes dirty.
        /// </summary>
        private string tinteActual;
        private string capaActual;
        private string lentesActual;
        private string bigoteActual;
        private bool luzActual;

        internal Image Cuerpo { get { return cuerpo; } }

        internal static VistaGotita Montar(RectTransform padre, Sprite gota)
        {
            RectTransform raiz = EstiloMovil.Nodo(padre, "Gotita personalizable");
            EstiloMovil.Llenar(raiz, 0f);
            // A 1:1 fitter keeps the square layout the 256x256 drawing grid assumes, so
            // accessories are not stretched on wide or tall parents.
            AspectRatioFitter razon = raiz.gameObject.AddComponent<AspectRatioFitter>();
            razon.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            razon.aspectRatio = 1f;
            VistaGotita vista = raiz.gameObject.AddComponent<VistaGotita>();

            // Sibling order sets draw order: the back layer is created before the body and the
            // front layer after it.
            vista.fondo = CapaGrafica(raiz, "Capa y resplandor");
            RectTransform hijo = EstiloMovil.Nodo(raiz, "Cuerpo de la gotita");
            EstiloMovil.Llenar(hijo, 0f);
            vista.cuerpo = hijo.gameObject.AddComponent<Image>();
            vista.cuerpo.sprite = gota;
            vista.cuerpo.preserveAspect = true;
            vista.cuerpo.raycastTarget = false;
            vista.frente = CapaGrafica(raiz, "Lentes y bigote");
            return vista;
        }

        /// <summary>
        /// The trial item wins only for its own type; every other slot falls back to the profile.
        /// An empty colour id or "agua" means untinted, which also turns off the glow. The glow is
        /// on only when the chosen effect string is exactly "fluorescente".
        /// </summary>
        internal void Mostrar(EstadoAula estado, ArticuloTiendaAula prueba = null)
        {
            PerfilAula perfil = estado != null ? estado.perfil : null;
            bool probandoColor = prueba != null && prueba.tipo == "color";
            string colorId = probandoColor ? prueba.id : (perfil != null ? perfil.color_id : null);
            bool incoloro = string.IsNullOrEmpty(colorId) || colorId == "agua";
            string tinte = incoloro ? null : (probandoColor ? prueba.color : (perfil != null ? perfil.color_hex : null));
            bool luz = !incoloro && (probandoColor ? prueba.efecto : (perfil != null ? perfil.color_efecto : null)) == "fluorescente";
            // Only a change of the hex string triggers work. Passing from tinted back to null
            // yields Color.clear, which reaches the material or resets the body to white.
            if (tinteActual != tinte)
            {
                tinteActual = tinte;
                Color color = Color.clear;
                // An unparseable hex leaves color as clear, which the branches below treat the
                // same as no tint.
                if (tinte != null) ColorUtility.TryParseHtmlString(tinte, out color);
                // The shader is loaded only when a visible tint first appears; once created, the
                // material is kept and only its colour changes afterwards.
                if (material == null && color.a > 0f)
                {
                    Shader sombreador = Resources.Load<Shader>("TaldaLia/TinteGotita");
                    if (sombreador != null)
                    {
                        material = new Material(sombreador);
                        cuerpo.material = material;
                    }
                }
                // Without the shader, the body's vertex colour is blended 65% toward the tint. For
                // example, pure red gives (1, 0.35, 0.35).
                if (material != null) material.SetColor(PropiedadTinte, color);
                else cuerpo.color = color.a > 0f ? Color.Lerp(Color.white, color, 0.65f) : Color.white;
            }

            VestuarioAula guardado = perfil != null ? perfil.equipado : null;
            ArticuloTiendaAula capa = prueba != null && prueba.tipo == "capa" ? prueba : BuscarPieza(estado, guardado != null ? guardado.capa : null, "capa");
            ArticuloTiendaAula lentes = prueba != null && prueba.tipo == "lentes" ? prueba : BuscarPieza(estado, guardado != null ? guardado.lentes : null, "lentes");
            ArticuloTiendaAula bigote = prueba != null && prueba.tipo == "bigote" ? prueba : BuscarPieza(estado, guardado != null ? guardado.bigote : null, "bigote");
            // The back layer is rebuilt when the glow flag, the glow colour or the cape id
            // differs. Resplandor doubles as the cached glow colour.
            if (luzActual != luz || fondo.Resplandor != tinte || capaActual != (capa != null ? capa.id : null))
            {
                luzActual = luz;
                capaActual = capa != null ? capa.id : null;
                fondo.Resplandor = tinte;
                fondo.Luz = luz;
                fondo.Capa = capa;
                fondo.SetVerticesDirty();
            }
            // Glasses and moustache share the front layer, so a change to either rebuilds both.
            if (lentesActual != (lentes != null ? lentes.id : null)
                || bigoteActual != (bigote != null ? bigote.id : null))
            {
                lentesActual = lentes != null ? lentes.id : null;
                bigoteActual = bigote != null ? bigote.id : null;
                frente.Lentes = lentes;
                frente.Bigote = bigote;
                frente.SetVerticesDirty();
            }
        }

        private void OnDestroy()
        {
            if (material != null) Destroy(material);
        }

        /// <summary>
        /// Shared by Montar and by callers that need a standalone layer, for example one given a
        /// single item through PresentarPieza. Raycasts are disabled so the layer never intercepts
        /// clicks.
        /// </summary>
        internal static RopaGotita CapaGrafica(RectTransform raiz, string nombre)
        {
            RectTransform nodo = EstiloMovil.Nodo(raiz, nombre);
            EstiloMovil.Llenar(nodo, 0f);
            RopaGotita grafica = nodo.gameObject.AddComponent<RopaGotita>();
            grafica.raycastTarget = false;
            return grafica;
        }

        /// <summary>
        /// Returns the first catalogue entry matching both id and type. It returns null for an
        /// empty id, a missing state or catalogue, or no match.
        /// </summary>
        private static ArticuloTiendaAula BuscarPieza(EstadoAula estado, string id, string tipo)
        {
            if (string.IsNullOrEmpty(id) || estado == null || estado.catalogo == null) return null;
            foreach (ArticuloTiendaAula item in estado.catalogo)
                if (item != null && item.id == id && item.tipo == tipo) return item;
            return null;
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    internal sealed class RopaGotita : MaskableGraphic
    {
        /// <summary>
        /// Set directly by VistaGotita or through PresentarPieza; a null slot skips that accessory
        /// when the mesh is built.
        /// </summary>
        internal ArticuloTiendaAula Capa;
        internal ArticuloTiendaAula Lentes;
        internal ArticuloTiendaAula Bigote;
        internal bool Luz;
        /// <summary>
        /// Hex colour for the halo, drawn only when Luz is true and this string parses.
        /// </summary>
        internal string Resplandor;

        /// <summary>
        /// Zero-size unless PresentarPieza has run. A non-zero width switches the layer into a
        /// zoomed close-up of one item and also enables extra cape panels.
        /// </summary>
        private Rect encuadrePieza;
        private VertexHelper vertices;
        private Rect rect;

        protected override void OnPopulateMesh(VertexHelper destino) => ConstruirMalla(destino, GetPixelAdjustedRect());

        /// <summary>
        /// Frames one item to fill the panel using a fixed sub-rectangle of the 256 grid per type.
        /// An unknown type leaves the frame unchanged but still marks the mesh dirty.
        /// </summary>
        internal void PresentarPieza(ArticuloTiendaAula item)
        {
            switch (item.tipo)
            {
                case "capa": Capa = item; encuadrePieza = new Rect(16f, 94f, 224f, 132f); break;
                case "lentes": Lentes = item; encuadrePieza = new Rect(58f, 99f, 140f, 58f); break;
                case "bigote": Bigote = item; encuadrePieza = new Rect(100f, 127f, 56f, 32f); break;
            }
            SetVerticesDirty();
        }

        /// <summary>
        /// The glow goes down first so the cape, glasses and moustache overlap it in that order.
        /// The helper reference is cleared at the end so it is never kept between rebuilds.
        /// </summary>
        internal void ConstruirMalla(VertexHelper destino, Rect superficie)
        {
            destino.Clear();
            vertices = destino;
            rect = encuadrePieza.width > 0f ? AjustarEncuadre(superficie, encuadrePieza) : superficie;
            Color resplandor;
            if (Luz && ColorUtility.TryParseHtmlString(Resplandor, out resplandor))
                Halo(new Vector2(128f, 128f), new Vector2(108f, 112f), resplandor);
            if (Capa != null) PintarCapa();
            if (Lentes != null) PintarLentes();
            if (Bigote != null) PintarBigote();
            vertices = null;
        }

        // Convierte el retículo canónico de 0 a 256 en coordenadas de la superficie, escalando
        // el encuadre de la pieza para que ocupe el panel desde su centro.
        private static Rect AjustarEncuadre(Rect superficie, Rect encuadre)
        {
            // The scale fits the item's frame inside the surface, and the returned rect is the
            // full 256 grid at that scale, offset so the frame's centre lands on the surface
            // centre. For example, with the glasses frame (centre 128,128) on a 100x100 surface at
            // the origin, the scale is 100/140 ≈ 0.714. The grid rect then starts at about -41.4
            // with a size of 182.8, and grid point (128,128) maps to (50,50).
            float escala = Mathf.Min(superficie.width / encuadre.width, superficie.height / encuadre.height);
            return new Rect(
                superficie.center.x - encuadre.center.x * escala,
                superficie.center.y + (encuadre.center.y - 256f) * escala,
                256f * escala,
                256f * escala);
        }

        private void PintarCapa()
        {
            Color tela = Tono(Capa.color, new Color32(44, 101, 149, 255));
            // The lining defaults to a darker shade of the cloth. Multiplying a Color also scales
            // alpha, so alpha is forced back to 1 below.
            Color forro = Tono(Capa.forro, tela * 0.65f);
            Color acento = Tono(Capa.acento, Color.white);
            forro.a = 1f;
            // Per style, x widens the hem outward from centre and y lowers the hem; a negative y,
            // as in "deportiva", raises it. An unknown style uses (25,4).
            Vector2 corte = Capa.estilo == "heroica" ? new Vector2(46f, 20f)
                : Capa.estilo == "ceremonia" || Capa.estilo == "mentor" ? new Vector2(30f, 23f)
                : Capa.estilo == "exploracion" || Capa.estilo == "modular" ? new Vector2(34f, 6f)
                : Capa.estilo == "deportiva" || Capa.estilo == "impermeable" ? new Vector2(31f, -12f)
                : Capa.estilo == "sastreria" ? new Vector2(27f, 13f)
                : new Vector2(25f, 4f);
            Color pliegue = Color.Lerp(tela, acento, 0.43f);
            // The central back panel and collar are drawn only in the close-up framing, where the
            // cape is shown on its own.
            if (encuadrePieza.width > 0f)
            {
                Vector2 labioIzquierdo = PuntoCapa(-1, 37f, 105f);
                Vector2 labioDerecho = PuntoCapa(1, 37f, 105f);
                Tela(tela, new Vector2(128f, 150f), new[] {
                    labioIzquierdo, new Vector2(128f, 116f), labioDerecho,
                    new Vector2(150f, 162f), new Vector2(146f, 184f + corte.y),
                    new Vector2(126f, 180f + corte.y), new Vector2(107f, 188f + corte.y),
                    new Vector2(106f, 162f),
                });
                Linea(new Vector2(128f, 120f), new Vector2(125f, 177f + corte.y), 2.4f, pliegue);
            }
            for (int lado = -1; lado <= 1; lado += 2)
            {
                // The left side hangs 4 units lower and the right 3 units higher than the style's
                // drop, giving an asymmetric hem.
                float descenso = corte.y + (lado == -1 ? 4 : -3);
                Vector2 cuello = PuntoCapa(lado, 37f, 105f);
                Vector2 hombro = PuntoCapa(lado, 51f + corte.x * 0.48f, 145f);
                // The hem opening sits 62 + x from centre. For "heroica" that is 108, so about x =
                // 20 on the left and 236 on the right.
                Vector2 abertura = PuntoCapa(lado, 62f + corte.x, 182f + descenso);
                Vector2 fondo = PuntoCapa(lado, 49f + corte.x * 0.73f, 178f + descenso);
                Vector2 bajo = PuntoCapa(lado, 32f + corte.x * 0.45f, 187f + descenso);
                Vector2 lateral = PuntoCapa(lado, 12f, 177f + descenso);
                Vector2 centro = PuntoCapa(lado, 43f, 157f);
                Tela(forro, centro, cuello, hombro, abertura, fondo, bajo, lateral);

                Vector2 solapado = Vector2.Lerp(abertura, hombro, 0.22f);
                Vector2 bordeInferior = Vector2.Lerp(bajo, cuello, 0.18f);
                Vector2 bordeLateral = Vector2.Lerp(fondo, cuello, 0.17f);
                // The outer cloth is a slightly shrunken copy of the lining outline pulled toward
                // the collar, so a rim of lining stays visible along the edges.
                Tela(tela, Vector2.Lerp(centro, cuello, 0.12f), cuello, solapado, bordeLateral, bordeInferior, lateral);
                Vector2 puntada = Vector2.Lerp(hombro, solapado, 0.12f);
                Vector2 puntadaCurva = Vector2.Lerp(bordeLateral, solapado, 0.08f);
                Vector2 anterior = puntada;
                // Eight segments approximate a curved accent stitch along a quadratic curve.
                for (int paso = 1; paso <= 8; paso++)
                {
                    Vector2 siguiente = Curva(puntada, Vector2.Lerp(solapado, centro, 0.18f), puntadaCurva, paso / 8f);
                    Linea(anterior, siguiente, 1.65f, acento);
                    anterior = siguiente;
                }
                Linea(Vector2.Lerp(cuello, hombro, 0.62f), bordeInferior, 2.3f, pliegue);
                // Grid-like patterns add four thin seams at 42%, 55%, 68% and 81% across the side
                // panel.
                if (Capa.patron == "paneles" || Capa.patron == "bloques" || Capa.patron == "cuadricula" || Capa.patron == "espiga")
                    for (int paso = 0; paso < 4; paso++)
                    {
                        float porcentaje = 0.42f + 0.13f * paso;
                        Linea(Vector2.Lerp(hombro, solapado, porcentaje), Vector2.Lerp(centro, bordeInferior, porcentaje), 0.8f, pliegue);
                    }
            }
            if (encuadrePieza.width > 0f)
            {
                Linea(new Vector2(105f, 109f), new Vector2(128f, 116f), 3.1f, acento);
                Linea(new Vector2(128f, 116f), new Vector2(151f, 109f), 3.1f, acento);
            }
        }

        private static Vector2 PuntoCapa(int lado, float distancia, float alto) =>
            new Vector2(128f + lado * distancia, alto);

        /// <summary>
        /// Rounds each corner of the outline with a quadratic curve that starts and ends 29% of the
        /// way toward its neighbours, sampled 5 times. The rim is then triangle-fanned from the
        /// centre. Seven points give 35 rim vertices and 35 triangles. The fan assumes every rim
        /// point is visible from the centre point.
        /// </summary>
        private void Tela(Color tinta, Vector2 centro, params Vector2[] puntos)
        {
            int inicio = vertices.currentVertCount;
            Agregar(centro, tinta);
            int total = puntos.Length;
            for (int i = 0; i < total; i++)
            {
                Vector2 pico = puntos[i];
                Vector2 entrada = Vector2.Lerp(pico, puntos[(i + total - 1) % total], 0.29f);
                Vector2 salida = Vector2.Lerp(pico, puntos[(i + 1) % total], 0.29f);
                for (int paso = 0; paso <= 4; paso++) Agregar(Curva(entrada, pico, salida, paso / 4f), tinta);
            }
            int cantidad = total * 5;
            for (int i = 0; i < cantidad; i++) vertices.AddTriangle(inicio, inicio + 1 + i, inicio + 1 + ((i + 1) % cantidad));
        }

        /// <summary>
        /// A quadratic Bezier evaluated by nested interpolation: t = 0 returns the entry point, t =
        /// 1 returns the exit point, and the control point only pulls the curve between them.
        /// </summary>
        private static Vector2 Curva(Vector2 entrada, Vector2 control, Vector2 salida, float t)
        {
            Vector2 a = Vector2.Lerp(entrada, control, t);
            Vector2 b = Vector2.Lerp(control, salida, t);
            return Vector2.Lerp(a, b, t);
        }

        private void PintarLentes()
        {
            Color armazon = Tono(Lentes.color, new Color32(13, 57, 69, 255));
            Color brillo = Tono(Lentes.acento, Color.white);
            Vector2 izquierda = new Vector2(96f, 128f);
            Vector2 derecha = new Vector2(160f, 128f);
            // Lens radii per style in grid units; unknown styles get the tallest, nearly round
            // lens.
            Vector2 radios = Lentes.estilo == "ovalados" ? new Vector2(22f, 17f)
                : Lentes.estilo == "rectangulares" ? new Vector2(23f, 19f)
                : Lentes.estilo == "deportivos" ? new Vector2(25f, 17f)
                : Lentes.estilo == "aviador" ? new Vector2(24f, 22f)
                : new Vector2(22f, 23f);
            // An exponent below 1 in PuntoMarco squares off the ellipse; 1 keeps a plain ellipse.
            float forma = Lentes.estilo == "rectangulares" || Lentes.estilo == "deportivos" ? 0.52f : 1f;
            Marco(izquierda, radios, armazon, forma);
            Marco(derecha, radios, armazon, forma);
            Linea(new Vector2(116f, 126f), new Vector2(140f, 126f), 3.1f, armazon);
            Linea(new Vector2(117f, 125f), new Vector2(139f, 125f), 0.9f, brillo);
            if (Lentes.estilo == "aviador") Linea(new Vector2(115f, 119f), new Vector2(141f, 119f), 2.1f, armazon);
            Linea(new Vector2(74f, 125f), new Vector2(65f, 120f), 2.6f, armazon);
            Linea(new Vector2(182f, 125f), new Vector2(191f, 120f), 2.6f, armazon);
        }

        private void PintarBigote()
        {
            Color pelo = Tono(Bigote.color, new Color32(70, 45, 39, 255));
            Color punta = Tono(Bigote.acento, Color.white);
            // Grid y grows downward, so a larger drop pulls the lower edge further down, and
            // "curvado" lifts the tip higher with 135 instead of 141.
            float caida = Bigote.estilo == "discreto" ? 4 : 8;
            for (int lado = -1; lado <= 1; lado += 2)
            {
                float subida = Bigote.estilo == "curvado" ? 135 : 141;
                // Mirrored per side via lado = -1 or 1, with the fan centre slightly off the
                // midline for each half.
                Vector2 cuerpo = new Vector2(128 + lado * 10, 143);
                Poligono(pelo, cuerpo, new Vector2(128, 142), new Vector2(128 + lado * 7, 139),
                    new Vector2(128 + lado * 15, 142), new Vector2(128 + lado * 23, subida),
                    new Vector2(128 + lado * 21, 146), new Vector2(128 + lado * 13, 144 + caida),
                    new Vector2(128 + lado * 5, 147), new Vector2(128, 144));
                Linea(new Vector2(128 + lado * 5, 142), new Vector2(128 + lado * 13, 144), 1f, punta);
            }
        }

        /// <summary>
        /// Draws a ring between 58% and 100% of the radii in 32 segments. Each quad's inner edge
        /// gets alpha 0.38 and its outer edge alpha 0, so the glow fades outward.
        /// </summary>
        private void Halo(Vector2 centro, Vector2 radios, Color color)
        {
            Color externo = color; externo.a = 0f;
            color.a = 0.38f;
            const int pasos = 32;
            for (int i = 0; i < pasos; i++)
            {
                Vector2 a = PuntoMarco(centro, radios, 1f, i, pasos);
                Vector2 b = PuntoMarco(centro, radios, 1f, i + 1, pasos);
                Vector2 radiosInternos = radios * 0.58f;
                Cuadro(PuntoMarco(centro, radiosInternos, 1f, i, pasos), a, b,
                    PuntoMarco(centro, radiosInternos, 1f, i + 1, pasos), color, externo);
            }
        }

        private void Marco(Vector2 centro, Vector2 radios, Color tinta, float forma)
        {
            const int pasos = 24;
            for (int i = 0; i < pasos; i++)
                Linea(PuntoMarco(centro, radios, forma, i, pasos),
                    PuntoMarco(centro, radios, forma, i + 1, pasos), 3.2f, tinta);
        }

        /// <summary>
        /// A superellipse point: raising |cos| and |sin| to forma while keeping their signs. At 45°
        /// with forma 0.52, 0.707 becomes about 0.835, pushing points toward the corners.
        /// </summary>
        private static Vector2 PuntoMarco(Vector2 centro, Vector2 radios, float forma, int paso, int total)
        {
            float angulo = paso * Mathf.PI * 2f / total;
            float cos = Mathf.Cos(angulo);
            float sen = Mathf.Sin(angulo);
            return centro + new Vector2(Mathf.Sign(cos) * Mathf.Pow(Mathf.Abs(cos), forma) * radios.x,
                Mathf.Sign(sen) * Mathf.Pow(Mathf.Abs(sen), forma) * radios.y);
        }

        private void Linea(Vector2 a, Vector2 b, float ancho, Color color)
        {
            // The quad is offset half the width to each side of the segment. If a equals b, the
            // direction is zero and the quad collapses to nothing.
            Vector2 dir = (b - a).normalized;
            Vector2 lateral = new Vector2(-dir.y, dir.x) * (ancho * 0.5f);
            Cuadro(a + lateral, a - lateral, b - lateral, b + lateral, color, color);
        }

        // Cuadrilátero degradado: los vértices a y d llevan la tinta interna y b y c la externa.
        private void Cuadro(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color interno, Color externo)
        {
            int primero = vertices.currentVertCount;
            Agregar(a, interno); Agregar(b, externo); Agregar(c, externo); Agregar(d, interno);
            vertices.AddTriangle(primero, primero + 1, primero + 2);
            vertices.AddTriangle(primero, primero + 2, primero + 3);
        }

        private void Poligono(Color color, Vector2 centro, params Vector2[] contorno)
        {
            // A plain fan with no corner rounding, unlike Tela. Triangles are closed by wrapping
            // the last outline point back to the first.
            int inicio = vertices.currentVertCount;
            Agregar(centro, color);
            foreach (Vector2 punto in contorno) Agregar(punto, color);
            for (int i = 0; i < contorno.Length; i++) vertices.AddTriangle(inicio, inicio + 1 + i, inicio + 1 + ((i + 1) % contorno.Length));
        }

        private void Agregar(Vector2 posicion, Color color)
        {
            // Maps grid coordinates to the current rect with y flipped: grid (0,0) is the top-left
            // corner and (256,256) is the bottom-right.
            vertices.AddVert(new Vector3(
                rect.xMin + rect.width * posicion.x / 256f,
                rect.yMax - rect.height * posicion.y / 256f), color, Vector2.zero);
        }

        /// <summary>
        /// Falls back to the default for a null, empty or unparseable hex string.
        /// </summary>
        private static Color Tono(string hex, Color defecto)
        {
            Color resultado;
            return string.IsNullOrEmpty(hex) || !ColorUtility.TryParseHtmlString(hex, out resultado) ? defecto : resultado;
        }
    }
}
