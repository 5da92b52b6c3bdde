/*
 * Builds the mobile UI from code: a fixed colour palette, static helpers that create and lay out
 * RectTransforms, and instance helpers that need the shared font and a rounded-corner sprite
 * generated in the constructor. Cards, buttons and input fields all sit on Placa, which draws that
 * sprite nine-sliced and tinted, so the sprite and its texture must outlive every Image made from
 * them; Dispose destroys both. Widgets are composed by nesting: Nodo creates a child, Zona or
 * Tamano places it, and Columna or Fila arrange its children.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    internal sealed class EstiloMovil : IDisposable
    {
        public static readonly Color Fondo = new Color32(18, 24, 38, 255);
        public static readonly Color Superficie = new Color32(28, 36, 52, 255);
        public static readonly Color Elevado = new Color32(39, 50, 71, 255);
        public static readonly Color Campos = new Color32(21, 29, 43, 255);
        public static readonly Color Violeta = new Color32(108, 99, 255, 255);
        public static readonly Color Primario = new Color32(138, 131, 255, 255);
        public static readonly Color Acento = new Color32(170, 165, 255, 255);
        public static readonly Color Turquesa = new Color32(46, 196, 182, 255);
        public static readonly Color Blanco = new Color32(248, 250, 252, 255);
        public static readonly Color Muted = new Color32(181, 194, 215, 255);
        public static readonly Color Amarillo = new Color32(248, 208, 140, 255);

        /// <summary>
        /// Only exactly 1 takes the singular; 0 gives "0 monedas".
        /// </summary>
        internal static string Monedas(int cantidad) => cantidad == 1 ? "1 moneda" : $"{cantidad} monedas";

        private readonly Font fuente;
        private readonly Texture2D textura;
        /// <summary>
        /// Nine-sliced rounded-rectangle sprite shared by every Image this instance creates.
        /// </summary>
        private readonly Sprite esquinas;

        public EstiloMovil(Font fuente)
        {
            this.fuente = fuente;
            textura = new Texture2D(52, 52, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "Esquinas de TaldaLia" };
            Color32[] pixeles = new Color32[52 * 52];
            for (int y = 0; y < 52; y++)
            {
                for (int x = 0; x < 52; x++)
                {
                    // Distance from each pixel centre to the square spanning 23–29 on both axes;
                    // inside that square it is zero.
                    float dx = x + 0.5f - Mathf.Clamp(x + 0.5f, 23f, 29f);
                    float dy = y + 0.5f - Mathf.Clamp(y + 0.5f, 23f, 29f);
                    // Alpha is full within 22.5 of the square and fades to zero over one pixel.
                    // Pixel (0.5, 26) is at distance 22.5 and gets alpha 255; corner pixel (0.5,
                    // 0.5) is about 31.8 away and gets 0.
                    byte opacidad = (byte)(255f * Mathf.Clamp01(23.5f - Mathf.Sqrt(dx * dx + dy * dy)));
                    pixeles[y * 52 + x] = new Color32(255, 255, 255, opacidad);
                }
            }
            textura.SetPixels32(pixeles);
            // No mipmaps are built and the CPU copy is dropped, so the pixels cannot be read or
            // changed afterwards.
            textura.Apply(false, true);
            // 24-pixel borders on all sides leave a 4-pixel centre to stretch, so the corners keep
            // their radius at any size.
            esquinas = Sprite.Create(textura, new Rect(0f, 0f, 52f, 52f), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(24, 24, 24, 24));
        }

        public static RectTransform Nodo(Transform padre, string nombre)
        {
            GameObject objeto = new GameObject(nombre, typeof(RectTransform));
            RectTransform rect = (RectTransform)objeto.transform;
            // false keeps the local position, rotation and scale instead of preserving world
            // placement.
            rect.SetParent(padre, false);
            return rect;
        }

        public static void Zona(RectTransform rect, Vector2 minimo, Vector2 maximo, Vector2 inicio, Vector2 fin)
        { rect.anchorMin = minimo; rect.anchorMax = maximo; rect.offsetMin = inicio; rect.offsetMax = fin; }

        /// <summary>
        /// Stretches to the parent with an inset of margen on every side.
        /// </summary>
        public static void Llenar(RectTransform rect, float margen = 0f)
        { Zona(rect, Vector2.zero, Vector2.one, new Vector2(margen, margen), new Vector2(-margen, -margen)); }

        /// <summary>
        /// Negative arguments leave that property unset. A fixed width also turns off flexible
        /// width unless flexible is given, which is applied after it.
        /// </summary>
        public static LayoutElement Tamano(RectTransform rect, float altura = -1f, float ancho = -1f, float flexible = -1f)
        {
            LayoutElement elemento = rect.gameObject.AddComponent<LayoutElement>();
            if (altura >= 0f) { elemento.minHeight = altura; elemento.preferredHeight = altura; }
            if (ancho >= 0f) { elemento.minWidth = ancho; elemento.preferredWidth = ancho; elemento.flexibleWidth = 0f; }
            if (flexible >= 0f) elemento.flexibleWidth = flexible;
            return elemento;
        }

        public static void Columna(RectTransform rect, int separacion, int margen)
        {
            VerticalLayoutGroup grupo = rect.gameObject.AddComponent<VerticalLayoutGroup>();
            grupo.spacing = separacion;
            grupo.padding = new RectOffset(margen, margen, margen, margen);
            grupo.childControlWidth = true; grupo.childControlHeight = true;
            // Children are stretched to the column width but keep their preferred heights.
            grupo.childForceExpandWidth = true; grupo.childForceExpandHeight = false;
        }

        public static RectTransform Fila(Transform padre, string nombre, int separacion = 12, float altura = -1f)
        {
            RectTransform rect = Nodo(padre, nombre);
            HorizontalLayoutGroup grupo = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
            grupo.spacing = separacion; grupo.childAlignment = TextAnchor.MiddleLeft;
            grupo.childControlWidth = true; grupo.childControlHeight = true;
            // Children keep their preferred widths, left-aligned and vertically centred.
            grupo.childForceExpandWidth = false; grupo.childForceExpandHeight = false;
            if (altura >= 0f) Tamano(rect, altura);
            return rect;
        }

        public Image Placa(RectTransform rect, Color color, bool puntero = false)
        {
            Image imagen = rect.gameObject.AddComponent<Image>();
            imagen.sprite = esquinas; imagen.type = Image.Type.Sliced; imagen.color = color;
            // Only plates that react to the pointer block raycasts; Boton and Entrada pass true.
            imagen.raycastTarget = puntero;
            return imagen;
        }

        public RectTransform Tarjeta(Transform padre, string nombre, Color color, int margen = 26, int separacion = 12)
        {
            RectTransform rect = Nodo(padre, nombre);
            Placa(rect, color);
            Columna(rect, separacion, margen);
            return rect;
        }

        public Text Texto(Transform padre, string valor, int tamano, Color color, bool negrita = false, TextAnchor alineacion = TextAnchor.MiddleLeft)
        {
            RectTransform rect = Nodo(padre, "Texto");
            Text texto = rect.gameObject.AddComponent<Text>();
            texto.text = valor; texto.font = fuente; texto.fontSize = tamano;
            texto.fontStyle = negrita ? FontStyle.Bold : FontStyle.Normal;
            // Rich text is off, so any markup in valor shows as written.
            texto.color = color; texto.alignment = alineacion; texto.supportRichText = false;
            texto.raycastTarget = false; texto.horizontalOverflow = HorizontalWrapMode.Wrap;
            texto.verticalOverflow = VerticalWrapMode.Overflow; texto.lineSpacing = 1.04f;
            return texto;
        }

        public static void Imagen(Transform padre, Sprite icono)
        {
            // A null icon creates nothing.
            if (icono == null) return;
            RectTransform rect = Nodo(padre, "Gotita"); Llenar(rect);
            Image imagen = rect.gameObject.AddComponent<Image>();
            imagen.sprite = icono; imagen.preserveAspect = true; imagen.raycastTarget = false;
        }

        public Button Boton(Transform padre, string titulo, Color fondo, Color tinta, Action accion, float altura = 72f)
        {
            RectTransform rect = Nodo(padre, titulo);
            // An altura of 0 or less adds no LayoutElement, leaving placement to the caller's
            // anchors.
            if (altura > 0f) Tamano(rect, altura, -1f, 1f);
            Image imagen = Placa(rect, fondo, true);
            Button boton = rect.gameObject.AddComponent<Button>();
            boton.targetGraphic = imagen;
            ColorBlock colores = boton.colors;
            // Tints multiply the Image colour, so white keeps the fondo colour and the other
            // states only shade it.
            colores.normalColor = Color.white;
            colores.highlightedColor = new Color(0.98f, 0.98f, 1f);
            colores.pressedColor = new Color(0.90f, 0.90f, 1f);
            colores.selectedColor = colores.normalColor;
            colores.disabledColor = new Color(0.65f, 0.72f, 0.75f, 0.72f);
            boton.colors = colores;
            // accion is called on every click and must not be null.
            boton.onClick.AddListener(() => accion());
            Text texto = Texto(rect, titulo, 25, tinta, true, TextAnchor.MiddleCenter);
            Zona(texto.rectTransform, Vector2.zero, Vector2.one, new Vector2(17, 5), new Vector2(-17, -5));
            return boton;
        }

        public InputField Entrada(Transform padre, string ejemplo, bool clave = false)
        {
            RectTransform fondo = Nodo(padre, clave ? "Clave privada" : "Campo de texto");
            Tamano(fondo, 73f);
            Image placa = Placa(fondo, Campos, true);
            InputField entrada = fondo.gameObject.AddComponent<InputField>();
            entrada.targetGraphic = placa;
            entrada.contentType = clave ? InputField.ContentType.Password : InputField.ContentType.Standard;
            entrada.lineType = InputField.LineType.SingleLine; entrada.characterLimit = clave ? 128 : 180;
            RectTransform area = Nodo(fondo, "Área de edición");
            Zona(area, Vector2.zero, Vector2.one, new Vector2(18, 2), new Vector2(-18, -2));
            area.gameObject.AddComponent<RectMask2D>();
            Text valor = Texto(area, "", 25, Blanco);
            // Entered text overflows sideways instead of wrapping and is clipped by the RectMask2D
            // on the area.
            Llenar(valor.rectTransform); valor.horizontalOverflow = HorizontalWrapMode.Overflow;
            Text ayuda = Texto(area, ejemplo, 24, Muted);
            Llenar(ayuda.rectTransform);
            entrada.textComponent = valor; entrada.placeholder = ayuda;
            entrada.customCaretColor = true; entrada.caretColor = Violeta;
            entrada.selectionColor = new Color(Violeta.r, Violeta.g, Violeta.b, .32f);
            return entrada;
        }

        public static RectTransform ContenidoDesplazable(RectTransform padre, string nombre)
        {
            RectTransform scroll = Nodo(padre, nombre); Llenar(scroll);
            ScrollRect desplazamiento = scroll.gameObject.AddComponent<ScrollRect>();
            desplazamiento.horizontal = false; desplazamiento.movementType = ScrollRect.MovementType.Clamped;
            desplazamiento.scrollSensitivity = 65f;
            RectTransform vista = Nodo(scroll, "Área visible"); Llenar(vista);
            // A transparent Image gives the viewport a raycast surface for drags over empty space.
            vista.gameObject.AddComponent<Image>().color = Color.clear;
            vista.gameObject.AddComponent<RectMask2D>();
            desplazamiento.viewport = vista;
            RectTransform contenido = Nodo(vista, "Contenido");
            contenido.pivot = new Vector2(.5f, 1f);
            // Anchored and pivoted at the top, with the ContentSizeFitter setting its height from
            // the children, so it grows downward and scrolls from the top.
            Zona(contenido, new Vector2(0f, 1f), Vector2.one, Vector2.zero, Vector2.zero);
            Columna(contenido, 17, 25);
            contenido.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            desplazamiento.content = contenido;
            return contenido;
        }

        public void Dispose()
        { UnityEngine.Object.Destroy(esquinas); UnityEngine.Object.Destroy(textura); }
    }
}
