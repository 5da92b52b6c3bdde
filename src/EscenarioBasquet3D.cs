/*
 * Builds and runs a separate 3D view of a basketball court. An orthographic camera renders the
 * objects on layer 31 into a RenderTexture. A RawImage shows that texture, stretched behind the
 * board's other UI children. Montar attaches the component and runs Preparar, which creates the
 * lights, shared meshes and materials, the two water-drop characters and the trajectory guide,
 * then calls Configurar with MotorBasquetMovil's defaults. Configurar rebuilds the court, park,
 * platforms and hoops whenever the layout changes, maps engine coordinates (y grows downward, 0.01
 * m per unit) through Posicion and Altura, and reframes the camera. The other internal methods
 * only move, show or recolor objects that already exist, and OnDestroy releases the registered
 * meshes, the materials and the render texture.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    // Interpreta la cancha tridimensional del básquet.
    // FisicaBasquet3D conserva el reloj, la física y las reglas; esta vista solo
    // materializa su estado con modelos, volúmenes y una cámara dedicada.
    internal sealed class EscenarioBasquet3D : MonoBehaviour
    {
        /// <summary>
        /// Resources folder prefix shared by the park atlas texture and every prefab ColocarKayKit
        /// loads; a piece is found by appending its prefab name.
        /// </summary>
        private const string RecursosParque = "TaldaLia/BasquetKayKit/";
        /// <summary>
        /// Material for the combined city lot. It stays null when the atlas texture is missing, and
        /// DibujarLoteParque then skips that lot.
        /// </summary>
        private Material ciudadKayKit;
        private Material pavimentoParque;
        private Material andadorParque;
        private Material graderiaParque;
        private Material barandalParque;
        /// <summary>
        /// Palette shared across methods. Agua and Coral are also the starting drop colors, and
        /// AplicarVariante's fallback branch uses them again.
        /// </summary>
        private static readonly Color Agua = new Color32(113, 231, 242, 255);
        private static readonly Color Menta = new Color32(105, 236, 210, 255);
        private static readonly Color Coral = new Color32(255, 178, 124, 255);
        private static readonly Color Marfil = new Color32(210, 239, 247, 255);
        private static readonly Color OroDiana = new Color32(255, 189, 59, 255);
        private static readonly Color AciertoDiana = new Color32(106, 243, 174, 255);
        /// <summary>
        /// Practice-drop tint chosen by AplicarVariante; this view only stores it and never applies
        /// it to a material itself.
        /// </summary>
        internal Color ColorGotaPractica { get; private set; } = Agua;
        /// <summary>
        /// Nodo puts every created object on this layer. The camera's culling mask and each light's
        /// mask contain only this layer, so the dedicated camera draws only these objects and the
        /// lights affect only them.
        /// </summary>
        private const int CapaCancha = 31;
        /// <summary>
        /// Metres per engine unit: an engine width of 1000 becomes 10 m of court.
        /// </summary>
        private const float Unidad = 0.01f;

        // Profundidad del pavimento de la pista, centrado en el plano del tiro.
        private const float ProfundidadCancha = 4.5f;

        /// <summary>
        /// Meshes that live as long as the component: primitives, drop parts, wind strokes and the
        /// target ring. They are destroyed only in OnDestroy.
        /// </summary>
        private readonly List<Mesh> mallas = new List<Mesh>();
        /// <summary>
        /// Every material made by Pintura ends up here and is destroyed in OnDestroy.
        /// </summary>
        private readonly List<Material> materiales = new List<Material>();
        /// <summary>
        /// Meshes built for the current layout. Configurar frees them through SoltarMallasCancha
        /// before each rebuild.
        /// </summary>
        private readonly List<Mesh> mallasCancha = new List<Mesh>();
        private Camera camara;
        private RenderTexture imagen;
        private RectTransform pantalla;
        private Transform mundo;
        private Transform cancha;
        private Mesh cubo;
        private Mesh esfera;
        private Mesh gota;
        private Shader shader;
        private Material baseCancha;
        private Material bordeCancha;
        private Material mitadIzquierda;
        private Material mitadDerecha;
        private Material linea;
        private Material colorLocal;
        private Material colorRival;
        private Material red;
        private Material estructura;
        private Material tablero;
        private Material brilloTablero;
        private Material cara;
        private Material reflejo;
        private Material materialIzquierdo;
        private Material materialDerecho;
        private Material materialDiana;
        private GameObject gotaIzquierda;
        private GameObject gotaDerecha;
        private Transform visualIzquierdo;
        private Transform visualDerecho;
        private SalpicaduraBasquet3D salpicadura;
        private Transform diana;
        private Transform destellosDiana;
        /// <summary>
        /// Seven spheres sampling the predicted arc. The array length sets both the sample times in
        /// MostrarGuia and the size taper in Preparar.
        /// </summary>
        private readonly Transform[] puntosGuia = new Transform[7];
        private Transform guia;
        private Transform cintaViento;
        /// <summary>
        /// Four gust markers, which ColocarRafagas spaces a quarter of a cycle apart.
        /// </summary>
        private readonly Transform[] rafagas = new Transform[4];
        /// <summary>
        /// Last shown wind speed, kept so the direction flip is applied only when the speed
        /// changes.
        /// </summary>
        private float velocidadViento;
        /// <summary>
        /// Gust phase in cycles; LateUpdate advances it only while moverViento is set.
        /// </summary>
        private float relojViento;
        private bool moverViento;
        /// <summary>
        /// Null until the first AplicarVariante call, so that first call always applies its
        /// palette.
        /// </summary>
        private VarianteBasquet? paleta;
        internal Transform Mundo { get { return mundo; } }
        internal GameObject GotaIzquierda { get { return gotaIzquierda; } }
        internal GameObject GotaDerecha { get { return gotaDerecha; } }
        internal Camera Camara { get { return camara; } }
        internal RectTransform Pantalla { get { return pantalla; } }
        /// <summary>
        /// Last values passed to Configurar. They serve the unchanged-layout check, and Posicion,
        /// Plataforma and MostrarGuia use them to map engine coordinates.
        /// </summary>
        private float anchoActual;
        private float altoActual;
        private float sueloActual;
        private PuntoTiro aroIzquierdoActual;
        private PuntoTiro aroDerechoActual;
        private float anchoIzquierdoActual;
        private float anchoDerechoActual;
        private Rect plataformaIzquierdaActual;
        private Rect plataformaDerechaActual;
        /// <summary>
        /// Base tone of the right-side accent material. MostrarAcierto lightens from it, so it must
        /// be updated whenever a variant recolors colorRival.
        /// </summary>
        private Color tonoAroRival = Coral;

        // El parque y sus gradas se combinan en un lote de mallas por material y se dibujan
        // sin colisiones; las piezas de KayKit comparten un único lote.
        private void PrepararMaterialesDelParque()
        {
            // Pintura builds from the shader field, so these materials can only be made after
            // Preparar has chosen the shader, which is where this is called.
            pavimentoParque = Pintura("Asfalto del parque", new Color32(33, 45, 61, 255), 0.16f);
            andadorParque = Pintura("Adoquín de acceso", new Color32(86, 106, 119, 255), 0.16f);
            graderiaParque = Pintura("Gradas de hormigón", new Color32(49, 76, 93, 255), 0.24f);
            barandalParque = Pintura("Señales del andador", new Color32(218, 162, 104, 255), 0.27f);
            // The atlas is optional. Without it ciudadKayKit is never created and all loaded
            // prefab pieces stay undrawn, though the plain park blocks still render.
            Texture2D atlas = Resources.Load<Texture2D>(RecursosParque + "citybits_texture");
            if (atlas != null)
            {
                ciudadKayKit = Pintura("Parque urbano de KayKit", new Color32(146, 163, 181, 255), 0.18f);
                ciudadKayKit.mainTexture = atlas;
            }
        }

        /// <summary>
        /// Builds the park behind the court under a node parented to cancha, so Configurar destroys
        /// it with the rest of the layout. Plain boxes go into one lot per material and prefab
        /// pieces into a single city lot; each lot becomes one combined mesh.
        /// </summary>
        private void ConstruirParque(float ancho, float suelo)
        {
            float yCancha = Altura(suelo);
            float anchoMetros = ancho * Unidad;
            // The park's horizontal spread follows the court width in metres, kept between 0.75
            // and 1.55. An ancho of 1000 gives 10 m and a scale of 1.0; an ancho of 2000 would
            // give 2.0 and be clamped to 1.55.
            float escala = Mathf.Clamp(anchoMetros / 10f, 0.75f, 1.55f);
            Transform parque = Nodo("Parque de Básquet", cancha).transform;
            Dictionary<Material, List<CombineInstance>> superficies =
                new Dictionary<Material, List<CombineInstance>>();
            // The ground slab and walkway strips reach past the court ends by fixed metres and sit
            // below the court floor yCancha. Positive z lies behind the court, because the camera
            // looks from negative z.
            AgregarBloqueParque(superficies, pavimentoParque,
                new Vector3(0f, yCancha - 0.62f, 1.9f), new Vector3(anchoMetros + 6.8f, 0.35f, 12.4f));
            AgregarBloqueParque(superficies, andadorParque,
                new Vector3(0f, yCancha - 0.26f, 2.94f), new Vector3(anchoMetros + 2.1f, 0.16f, 1.35f));
            AgregarBloqueParque(superficies, andadorParque,
                new Vector3(0f, yCancha - 0.26f, 4.96f), new Vector3(anchoMetros + 5.8f, 0.16f, 1.25f));
            AgregarBloqueParque(superficies, andadorParque,
                new Vector3(0f, yCancha - 0.29f, 7.82f), new Vector3(anchoMetros + 7.2f, 0.16f, 3.7f));
            AgregarBloqueParque(superficies, barandalParque,
                new Vector3(0f, yCancha - 0.15f, 2.66f), new Vector3(anchoMetros + 1f, 0.03f, 0.07f));
            List<CombineInstance> ciudad = new List<CombineInstance>();
            // One stand per team color. colorLocal and colorRival also become lot keys, so
            // recoloring those materials later recolors the stands' front trim too.
            Graderia(superficies, ciudad, -2.9f * escala, yCancha, escala, colorLocal);
            Graderia(superficies, ciudad, 2.65f * escala, yCancha, escala, colorRival);
            // The third argument is the height in metres. Buildings also get a scaled width and a
            // 180 degree turn, while pieces passed no width keep their own proportions.
            ColocarKayKit(ciudad, "building_A", new Vector3(-7.15f * escala, yCancha - 0.21f, 7.75f), 2.92f, 2.26f * escala, 180f);
            ColocarKayKit(ciudad, "building_F", new Vector3(-4.72f * escala, yCancha - 0.21f, 7.62f), 3.20f, 2.47f * escala, 180f);
            ColocarKayKit(ciudad, "building_C", new Vector3(-2.15f * escala, yCancha - 0.21f, 7.78f), 2.75f, 2.66f * escala, 180f);
            ColocarKayKit(ciudad, "building_H", new Vector3(0.8f * escala, yCancha - 0.21f, 8.02f), 3.25f, 2.98f * escala, 180f);
            ColocarKayKit(ciudad, "building_A", new Vector3(3.6f * escala, yCancha - 0.21f, 7.66f), 2.85f, 2.48f * escala, 180f);
            ColocarKayKit(ciudad, "tree_B", new Vector3(-5.88f * escala, yCancha - 0.18f, 4.86f), 2.16f);
            ColocarKayKit(ciudad, "tree_D", new Vector3(0.13f, yCancha - 0.18f, 5.17f), 1.46f);
            ColocarKayKit(ciudad, "tree_B", new Vector3(4.46f * escala, yCancha - 0.18f, 5.18f), 2.12f);
            ColocarKayKit(ciudad, "bush", new Vector3(-6.68f * escala, yCancha - 0.18f, 4.92f), 0.56f);
            ColocarKayKit(ciudad, "bush", new Vector3(1.02f, yCancha - 0.18f, 5.17f), 0.44f);
            ColocarKayKit(ciudad, "bush", new Vector3(5.25f * escala, yCancha - 0.18f, 5.18f), 0.64f);
            ColocarKayKit(ciudad, "streetlight", new Vector3(-4.91f * escala, yCancha - 0.18f, 3.45f), 2.24f, 0f, -12f);
            ColocarKayKit(ciudad, "streetlight", new Vector3(4.68f * escala, yCancha - 0.18f, 3.47f), 2.10f, 0f, 12f);
            ColocarKayKit(ciudad, "park_wall_straight", new Vector3(-3.72f * escala, yCancha - 0.18f, 5.47f), 0.42f, 3.45f * escala);
            ColocarKayKit(ciudad, "park_wall_straight", new Vector3(2.38f * escala, yCancha - 0.18f, 5.52f), 0.42f, 2.15f * escala);
            // Each material lot becomes one mesh and one renderer; the city lot is drawn last with
            // the atlas material.
            foreach (KeyValuePair<Material, List<CombineInstance>> grupo in superficies)
                DibujarLoteParque(grupo.Key.name, parque, grupo.Value, grupo.Key);
            DibujarLoteParque("Parque urbano y gradas de KayKit", parque, ciudad, ciudadKayKit);
        }

        private void Graderia(Dictionary<Material, List<CombineInstance>> superficies,
            List<CombineInstance> ciudad, float x, float y, float escala, Material acento)
        {
            // Three stepped tiers at z 3.43, 4.01 and 4.59, with heights 0.25, 0.49 and 0.73. Each
            // block's centre is half its height below its top, so every tier stands on the same
            // base at y - 0.18.
            float ancho = 3.18f * escala;
            for (int banco = 0; banco < 3; banco++)
            {
                float z = 3.43f + 0.58f * banco;
                float altura = 0.25f + 0.24f * banco;
                float yCima = y - 0.18f + altura;
                AgregarBloqueParque(superficies, graderiaParque,
                    new Vector3(x, yCima - altura / 2f, z), new Vector3(ancho, altura, 0.65f));
                // A thin trim runs along each tier's camera-facing edge, just under its top; only
                // the lowest tier uses the team accent.
                AgregarBloqueParque(superficies, banco == 0 ? acento : andadorParque,
                    new Vector3(x, yCima - 0.047f, z - 0.328f),
                    new Vector3(ancho - 0.12f, 0.049f, 0.029f));
                // A bench sits on each tier top, slightly behind its centre, stretched to 74% of
                // the tier width.
                ColocarKayKit(ciudad, "bench", new Vector3(x, yCima, z + 0.018f),
                    0.43f, ancho * 0.74f);
            }
        }

        private void AgregarBloqueParque(Dictionary<Material, List<CombineInstance>> superficies,
            Material material, Vector3 centro, Vector3 dimensiones)
        {
            // Lots are created on first use of a material. The unit cube scaled by dimensiones
            // makes the box exactly that size in metres, centred on centro.
            List<CombineInstance> lote;
            if (!superficies.TryGetValue(material, out lote))
            {
                lote = new List<CombineInstance>();
                superficies.Add(material, lote);
            }
            lote.Add(new CombineInstance
            {
                mesh = cubo,
                transform = Matrix4x4.TRS(centro, Quaternion.identity, dimensiones)
            });
        }

        // Todos los edificios, árboles y luces son recursos de KayKit combinados antes de su
        // primer dibujo. El ancho y la altura finales corresponden a metros de la pista,
        // por lo que varían con el tamaño actual de la cancha.
        private static void ColocarKayKit(List<CombineInstance> lote, string pieza,
            Vector3 posicion, float altura, float ancho = 0f, float giro = 0f)
        {
            // A missing prefab is skipped silently, so a renamed piece simply disappears from the
            // park.
            GameObject objeto = Resources.Load<GameObject>(RecursosParque + pieza);
            if (objeto == null) return;
            MeshFilter[] mallas = objeto.GetComponentsInChildren<MeshFilter>();
            // Maps each child mesh into the prefab root's space and then turns it by giro about
            // the vertical axis, so the measured bounds already include the rotation.
            Matrix4x4 aRaiz = Matrix4x4.Rotate(Quaternion.Euler(0f, giro, 0f)) * objeto.transform.worldToLocalMatrix;
            Bounds limites = new Bounds();
            // primero becomes true once a readable mesh has been measured. The first bounds are
            // assigned rather than encapsulated, because a default Bounds sits at the origin and
            // would stretch the box to include it.
            bool primero = false;
            foreach (MeshFilter filtro in mallas)
            {
                Mesh malla = filtro.sharedMesh;
                // CombineMeshes needs CPU-readable data, so meshes without read access are left
                // out of both the measurement and the lot.
                if (malla == null || !malla.isReadable) continue;
                Bounds transformado = LimitesTransformados(malla.bounds,
                    aRaiz * filtro.transform.localToWorldMatrix);
                if (primero) limites.Encapsulate(transformado);
                else limites = transformado;
                primero = true;
            }
            // With nothing measurable, or a piece with no height, there is nothing to scale by, so
            // the piece is dropped.
            if (!primero || limites.size.y <= 0f) return;
            // Uniform scale first, so the piece's height becomes altura metres; a width request
            // then overrides only x. Bounds 2 m tall and 4 m wide with altura 3 and ancho 2 give a
            // scale of (0.5, 1.5, 1.5).
            Vector3 escala = Vector3.one * (altura / limites.size.y);
            if (ancho > 0f && limites.size.x > 0f) escala.x = ancho / limites.size.x;
            // Bottom centre of the piece. Subtracting it after scaling moves that point onto
            // posicion, so each piece stands on the given height.
            Vector3 apoyo = new Vector3(limites.center.x, limites.min.y, limites.center.z);
            Matrix4x4 destino = Matrix4x4.TRS(posicion - Vector3.Scale(apoyo, escala),
                Quaternion.identity, escala);
            foreach (MeshFilter filtro in mallas)
            {
                Mesh malla = filtro.sharedMesh;
                if (malla == null || !malla.isReadable) continue;
                Matrix4x4 matriz = destino * aRaiz * filtro.transform.localToWorldMatrix;
                // One instance per submesh, since each CombineInstance carries one submesh; all of
                // them later merge under a single material.
                for (int i = 0; i < malla.subMeshCount; i++)
                    lote.Add(new CombineInstance { mesh = malla, subMeshIndex = i, transform = matriz });
            }
        }

        /// <summary>
        /// Axis-aligned box around a transformed box: each transformed half-axis adds its absolute
        /// components to the new extents. A 90 degree turn about y maps extents (1, 2, 3) to (3, 2,
        /// 1).
        /// </summary>
        private static Bounds LimitesTransformados(Bounds origen, Matrix4x4 matriz)
        {
            Vector3 x = matriz.MultiplyVector(Vector3.right * origen.extents.x);
            Vector3 y = matriz.MultiplyVector(Vector3.up * origen.extents.y);
            Vector3 z = matriz.MultiplyVector(Vector3.forward * origen.extents.z);
            Vector3 extents = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
                Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
            return new Bounds(matriz.MultiplyPoint3x4(origen.center), extents * 2f);
        }

        private void DibujarLoteParque(string nombre, Transform parque,
            List<CombineInstance> lote, Material material)
        {
            // Empty lots and null materials are skipped. The instances merge into one submesh with
            // their matrices applied.
            if (material == null || lote.Count == 0) return;
            Mesh mallaLote = new Mesh { name = nombre };
            mallaLote.CombineMeshes(lote.ToArray(), true, true);
            // UploadMeshData(true) drops the CPU copy, so the result can no longer be read or
            // combined. It is registered as a court mesh and freed on the next rebuild.
            mallaLote.UploadMeshData(true);
            Dibujar(nombre, parque, Vector3.zero, Registrar(mallaLote, true),
                Vector3.one, material);
        }

        /// <summary>
        /// Entry point that adds the component to the board's object and runs Preparar at once, so
        /// callers receive a ready scene. OnEnable already fires during AddComponent, before
        /// Preparar has created mundo.
        /// </summary>
        internal static EscenarioBasquet3D Montar(RectTransform tablero)
        {
            EscenarioBasquet3D escenario = tablero.gameObject.AddComponent<EscenarioBasquet3D>();
            escenario.Preparar();
            return escenario;
        }

        /// <summary>
        /// Creation order matters here. The shader must be chosen before any Pintura call, and the
        /// primitive meshes must exist before the characters, guide and court use them. Configurar
        /// runs last because it needs the camera, materials and meshes.
        /// </summary>
        private void Preparar()
        {
            // RawImage stretched over the whole board to show the camera's texture.
            GameObject vista = new GameObject("Vista 3D", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            pantalla = (RectTransform)vista.transform;
            pantalla.SetParent(transform, false);
            // En lista de dibujo, Unity empieza por el primer hermano. Queda detrás de cubiertas
            // visuales y plataformas; estas conservan sus áreas de toque encima de la pista.
            pantalla.SetAsFirstSibling();
            pantalla.anchorMin = Vector2.zero;
            pantalla.anchorMax = Vector2.one;
            pantalla.offsetMin = pantalla.offsetMax = Vector2.zero;
            RawImage superficie = vista.GetComponent<RawImage>();
            // Touches pass through the picture to whatever UI lies behind it.
            superficie.raycastTarget = false;

            // Scene-root node with no parent, holding the camera, lights, characters and court. It
            // is placed at z -70 in world space, and every child is positioned locally relative to
            // it.
            mundo = Nodo("Mundo 3D de Básquet", null).transform;
            mundo.position = new Vector3(0f, 0f, -70f);
            GameObject camaraObjeto = Nodo("Cámara de la cancha", mundo);
            camara = camaraObjeto.AddComponent<Camera>();
            camara.orthographic = true;
            camara.clearFlags = CameraClearFlags.SolidColor;
            camara.backgroundColor = new Color32(12, 26, 44, 255);
            camara.cullingMask = 1 << CapaCancha;
            camara.nearClipPlane = 0.15f;
            camara.farClipPlane = 50f;
            camara.allowHDR = false;
            // Fixed 960x576 target. The camera aspect (about 1.67) comes from it, not from the
            // on-screen rect the RawImage is stretched over.
            RenderTexture textura = new RenderTexture(960, 576, 24, RenderTextureFormat.ARGB32);
            textura.name = "Render de la cancha 3D";
            textura.antiAliasing = 2;
            textura.filterMode = FilterMode.Bilinear;
            textura.wrapMode = TextureWrapMode.Clamp;
            imagen = textura;
            camara.targetTexture = imagen;
            camara.aspect = (float)imagen.width / imagen.height;
            superficie.texture = imagen;

            // Iluminación única: suave, nítida y básica para preservar fluidez en Android.
            Iluminar("Luz principal", new Vector3(42f, -34f, 0f), new Color32(227, 249, 255, 255), 1.26f);
            Iluminar("Luz de relleno", new Vector3(25f, 156f, 0f), new Color32(147, 180, 255, 255), 0.72f);
            Iluminar("Luz frontal", new Vector3(12f, 14f, 0f), new Color32(192, 232, 251, 255), 0.47f);

            // The shader comes from a template material in Resources when one exists, otherwise
            // Standard, otherwise Sprites/Default. Pintura sets gloss and metal only when the
            // chosen shader has those properties.
            Material plantilla = Resources.Load<Material>("TaldaLia/MaterialCancha3D");
            shader = plantilla != null ? plantilla.shader : (Shader.Find("Standard") ?? Shader.Find("Sprites/Default"));
            // Primitive meshes shared by many renderers and kept across layout rebuilds.
            cubo = Registrar(CrearCubo(), false);
            esfera = Registrar(CrearEsfera(), false);
            gota = Registrar(CrearGota(), false);
            baseCancha = Pintura("Base de la cancha", new Color32(19, 38, 61, 255), 0.25f, 0.12f);
            bordeCancha = Pintura("Marco de la cancha", new Color32(62, 111, 142, 255), 0.48f, 0.19f);
            mitadIzquierda = Pintura("Pista izquierda", new Color32(31, 71, 88, 255), 0.35f);
            mitadDerecha = Pintura("Pista derecha", new Color32(40, 62, 88, 255), 0.35f);
            linea = Pintura("Líneas de la pista", new Color32(207, 219, 207, 255), 0.18f);
            colorLocal = Pintura("Canasta menta", Menta, 0.65f, 0.16f);
            colorRival = Pintura("Canasta coral", Coral, 0.65f, 0.16f);
            red = Pintura("Trama de las redes", Marfil, 0.30f);
            estructura = Pintura("Soportes", new Color32(58, 97, 122, 255), 0.45f, 0.26f);
            tablero = Pintura("Panel de las canastas", new Color32(138, 194, 217, 255), 0.68f);
            brilloTablero = Pintura("Cuadro del tablero", new Color32(218, 243, 250, 255), 0.42f);
            cara = Pintura("Expresión de la gotita", new Color32(10, 33, 59, 255), 0.65f);
            reflejo = Pintura("Reflejos de la gotita", new Color32(222, 255, 255, 255), 0.73f);
            materialIzquierdo = Pintura("Agua izquierda", Agua, 0.80f, 0.08f);
            materialDerecho = Pintura("Agua derecha", Coral, 0.80f, 0.08f);
            PrepararMaterialesDelParque();

            // Both characters use the drop mesh, but only the left one gets the splash component,
            // and PonerGota applies its deformation only on that side.
            gotaIzquierda = CrearPersonaje("Gota izquierda", materialIzquierdo, out visualIzquierdo);
            gotaDerecha = CrearPersonaje("Gota derecha", materialDerecho, out visualDerecho);
            salpicadura = SalpicaduraBasquet3D.Montar(gotaIzquierda, mundo, esfera, materialIzquierdo);
            guia = Nodo("Guía del gesto", mundo).transform;
            Material guiaMaterial = Pintura("Agua luminosa de la guía", new Color32(175, 249, 244, 255), 0.72f);
            for (int i = 0; i < puntosGuia.Length; i++)
            {
                // Sphere size tapers linearly from 0.12 at the first guide point to 0.052 at the
                // last; the fourth point is 0.086.
                float grosor = 0.12f + (0.052f - 0.12f) * i / (puntosGuia.Length - 1);
                puntosGuia[i] = Dibujar("Punto de trayectoria", guia, Vector3.zero, esfera,
                    Vector3.one * grosor, guiaMaterial).transform;
            }
            OcultarGuia();

            // This first call always builds, since cancha is still null. The platform rects are
            // 245 wide and 45 tall at x 20 and 735, with y taken from the engine constants.
            Configurar(MotorBasquetMovil.Ancho, MotorBasquetMovil.Alto, MotorBasquetMovil.Suelo,
                MotorBasquetMovil.AroPropio, MotorBasquetMovil.AnchoAro,
                MotorBasquetMovil.AroRival, MotorBasquetMovil.AnchoAro,
                new Rect(20f, MotorBasquetMovil.PlataformaIzquierda, 245f, 45f),
                new Rect(735f, MotorBasquetMovil.PlataformaDerecha, 245f, 45f));
        }

        private void OnEnable()
        {
            // The null check is needed because OnEnable runs inside Montar's AddComponent, before
            // mundo exists. mundo is not a child of this object, so its visibility follows the
            // component by hand.
            if (mundo != null) mundo.gameObject.SetActive(true);
        }

        private void OnDisable()
        {
            // Same reasoning as OnEnable: the separate 3D root has to be hidden explicitly.
            if (mundo != null) mundo.gameObject.SetActive(false);
        }

        private void LateUpdate()
        {
            // Spins the target lights 54 degrees per second in unscaled time, so they keep turning
            // when timeScale is zero.
            if (diana != null && diana.gameObject.activeSelf)
                destellosDiana.localRotation = Quaternion.Euler(0f,
                    Time.unscaledTime * 54f % 360f, 0f);
            if (cintaViento == null || !cintaViento.gameObject.activeSelf) return;
            // The gust phase advances |speed|/185 cycles per second in scaled time: speed 185
            // moves each gust across once per second, 370 twice. With animar off, the gusts are
            // still re-placed every frame but do not move.
            if (moverViento) relojViento += Time.deltaTime * Mathf.Abs(velocidadViento) / 185f;
            ColocarRafagas();
        }

        private void ColocarRafagas()
        {
            for (int i = 0; i < rafagas.Length; i++)
            {
                // Each gust is offset by i/4 of a cycle and wraps from 3.5 m back to -3.5 m. With
                // relojViento at 0.9, gust 0 is at 2.8 m and gust 1 wraps to phase 0.15, at -2.45
                // m.
                float recorrido = Mathf.Repeat(relojViento + (float)i / rafagas.Length, 1f);
                rafagas[i].localPosition = new Vector3(Mathf.Lerp(-3.5f, 3.5f, recorrido), 0f, 0f);
            }
        }

        private void OnDestroy()
        {
            // The texture is detached from the camera before it is released. Then the separate 3D
            // root (camera, lights, characters, court) is destroyed, followed by the meshes and
            // materials this view created.
            if (camara != null) camara.targetTexture = null;
            if (mundo != null) Destroy(mundo.gameObject);
            if (imagen != null)
            {
                imagen.Release();
                Destroy(imagen);
            }
            SoltarMallasCancha();
            foreach (Mesh malla in mallas) Destroy(malla);
            foreach (Material material in materiales) Destroy(material);
        }

        internal void Configurar(float ancho, float alto, float suelo, PuntoTiro aroIzquierdo,
            float anchoIzquierdo, PuntoTiro aroDerecho, float anchoDerecho,
            Rect plataformaIzquierda, Rect plataformaDerecha)
        {
            // Returns early only if a court exists and every argument exactly equals the stored
            // value, so repeating the same layout each frame costs nothing.
            if (cancha != null && ancho == anchoActual && alto == altoActual && suelo == sueloActual &&
                aroIzquierdo.X == aroIzquierdoActual.X && aroIzquierdo.Y == aroIzquierdoActual.Y &&
                aroDerecho.X == aroDerechoActual.X && aroDerecho.Y == aroDerechoActual.Y &&
                anchoIzquierdo == anchoIzquierdoActual && anchoDerecho == anchoDerechoActual &&
                plataformaIzquierda == plataformaIzquierdaActual && plataformaDerecha == plataformaDerechaActual)
                return;
            // The new layout is stored before rebuilding because Posicion, Plataforma and
            // MostrarGuia read these fields.
            anchoActual = ancho;
            altoActual = alto;
            sueloActual = suelo;
            aroIzquierdoActual = aroIzquierdo;
            aroDerechoActual = aroDerecho;
            anchoIzquierdoActual = anchoIzquierdo;
            anchoDerechoActual = anchoDerecho;
            plataformaIzquierdaActual = plataformaIzquierda;
            plataformaDerechaActual = plataformaDerecha;
            if (cancha != null)
            {
                // Destroy takes effect at the end of the frame, so the old court is deactivated
                // first to keep it from rendering beside the new one.
                cancha.gameObject.SetActive(false);
                Destroy(cancha.gameObject);
            }
            // Frees the previous layout's meshes, whose renderers were already deactivated above.
            SoltarMallasCancha();
            cancha = Nodo("Pista", mundo).transform;
            ConstruirParque(ancho, suelo);
            ConstruirPista(ancho, suelo);
            Plataforma(plataformaIzquierda, colorLocal, mitadIzquierda);
            Plataforma(plataformaDerecha, colorRival, mitadDerecha);
            Canasta(aroIzquierdo, anchoIzquierdo, -1, suelo, colorLocal);
            Canasta(aroDerecho, anchoDerecho, 1, suelo, colorRival);

            float yPiso = Altura(suelo);
            // The larger of three bounds wins. An ancho of 1000 gives 3.48, an alto of 600 gives
            // 2.94, and hoops 3 m over the floor give 3.74, so the view's half-height would be
            // 3.74 m.
            float yAlturaMaxima = Mathf.Max(Altura(aroIzquierdo.Y), Altura(aroDerecho.Y));
            // The camera aims at a point 0.9 m above the midpoint between the floor and the higher
            // hoop.
            Vector3 centro = new Vector3(0f, (yPiso + yAlturaMaxima) * 0.5f + 0.90f, 0f);
            // The camera sits 3 m right, 4.15 m up and 12.4 m in front of that point, about 13.4 m
            // away and well inside the 50 m far plane.
            camara.transform.localPosition = centro + new Vector3(3f, 4.15f, -12.4f);
            camara.transform.localRotation = Quaternion.LookRotation(centro - camara.transform.localPosition,
                Vector3.up);
            // Tres límites: el ancho de la pista, su alto y la altura de los aros sobre el piso.
            camara.orthographicSize = Mathf.Max(
                ancho * 0.00348f,
                alto * 0.0049f,
                (yAlturaMaxima - yPiso) * 0.78f + 1.4f
            );
        }

        internal void PonerGota(int lado, PuntoTiro punto, float profundidad, bool visible,
            Color color, Vector3 escala)
        {
            // lado 0 selects the left drop; any other value selects the right.
            GameObject objeto = lado == 0 ? gotaIzquierda : gotaDerecha;
            Transform modelo = lado == 0 ? visualIzquierdo : visualDerecho;
            Material material = lado == 0 ? materialIzquierdo : materialDerecho;
            // Hiding deactivates only the visual child; the root and any Rigidbody stay active.
            if (modelo.gameObject.activeSelf != visible) modelo.gameObject.SetActive(visible);
            if (!visible) return;
            Rigidbody rigido = objeto.GetComponent<Rigidbody>();
            // A non-kinematic Rigidbody owns the position, so the transform is written only when
            // there is no body or the body is kinematic. Scale and color still update either way.
            if (rigido == null || rigido.isKinematic)
                objeto.transform.localPosition = Posicion(punto, profundidad);
            // La salpicadura solo cambia la escala del modelo; el centro conserva el punto exacto del tiro.
            modelo.localScale = lado == 0 ? Vector3.Scale(escala, salpicadura.Deformacion) : escala;
            // The material is written only when its color actually changes.
            if (material.color != color) material.color = color;
        }

        internal void PermitirSalpicaduras(bool permitido)
        {
            // Forwards to the splash component, which exists only on the left drop.
            salpicadura.Permitir(permitido);
        }

        internal void AplicarVariante(VarianteBasquet variante)
        {
            // Repeating the same variant does nothing. Each case picks six colors: two court
            // halves, the frame, the right accent, the practice-drop tint and the camera
            // background. The fallback branch repeats the values Preparar set up.
            if (paleta.HasValue && paleta.Value == variante) return;
            paleta = variante;
            (Color pistaIzquierda, Color pistaDerecha, Color limite, Color aroRival,
                Color gotaPractica, Color fondo) tonos = variante switch
            {
                VarianteBasquet.Contrarreloj =>
                    (new Color32(42, 45, 77, 255), new Color32(58, 53, 83, 255),
                     new Color32(124, 104, 166, 255), new Color32(255, 184, 128, 255),
                     new Color32(183, 163, 255, 255), new Color32(21, 21, 45, 255)),
                VarianteBasquet.Precision =>
                    (new Color32(32, 72, 44, 255), new Color32(57, 76, 32, 255),
                     new Color32(102, 152, 82, 255), new Color32(255, 205, 103, 255),
                     new Color32(123, 238, 182, 255), new Color32(15, 32, 29, 255)),
                VarianteBasquet.AroEstrecho =>
                    (new Color32(55, 49, 110, 255), new Color32(75, 52, 120, 255),
                     new Color32(134, 118, 206, 255), new Color32(237, 169, 251, 255),
                     new Color32(144, 208, 255, 255), new Color32(26, 16, 49, 255)),
                VarianteBasquet.Viento =>
                    (new Color32(21, 82, 70, 255), new Color32(23, 89, 85, 255),
                     new Color32(106, 173, 150, 255), new Color32(255, 213, 137, 255),
                     new Color32(174, 242, 251, 255), new Color32(11, 33, 41, 255)),
                VarianteBasquet.Rachas =>
                    (new Color32(81, 30, 56, 255), new Color32(91, 46, 34, 255),
                     new Color32(173, 111, 128, 255), new Color32(255, 166, 120, 255),
                     new Color32(255, 178, 212, 255), new Color32(46, 19, 33, 255)),
                _ =>
                    (new Color32(31, 71, 88, 255), new Color32(40, 62, 88, 255),
                     new Color32(62, 111, 142, 255), Coral, Agua,
                     new Color32(12, 26, 44, 255))
            };
            // Las líneas de juego siguen pintadas en la textura de la mitad que les
            // corresponde; las mallas visibles y la cámara cambian sin duplicar geometría.
            mitadIzquierda.color = tonos.pistaIzquierda;
            mitadDerecha.color = tonos.pistaDerecha;
            bordeCancha.color = tonos.limite;
            tonoAroRival = tonos.aroRival;
            // colorRival is shared by the right hoop ring and backboard outline, the right
            // platform edge, the right edge light and the right stand's trim, so all of them
            // switch together.
            colorRival.color = tonoAroRival;
            ColorGotaPractica = tonos.gotaPractica;
            camara.backgroundColor = tonos.fondo;
        }

        internal void MostrarAcierto(bool enceste)
        {
            // A basket lightens the right accent 60% toward Marfil. A later call with false
            // returns it to the variant's base tone.
            Color tono = enceste ? Color.Lerp(tonoAroRival, Marfil, 0.6f) : tonoAroRival;
            if (colorRival.color != tono) colorRival.color = tono;
        }

        internal void MostrarViento(float velocidad, bool animar)
        {
            // Zero speed hides the gusts but leaves velocidadViento unchanged, so showing the same
            // speed again does not reapply the flip.
            if (velocidad == 0f)
            {
                if (cintaViento != null) cintaViento.gameObject.SetActive(false);
                return;
            }
            // Built lazily on the first non-zero speed. It hangs under mundo rather than cancha so
            // layout rebuilds keep it, and its meshes are registered as permanent.
            if (cintaViento == null)
            {
                cintaViento = Nodo("Ráfagas de viento", mundo).transform;
                cintaViento.localPosition = new Vector3(0f, 4.42f, 0.95f);
                Material marfil = Pintura("Indicadores del viento", new Color32(219, 254, 249, 255), 0.58f);
                Vector3[] trazo = { new Vector3(-0.36f, 0f, 0f), new Vector3(0.22f, 0f, 0f) };
                Mesh linea = Registrar(CrearTrazo(trazo, 0.022f), false);
                Vector3[] punta = {
                    new Vector3(0.04f, 0.12f, 0f), new Vector3(0.22f, 0f, 0f),
                    new Vector3(0.04f, -0.12f, 0f)
                };
                Mesh flecha = Registrar(CrearTrazo(punta, 0.022f), false);
                for (int i = 0; i < rafagas.Length; i++)
                {
                    rafagas[i] = Nodo("Dirección del viento", cintaViento).transform;
                    Dibujar("Línea de ráfaga", rafagas[i], Vector3.zero, linea, Vector3.one, marfil);
                    Dibujar("Flecha de ráfaga", rafagas[i], Vector3.zero, flecha, Vector3.one, marfil);
                }
            }
            // Only the sign matters for the drawing: a negative x scale mirrors the arrows to
            // point left. The magnitude only drives LateUpdate's speed.
            if (velocidadViento != velocidad)
                cintaViento.localScale = new Vector3(Mathf.Sign(velocidad), 1f, 1f);
            velocidadViento = velocidad;
            moverViento = animar;
            if (!cintaViento.gameObject.activeSelf) cintaViento.gameObject.SetActive(true);
            // Places the gusts at once, so they are correct before the next LateUpdate.
            ColocarRafagas();
        }

        internal void MostrarGuia(PuntoTiro origen, PuntoTiro velocidad, float gravedad,
            float viento = 0f)
        {
            // Samples the launch under constant accelerations, gravity on y and wind on x, both in
            // engine units, at times from 0.085 to 0.427. Origin (100, 500), velocity (600, -900),
            // gravity 2000 and no wind give (151, 430.7) at t = 0.085.
            if (!guia.gameObject.activeSelf) guia.gameObject.SetActive(true);
            for (int i = 0; i < puntosGuia.Length; i++)
            {
                float tiempo = 0.085f + 0.057f * i;
                float x = origen.X + velocidad.X * tiempo + 0.5f * viento * tiempo * tiempo;
                float y = origen.Y + velocidad.Y * tiempo + 0.5f * gravedad * tiempo * tiempo;
                Transform punto = puntosGuia[i];
                // A point outside 0..anchoActual horizontally or 0..sueloActual vertically is
                // hidden, not clamped, so the guide shortens as the arc leaves the court.
                bool visible = x >= 0 && x <= anchoActual && y >= 0 && y <= sueloActual;
                punto.gameObject.SetActive(visible);
                if (visible) punto.localPosition = Posicion(new PuntoTiro(x, y), 0f);
            }
        }

        internal void OcultarGuia()
        {
            if (guia != null && guia.gameObject.activeSelf) guia.gameObject.SetActive(false);
        }

        internal void MostrarDiana(Vector3 centro, bool atravesada)
        {
            // Built on first use under mundo and tilted once, so its local up, which is the ring's
            // axis, matches FisicaBasquet3D.NormalDiana. centro is a local position inside mundo.
            if (diana == null)
            {
                diana = Nodo("Diana de precisión", mundo).transform;
                diana.localRotation = Quaternion.FromToRotation(Vector3.up,
                    FisicaBasquet3D.NormalDiana);
                materialDiana = Pintura("Aro de precisión", OroDiana, 0.64f);
                // The permanent ring mesh takes its radius and thickness from FisicaBasquet3D's
                // constants.
                Mesh anillo = Registrar(Toro(FisicaBasquet3D.RadioDiana, FisicaBasquet3D.GrosorDiana, 40, 7), false);
                Dibujar("Aro de paso", diana, Vector3.zero, anillo, Vector3.one, materialDiana);
                // Two lights on opposite sides, 0.79 m from the centre, on a child node that
                // LateUpdate spins about the ring's axis.
                destellosDiana = Nodo("Luces de la diana", diana).transform;
                Material destello = Pintura("Luz del aro de paso",
                    new Color32(255, 242, 175, 255), 0.68f);
                Dibujar("Luz delantera", destellosDiana,
                    Vector3.right * 0.79f, esfera,
                    Vector3.one * 0.10f, destello);
                Dibujar("Luz trasera", destellosDiana,
                    Vector3.left * 0.79f, esfera,
                    Vector3.one * 0.10f, destello);
            }
            if (diana.localPosition != centro) diana.localPosition = centro;
            // The ring shows OroDiana until it is passed through, then AciertoDiana.
            Color color = atravesada ? AciertoDiana : OroDiana;
            if (materialDiana.color != color) materialDiana.color = color;
            if (!diana.gameObject.activeSelf) diana.gameObject.SetActive(true);
        }

        internal void OcultarDiana()
        {
            if (diana != null && diana.gameObject.activeSelf) diana.gameObject.SetActive(false);
        }

        private void ConstruirPista(float ancho, float suelo)
        {
            float largo = ancho * Unidad;
            float y = Altura(suelo);
            // Stacks the court from the bottom: foundation, frame, then two pavement halves whose
            // tops sit at about y. The markings are thin boxes spanning 0 to 0.012 above y, so
            // they show over the pavement.
            Caja("Cimiento", cancha, new Vector3(0f, y - 0.21f, 0f),
                new Vector3(largo + 0.25f, 0.36f, ProfundidadCancha + 0.22f), baseCancha);
            Caja("Bastidor", cancha, new Vector3(0f, y - 0.062f, 0f),
                new Vector3(largo + 0.32f, 0.12f, ProfundidadCancha + 0.28f), bordeCancha);
            Caja("Pavimento menta", cancha, new Vector3(-largo / 4f, y - 0.022f, 0f),
                new Vector3(largo / 2f, 0.045f, ProfundidadCancha), mitadIzquierda);
            Caja("Pavimento azul", cancha, new Vector3(largo / 4f, y - 0.022f, 0f),
                new Vector3(largo / 2f, 0.045f, ProfundidadCancha), mitadDerecha);

            // Markings reach 2.15 m to either side of the centre line in depth, inside the
            // pavement's 2.25 m half-depth.
            float semipista = 2.15f;
            Caja("Línea central", cancha, new Vector3(0f, y + 0.006f, 0f),
                new Vector3(0.031f, 0.012f, semipista * 2f), linea);
            for (int lado = -1; lado <= 1; lado += 2)
            {
                Caja("Línea longitudinal", cancha, new Vector3(0f, y + 0.006f, lado * semipista),
                    new Vector3(largo - 0.20f, 0.012f, 0.031f), linea);
                Caja("Línea de fondo", cancha, new Vector3(lado * (largo / 2f - 0.1f), y + 0.006f, 0f),
                    new Vector3(0.031f, 0.012f, semipista * 2f), linea);
                Caja("Iluminación del borde", cancha,
                    new Vector3(lado * (largo / 4f), y - 0.149f, -semipista - 0.175f),
                    new Vector3(largo / 2f - 0.13f, 0.029f, 0.018f),
                    lado < 0 ? colorLocal : colorRival);
                // xAro lies 0.1 m inside the end line, the free-throw mark sits at 34% of the
                // length from centre, and the lane lines span exactly the gap between them. On a
                // 10 m court: xAro 4.9, free throw 3.4, lanes 1.5 m long centred at 4.15, and an
                // arc radius of min(1.70, 2.0) = 1.70.
                float xAro = lado * (largo / 2f - 0.1f);
                float arco = Mathf.Min(1.70f, largo * 0.20f);
                MarcarArco(xAro, y + 0.009f, arco, lado, 0.031f);
                float xTiroLibre = lado * (largo / 2f - largo * 0.16f);
                MarcarArco(xTiroLibre, y + 0.01f, 0.55f, lado, 0.031f);
                for (int carril = -1; carril <= 1; carril += 2)
                    Caja("Carril de tiro", cancha,
                        new Vector3((xAro + xTiroLibre) / 2f, y + 0.006f, 0.55f * carril),
                        new Vector3(largo * 0.16f - 0.10f, 0.012f, 0.031f), linea);
            }
            Dibujar("Círculo central", cancha, new Vector3(0f, y + 0.01f, 0f),
                Registrar(Toro(0.61f, 0.014f, 40, 5), true), Vector3.one, linea);
        }

        private void MarcarArco(float x, float y, float radio, int lado, float ancho)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangulos = new List<int>();
            // Flat strip of 29 vertex pairs along a half circle, with edges at radio minus and
            // plus half the width. The half faces +x at the left end (angles -90 to 90 degrees)
            // and -x at the right, toward the centre.
            float caraCentro = lado < 0 ? 0f : Mathf.PI;
            for (int i = 0; i <= 28; i++)
            {
                float angulo = caraCentro + Mathf.PI * (i / 28f - 0.5f);
                Vector3 centro = new Vector3(x, y, 0f);
                Vector3 normal = new Vector3(Mathf.Cos(angulo), 0f, Mathf.Sin(angulo));
                vertices.Add(centro + normal * (radio - ancho / 2f));
                vertices.Add(centro + normal * (radio + ancho / 2f));
                if (i < 28) Cuadrilatero(triangulos, 2 * i, 2 * i + 2, 2 * i + 3, 2 * i + 1);
            }
            // The vertices are already in court space, so the mesh is drawn at zero offset and
            // registered to be freed on the next rebuild.
            Dibujar("Línea de tiro", cancha, Vector3.zero,
                Registrar(CrearMalla("Arco de pista", vertices, triangulos), true),
                Vector3.one, linea);
        }

        private void Plataforma(Rect plataforma, Material acento, Material piso)
        {
            // Converts the engine rect: x from its centre, top surface at Altura(plataforma.y),
            // length from its width. With ancho 1000, the left default rect (x 20, width 245)
            // centres at -3.575 m and is 2.45 m long.
            float x = (plataforma.center.x - anchoActual / 2f) * Unidad;
            float y = Altura(plataforma.y);
            float largo = plataforma.width * Unidad;
            // El borde de color marca el frente de la plataforma; debajo queda un soporte más estrecho.
            Caja("Plataforma", cancha, new Vector3(x, y - 0.13f, 0f), new Vector3(largo, 0.26f, 2.50f), estructura);
            Caja("Superficie de arranque", cancha, new Vector3(x, y - 0.018f, 0f),
                new Vector3(largo, 0.038f, 2.50f), piso);
            // The edge at z -1.254 sits just proud of the slab's front face at -1.25, the side
            // facing the camera.
            Caja("Borde de la plataforma", cancha, new Vector3(x, y - 0.044f, -1.254f),
                new Vector3(largo, 0.042f, 0.024f), acento);
            Caja("Soporte de plataforma", cancha, new Vector3(x, y - 0.32f, 0f),
                new Vector3(largo * 0.71f, 0.2f, 1.74f), baseCancha);
        }

        private void Canasta(PuntoTiro aro, float ancho, int lado, float suelo, Material acento)
        {
            // lado is -1 for the left hoop and 1 for the right; the board and post are pushed
            // outward by lado past the ring.
            Vector3 centro = Posicion(aro, 0f);
            // Ring radius is half the hoop width in metres minus 0.076, kept between 0.29 and
            // 0.70. A width of 90 gives 0.374.
            float radio = Mathf.Clamp(ancho * Unidad / 2f - 0.076f, 0.29f, 0.70f);
            float yPiso = Altura(suelo);
            float xTablero = centro.x + lado * (radio + 0.080f);
            float xPoste = centro.x + lado * (radio + 0.22f);
            // The post runs from the floor to 0.33 m above the rim, so its centre is the midpoint
            // of those two heights.
            Caja("Poste", cancha, new Vector3(xPoste, (yPiso + centro.y + 0.330f) / 2f, 0.18f),
                new Vector3(0.12f, centro.y + 0.33f - yPiso, 0.18f), estructura);
            Caja("Anclaje", cancha, new Vector3(xPoste, yPiso + 0.055f, 0.18f),
                new Vector3(0.45f, 0.11f, 0.52f), estructura);
            // The panel spans 0.07 to 0.89 m above the rim and is 1.75 m deep. The outline bars
            // sit at ±0.379 vertically and ±0.85 in depth, inside the 0.875 half-depth.
            Caja("Panel de la canasta", cancha, new Vector3(xTablero, centro.y + 0.48f, 0f),
                new Vector3(0.08f, 0.82f, 1.75f), tablero);
            for (int signo = -1; signo <= 1; signo += 2)
            {
                float alto = centro.y + 0.48f + signo * 0.379f;
                Caja("Contorno del panel", cancha, new Vector3(xTablero, alto, 0f),
                    new Vector3(0.093f, 0.045f, 1.75f), acento);
                float profundidad = signo * 0.85f;
                Caja("Contorno del panel", cancha, new Vector3(xTablero, centro.y + 0.48f, profundidad),
                    new Vector3(0.093f, 0.82f, 0.045f), acento);
                // The aiming square is moved 0.044 m toward the court, past the board's 0.04 m
                // half-thickness, so it protrudes from the front face.
                float xCuadro = xTablero - lado * 0.044f;
                Caja("Cuadro de puntería", cancha, new Vector3(xCuadro, centro.y + 0.36f + signo * 0.194f, 0f),
                    new Vector3(0.016f, 0.026f, 0.72f), brilloTablero);
                Caja("Cuadro de puntería", cancha, new Vector3(xCuadro, centro.y + 0.36f, signo * 0.35f),
                    new Vector3(0.016f, 0.41f, 0.025f), brilloTablero);
            }
            Caja("Brazo del aro", cancha, new Vector3(centro.x + lado * (radio + 0.050f), centro.y - 0.035f, 0f),
                new Vector3(0.24f, 0.095f, 0.22f), estructura);
            Dibujar("Aro", cancha, centro, Registrar(Toro(radio, 0.044f, 48, 9), true), Vector3.one, acento);
            Dibujar("Red", cancha, centro, Registrar(CrearRed(radio), true), Vector3.one, red);
        }

        private GameObject CrearPersonaje(string nombre, Material cuerpo, out Transform visual)
        {
            // The root marks the shot point. PonerGota scales and hides only the visual child,
            // leaving the root for positioning and physics. The face parts sit at negative z,
            // toward the camera.
            GameObject raiz = Nodo(nombre, mundo);
            visual = Nodo("Figura de agua", raiz.transform).transform;
            Dibujar("Cuerpo de agua", visual, Vector3.zero, gota, Vector3.one, cuerpo);
            for (int lado = -1; lado <= 1; lado += 2)
            {
                float x = lado * 0.083f;
                Dibujar("Ojo", visual, new Vector3(x, 0.072f, -0.216f), esfera,
                    new Vector3(0.076f, 0.112f, 0.044f), cara);
                Dibujar("Brillo de ojo", visual, new Vector3(x - 0.010f, 0.093f, -0.237f), esfera,
                    new Vector3(0.024f, 0.032f, 0.013f), reflejo);
            }
            Vector3[] puntos = new Vector3[15];
            // The smile is 15 points on a parabola 0.118 m wide, rising at both ends and curving
            // back in z, drawn as a thin tube.
            for (int i = 0; i < puntos.Length; i++)
            {
                float t = Mathf.Lerp(-0.059f, 0.059f, i / (float)(puntos.Length - 1));
                puntos[i] = new Vector3(t, -0.036f + t * t * 5.6f, -0.247f + t * t * 2.2f);
            }
            Dibujar("Sonrisa", visual, Vector3.zero, Registrar(CrearTrazo(puntos, 0.009f), false),
                Vector3.one, cara);
            GameObject brillo = Dibujar("Reflejo de agua", visual, new Vector3(-0.132f, 0.208f, -0.128f), esfera,
                new Vector3(0.06f, 0.108f, 0.018f), reflejo);
            brillo.transform.localRotation = Quaternion.Euler(32f, 28f, -26f);
            Dibujar("Punto de luz", visual, new Vector3(-0.166f, 0.148f, -0.145f), esfera,
                new Vector3(0.025f, 0.033f, 0.016f), reflejo);
            return raiz;
        }

        private Vector3 Posicion(PuntoTiro punto, float profundidad)
        {
            // Maps an engine point into court space: x is centred on half the current width,
            // height comes from Altura, and depth is passed through. With ancho 1000, x 250 maps
            // to -2.5 m.
            return new Vector3((punto.X - anchoActual / 2f) * Unidad, Altura(punto.Y), profundidad);
        }

        /// <summary>
        /// Engine y grows downward, so heights are measured above MotorBasquetMovil.Suelo at 0.01 m
        /// per unit. y = Suelo - 300 gives 3.0 m, and points below the floor come out negative.
        /// </summary>
        private static float Altura(float y) { return (MotorBasquetMovil.Suelo - y) * Unidad; }

        private void Iluminar(string nombre, Vector3 rotacion, Color tono, float intensidad)
        {
            // Directional, unshadowed and limited to the court layer; only the rotation matters,
            // since directional light ignores position.
            Light luz = Nodo(nombre, mundo).AddComponent<Light>();
            luz.type = LightType.Directional;
            luz.cullingMask = 1 << CapaCancha;
            luz.color = tono;
            luz.intensity = intensidad;
            luz.shadows = LightShadows.None;
            luz.transform.localRotation = Quaternion.Euler(rotacion);
        }

        private Material Pintura(string nombre, Color tono, float suavidad, float metal = 0f)
        {
            // Every material is recorded in materiales, so OnDestroy frees it; gloss and metal are
            // set only if the shader declares them.
            Material material = new Material(shader);
            material.name = nombre;
            material.color = tono;
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", suavidad);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metal);
            materiales.Add(material);
            return material;
        }

        private Mesh Registrar(Mesh malla, bool esDeCancha)
        {
            (esDeCancha ? mallasCancha : mallas).Add(malla);
            return malla;
        }

        private void SoltarMallasCancha()
        {
            // Solo se liberan las mallas de la cancha: los materiales son compartidos y se
            // destruyen junto con el escenario.
            foreach (Mesh malla in mallasCancha) Destroy(malla);
            mallasCancha.Clear();
        }

        private static GameObject Nodo(string nombre, Transform padre)
        {
            // Every created object goes on the court layer. A null parent leaves it at the scene
            // root, and SetParent with false keeps its local values.
            GameObject objeto = new GameObject(nombre);
            objeto.layer = CapaCancha;
            if (padre != null) objeto.transform.SetParent(padre, false);
            return objeto;
        }

        private void Caja(string nombre, Transform padre, Vector3 posicion, Vector3 dimensiones, Material material)
        {
            Dibujar(nombre, padre, posicion, cubo, dimensiones, material);
        }

        private static GameObject Dibujar(string nombre, Transform padre, Vector3 posicion,
            Mesh malla, Vector3 escala, Material material)
        {
            // The mesh and material are shared rather than copied, so later color changes on a
            // material show on every renderer using it. Shadows are off both ways.
            GameObject objeto = Nodo(nombre, padre);
            objeto.transform.localPosition = posicion;
            objeto.transform.localScale = escala;
            objeto.AddComponent<MeshFilter>().sharedMesh = malla;
            MeshRenderer renderer = objeto.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return objeto;
        }

        private static Mesh CrearCubo()
        {
            // Unit cube centred on the origin, so a scale equals the box size. Each face has its
            // own four vertices (24 vertices, 36 indices), so recalculated normals stay flat
            // instead of averaging across edges.
            List<Vector3> vertices = new List<Vector3>(24);
            List<int> triangulos = new List<int>(36);
            for (int eje = 0; eje < 3; eje++)
            {
                for (int signo = -1; signo <= 1; signo += 2)
                {
                    // For each axis and sign, centro is the face centre and hueco and profundidad
                    // span the face along the other two axes. Flipping profundidad with the sign
                    // keeps both opposite faces wound outward.
                    Vector3 centro = Vector3.zero, hueco = Vector3.zero, profundidad = Vector3.zero;
                    centro[eje] = signo * 0.5f;
                    hueco[(eje + 1) % 3] = 0.5f;
                    profundidad[(eje + 2) % 3] = signo * 0.5f;
                    int base0 = vertices.Count;
                    vertices.Add(centro - hueco - profundidad);
                    vertices.Add(centro + hueco - profundidad);
                    vertices.Add(centro + hueco + profundidad);
                    vertices.Add(centro - hueco + profundidad);
                    Cuadrilatero(triangulos, base0, base0 + 1, base0 + 2, base0 + 3);
                }
            }
            return CrearMalla("Cubo de la pista", vertices, triangulos);
        }

        private static Mesh CrearEsfera()
        {
            // Half-circle profile of 15 points from bottom to top with diameter 1, so a scale
            // gives the size in metres. Pole radii are held at 0.001 instead of zero, and the
            // profile is revolved with 20 sides.
            Vector3[] perfil = new Vector3[15];
            for (int i = 0; i <= 14; i++)
            {
                float angulo = Mathf.PI * i / 14f;
                perfil[i] = new Vector3(0f, -0.5f * Mathf.Cos(angulo),
                    Mathf.Max(0.001f, 0.5f * Mathf.Sin(angulo)));
            }
            return Revolucion("Esfera", perfil, 20);
        }

        private static Mesh CrearGota()
        {
            // The profile runs bottom to top; the upper rows shift toward -x, so revolving around
            // offset centres makes the tip lean sideways. 17 rows by 40 sides.
            Vector3[] perfil = {
                new Vector3(0f, -0.244f, 0.002f), new Vector3(0f, -0.241f, 0.069f),
                new Vector3(0f, -0.226f, 0.133f), new Vector3(0f, -0.196f, 0.183f),
                new Vector3(0f, -0.149f, 0.222f), new Vector3(0f, -0.083f, 0.244f),
                new Vector3(0f, -0.008f, 0.244f), new Vector3(0f, 0.062f, 0.230f),
                new Vector3(-0.006f, 0.129f, 0.207f), new Vector3(-0.014f, 0.185f, 0.176f),
                new Vector3(-0.028f, 0.230f, 0.144f), new Vector3(-0.049f, 0.271f, 0.112f),
                new Vector3(-0.077f, 0.305f, 0.085f), new Vector3(-0.109f, 0.328f, 0.064f),
                new Vector3(-0.136f, 0.337f, 0.045f), new Vector3(-0.155f, 0.338f, 0.025f),
                new Vector3(-0.175f, 0.334f, 0.002f)
            };
            return Revolucion("Silueta de la gotita", perfil, 40);
        }

        private static Mesh Revolucion(string nombre, Vector3[] perfil, int lados)
        {
            // Each profile point (x, y, r) becomes a ring of radius r centred at x and at height
            // y. Consecutive rings are joined by quads, and modulo wraps the last side to the
            // first, so no seam vertices are duplicated. The sphere gets 15 × 20 = 300 vertices.
            List<Vector3> vertices = new List<Vector3>(perfil.Length * lados);
            List<int> triangulos = new List<int>((perfil.Length - 1) * lados * 6);
            for (int fila = 0; fila < perfil.Length; fila++)
            {
                Vector3 p = perfil[fila];
                for (int lado = 0; lado < lados; lado++)
                {
                    float angulo = 2f * Mathf.PI * lado / lados;
                    vertices.Add(new Vector3(p.x + p.z * Mathf.Cos(angulo), p.y, p.z * Mathf.Sin(angulo)));
                }
                if (fila == 0) continue;
                for (int lado = 0; lado < lados; lado++)
                {
                    int inicio = (fila - 1) * lados, a = inicio + lado;
                    int b = inicio + (lado + 1) % lados;
                    Cuadrilatero(triangulos, a, a + lados, b + lados, b);
                }
            }
            return CrearMalla(nombre, vertices, triangulos);
        }

        private static Mesh Toro(float radio, float grosor, int anillos, int lados)
        {
            // Builds anillos cross-sections around the y axis in the xz plane, each with lados
            // tube points; indices wrap in both directions. The target ring gets 40 × 7 = 280
            // vertices.
            List<Vector3> vertices = new List<Vector3>(anillos * lados);
            List<int> triangulos = new List<int>(anillos * lados * 6);
            for (int anillo = 0; anillo < anillos; anillo++)
            {
                float angulo = 2f * Mathf.PI * anillo / anillos;
                for (int lado = 0; lado < lados; lado++)
                {
                    float angulo2 = 2f * Mathf.PI * lado / lados;
                    float r = radio + grosor * Mathf.Cos(angulo2);
                    vertices.Add(new Vector3(r * Mathf.Cos(angulo), grosor * Mathf.Sin(angulo2), r * Mathf.Sin(angulo)));
                    int inicio = ((anillo + 1) % anillos) * lados, sig = (lado + 1) % lados;
                    Cuadrilatero(triangulos, anillo * lados + lado, anillo * lados + sig, inicio + sig, inicio + lado);
                }
            }
            return CrearMalla("Aro circular", vertices, triangulos);
        }

        private static Mesh CrearRed(float radio)
        {
            // Three tiers of 12 attachment points, each tier 0.17 m lower than the last and offset
            // by half a step. Every point sends two strands down to the next level at angles ±
            // separacion, crossing into a net. Radii shrink to 0.92, 0.81, 0.70 and 0.59 of the
            // rim radius at the four levels.
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangulos = new List<int>();
            for (int aro = 0; aro < 3; aro++)
            {
                for (int punto = 0; punto < 12; punto++)
                {
                    float angulo = (punto + aro * 0.5f) * 2f * Mathf.PI / 12f;
                    float separacion = 0.2617994f;
                    float r0 = radio * Mathf.Lerp(0.92f, 0.59f, aro / 3f);
                    float r1 = radio * Mathf.Lerp(0.92f, 0.59f, (aro + 1) / 3f);
                    Vector3 punto0 = Circunferencia(angulo, r0, -0.035f - aro * 0.17f);
                    Vector3 punto1 = Circunferencia(angulo - separacion, r1, -0.035f - (aro + 1) * 0.17f);
                    Vector3 punto2 = Circunferencia(angulo + separacion, r1, punto1.y);
                    Tramo(vertices, triangulos, punto0, punto1, 0.009f);
                    Tramo(vertices, triangulos, punto0, punto2, 0.009f);
                }
            }
            return CrearMalla("Malla trenzada de la canasta", vertices, triangulos);
        }

        private static Vector3 Circunferencia(float angulo, float radio, float y)
        {
            return new Vector3(radio * Mathf.Cos(angulo), y, radio * Mathf.Sin(angulo));
        }

        private static Mesh CrearTrazo(Vector3[] puntos, float radio)
        {
            // A polyline drawn as separate open tubes, one per segment, with no welded joints.
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangulos = new List<int>();
            for (int i = 1; i < puntos.Length; i++) Tramo(vertices, triangulos, puntos[i - 1], puntos[i], radio);
            return CrearMalla("Trazo redondo", vertices, triangulos);
        }

        private static void Tramo(List<Vector3> vertices, List<int> triangulos, Vector3 desde,
            Vector3 hasta, float radio)
        {
            // Six-sided open tube with 12 vertices and 12 triangles. Its cross-section lies
            // perpendicular to the segment and uses a normal that is also perpendicular to the z
            // axis.
            Vector3 eje = (hasta - desde).normalized;
            Vector3 normal = Vector3.Cross(eje, Vector3.forward).normalized;
            Vector3 tangente = Vector3.Cross(eje, normal);
            int inicio = vertices.Count;
            const int lados = 6;
            for (int i = 0; i < lados; i++)
            {
                float angulo = 2f * Mathf.PI * i / lados;
                Vector3 radial = radio * (Mathf.Cos(angulo) * normal + Mathf.Sin(angulo) * tangente);
                vertices.Add(desde + radial);
                vertices.Add(hasta + radial);
            }
            for (int i = 0; i < lados; i++)
            {
                int a = inicio + i * 2, sig = inicio + ((i + 1) % lados) * 2;
                Cuadrilatero(triangulos, a, sig, sig + 1, a + 1);
            }
        }

        private static void Cuadrilatero(List<int> triangulos, int a, int b, int c, int d)
        {
            // Splits a, b, c, d into triangles (a, b, c) and (a, c, d); callers pass the corners
            // in the order that makes the face front-facing.
            triangulos.Add(a); triangulos.Add(b); triangulos.Add(c);
            triangulos.Add(a); triangulos.Add(c); triangulos.Add(d);
        }

        private static Mesh CrearMalla(string nombre, List<Vector3> vertices, List<int> triangulos)
        {
            // Single submesh; normals and bounds are computed from the final vertices, since none
            // are supplied.
            Mesh malla = new Mesh { name = nombre };
            malla.SetVertices(vertices);
            malla.SetTriangles(triangulos, 0);
            malla.RecalculateNormals();
            malla.RecalculateBounds();
            return malla;
        }
    }
}
