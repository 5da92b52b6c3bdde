/* Stand-in for Windows' user32 for the desktop pet: one monitor with its work area and DPI, the Unity player's main window, layered windows and their pixels, the cursor and mouse buttons, capture, pop-up menus, and the mouse messages handed to a window's procedure; plus the Escritorio* calls through which the player plays the person at the desk. */
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "gdi32.h"

#define EXPORTA __attribute__((visibility("default")))
#define MAXIMO 32

enum
{
    WS_EX_TOPMOST = 0x8, WS_EX_LAYERED = 0x80000, ULW_ALPHA = 2, AC_SRC_ALPHA = 1, MF_SEPARATOR = 0x800,
    WM_LBUTTONDOWN = 513, WM_LBUTTONUP = 514, WM_RBUTTONDOWN = 516, WM_RBUTTONUP = 517,
    VK_LBUTTON = 1, VK_RBUTTON = 2, MK_LBUTTON = 1, MK_RBUTTON = 2
};

typedef struct { int32_t x, y; } Punto;
typedef struct { int32_t ancho, alto; } Tamano;
typedef struct { int32_t izquierda, arriba, derecha, abajo; } Rectangulo;
typedef struct { int32_t tamano; Rectangulo monitor, trabajo; uint32_t opciones; } InfoMonitor;
typedef struct { uint8_t operacion, opciones, opacidad, formato; } Mezcla;
typedef intptr_t (*Procedimiento)(void *ventana, uint32_t mensaje, uintptr_t parametro, intptr_t posicion);
typedef struct
{
    uint32_t tamano, estilo;
    Procedimiento procedimiento;
    int32_t extraClase, extraVentana;
    void *instancia, *icono, *cursor, *fondo;
    const uint16_t *menu, *nombre;
    void *iconoPequeno;
} ClaseVentana; /* WNDCLASSEXW */

typedef struct { uint16_t nombre[128]; Procedimiento procedimiento; void *instancia; } Clase;
typedef struct
{
    uint16_t clase[128], titulo[128];
    Procedimiento procedimiento; /* null for the main window: Unity's own */
    uint32_t estiloExt;
    int visible;
    Rectangulo rect;
    uint32_t *pixeles; /* a layered window's last frame, 0xAARRGGBB, row 0 at the top */
} Ventana;
typedef struct { uint32_t id, opciones; uint16_t texto[64]; } Opcion;
typedef struct { int cuantas; Opcion opciones[16]; } Menu;

/* The one monitor: 1920x1080 at 96 DPI, its taskbar 40 pixels tall along the bottom. */
static const Rectangulo Pantalla = { 0, 0, 1920, 1080 }, Trabajo = { 0, 0, 1920, 1040 };
static const uint16_t ClasePrincipal[] = u"UnityWndClass", TituloPrincipal[] = u"TaldaLia";

static Clase clases[MAXIMO];
static int numClases;
static Ventana *ventanas[MAXIMO]; /* in creation order; a later window lies above an earlier one */
static int numVentanas;
static Ventana *captura;
static Punto cursor;
static int botones[3];
static uint16_t eleccion[64], ultimoMenu[512];
static int hayEleccion, menusMostrados, ultimaElegida;

static int Iguales(const uint16_t *a, const uint16_t *b)
{
    while (*a && *a == *b)
        a++, b++;
    return *a == *b;
}

static void Copiar(uint16_t *destino, const uint16_t *fuente, size_t cabida)
{
    size_t n = 0;
    for (; fuente && fuente[n] && n + 1 < cabida; n++)
        destino[n] = fuente[n];
    destino[n] = 0;
}

static void Anadir(size_t *largo, const uint16_t *texto)
{
    for (; *texto && *largo + 1 < sizeof ultimoMenu / 2; texto++)
        ultimoMenu[(*largo)++] = *texto;
    ultimoMenu[*largo] = 0;
}

static Ventana *Buscar(void *ventana)
{
    for (int i = 0; i < numVentanas; i++)
        if (ventanas[i] == ventana)
            return ventana;
    return 0;
}

static int Dentro(Rectangulo r, Punto p)
{
    return p.x >= r.izquierda && p.x < r.derecha && p.y >= r.arriba && p.y < r.abajo;
}

/* The window under a point: topmost windows first, then the rest, the latest above. A layered
   window lets the point through where its pixel is fully transparent. */
static Ventana *Debajo(Punto p)
{
    for (int encima = 1; encima >= 0; encima--)
        for (int i = numVentanas - 1; i >= 0; i--)
        {
            Ventana *v = ventanas[i];
            if (!v->visible || !(v->estiloExt & WS_EX_TOPMOST) != !encima || !Dentro(v->rect, p))
                continue;
            if (!(v->estiloExt & WS_EX_LAYERED))
                return v;
            int ancho = v->rect.derecha - v->rect.izquierda;
            if (v->pixeles && v->pixeles[(p.y - v->rect.arriba) * ancho + p.x - v->rect.izquierda] >> 24)
                return v;
        }
    return 0;
}

static void Quitar(Ventana *v)
{
    int i = 0;
    while (ventanas[i] != v)
        i++;
    memmove(ventanas + i, ventanas + i + 1, (numVentanas - i - 1) * sizeof(Ventana *));
    numVentanas--;
    if (captura == v)
        captura = 0;
    free(v->pixeles);
    free(v);
}

static Ventana *Nueva(const uint16_t *clase, const uint16_t *titulo, Procedimiento procedimiento, uint32_t estiloExt, Rectangulo rect)
{
    if (numVentanas == MAXIMO)
        return 0;
    Ventana *v = calloc(1, sizeof(Ventana));
    Copiar(v->clase, clase, 128);
    Copiar(v->titulo, titulo, 128);
    v->procedimiento = procedimiento;
    v->estiloExt = estiloExt;
    v->rect = rect;
    ventanas[numVentanas++] = v;
    return v;
}

EXPORTA void *FindWindowExW(void *padre, void *despues, const uint16_t *clase, const uint16_t *titulo)
{
    if (padre)
        return 0;
    int i = 0;
    if (despues)
        while (i < numVentanas && ventanas[i++] != despues)
            ;
    for (; i < numVentanas; i++)
        if ((!clase || Iguales(ventanas[i]->clase, clase)) && (!titulo || Iguales(ventanas[i]->titulo, titulo)))
            return ventanas[i];
    return 0;
}

/* Every window belongs to this process's one thread, whose id on Linux is the process id. */
EXPORTA uint32_t GetWindowThreadProcessId(void *ventana, uint32_t *proceso)
{
    if (!Buscar(ventana))
        return 0;
    if (proceso)
        *proceso = (uint32_t)getpid();
    return (uint32_t)getpid();
}

EXPORTA uint32_t GetDpiForWindow(void *ventana)
{
    return Buscar(ventana) ? 96 : 0;
}

EXPORTA int GetCursorPos(Punto *punto)
{
    *punto = cursor;
    return 1;
}

EXPORTA int ClientToScreen(void *ventana, Punto *punto)
{
    Ventana *v = Buscar(ventana);
    if (!v)
        return 0;
    punto->x += v->rect.izquierda;
    punto->y += v->rect.arriba;
    return 1;
}

/* The one monitor is the nearest to any point (the pet asks MONITOR_DEFAULTTONEAREST). */
EXPORTA void *MonitorFromPoint(Punto punto, uint32_t opciones)
{
    return (void *)&Pantalla;
}

EXPORTA int GetMonitorInfoW(void *monitor, InfoMonitor *info)
{
    if (monitor != &Pantalla || info->tamano < (int32_t)sizeof(InfoMonitor))
        return 0;
    info->monitor = Pantalla;
    info->trabajo = Trabajo;
    info->opciones = 1; /* MONITORINFOF_PRIMARY */
    return 1;
}

/* Answers whether the window was visible before. */
EXPORTA int ShowWindow(void *ventana, int orden)
{
    Ventana *v = Buscar(ventana);
    if (!v)
        return 0;
    int antes = v->visible;
    v->visible = orden != 0; /* SW_HIDE is 0 */
    return antes;
}

/* Nothing minimizes a window here. */
EXPORTA int IsIconic(void *ventana)
{
    return 0;
}

EXPORTA int IsWindowVisible(void *ventana)
{
    Ventana *v = Buscar(ventana);
    return v && v->visible;
}

EXPORTA int SetForegroundWindow(void *ventana)
{
    return Buscar(ventana) != 0;
}

EXPORTA int16_t GetAsyncKeyState(int tecla)
{
    return tecla >= 0 && tecla < 3 && botones[tecla] ? (int16_t)0x8000 : 0;
}

/* The buttons are not swapped (SM_SWAPBUTTON), the only metric the pet asks. */
EXPORTA int GetSystemMetrics(int indice)
{
    return 0;
}

/* A system cursor's handle is its id. */
EXPORTA void *LoadCursorW(void *instancia, void *nombre)
{
    return instancia ? 0 : nombre;
}

EXPORTA uint16_t RegisterClassExW(const ClaseVentana *clase)
{
    if (numClases == MAXIMO)
        return 0;
    Clase *nueva = &clases[numClases++];
    Copiar(nueva->nombre, clase->nombre, 128);
    nueva->procedimiento = clase->procedimiento;
    nueva->instancia = clase->instancia;
    return (uint16_t)(0xC000 + numClases);
}

EXPORTA int UnregisterClassW(const uint16_t *nombre, void *instancia)
{
    for (int i = 0; i < numClases; i++)
        if (Iguales(clases[i].nombre, nombre) && clases[i].instancia == instancia)
        {
            clases[i] = clases[--numClases];
            return 1;
        }
    return 0;
}

/* No creation messages are sent: the pet's procedure answers only mouse messages and WM_CLOSE.
   The window starts hidden: the pet creates it without WS_VISIBLE and shows it with ShowWindow. */
EXPORTA void *CreateWindowExW(uint32_t estiloExt, const uint16_t *clase, const uint16_t *titulo, uint32_t estilo,
                              int x, int y, int ancho, int alto, void *padre, void *menu, void *instancia, void *parametro)
{
    for (int i = 0; i < numClases; i++)
        if (Iguales(clases[i].nombre, clase) && clases[i].instancia == instancia)
            return Nueva(clase, titulo, clases[i].procedimiento, estiloExt, (Rectangulo){ x, y, x + ancho, y + alto });
    return 0;
}

EXPORTA int DestroyWindow(void *ventana)
{
    Ventana *v = Buscar(ventana);
    if (!v)
        return 0;
    Quitar(v);
    return 1;
}

EXPORTA intptr_t DefWindowProcW(void *ventana, uint32_t mensaje, uintptr_t parametro, intptr_t posicion)
{
    return 0;
}

/* There is no message queue here: the pet posts only WM_NULL, which does nothing. */
EXPORTA int PostMessageW(void *ventana, uint32_t mensaje, uintptr_t parametro, intptr_t posicion)
{
    return Buscar(ventana) != 0;
}

/* Moves, resizes and repaints a layered window from the bitmap selected into the source DC. Only
   per-pixel alpha (ULW_ALPHA with AC_SRC_ALPHA), which the pet asks, is taken. */
EXPORTA int UpdateLayeredWindow(void *ventana, void *pantalla, const Punto *destino, const Tamano *tamano, void *contexto,
                                const Punto *fuente, uint32_t clave, const Mezcla *mezcla, uint32_t opciones)
{
    Ventana *v = Buscar(ventana);
    if (!v || !(v->estiloExt & WS_EX_LAYERED) || opciones != ULW_ALPHA || mezcla->formato != AC_SRC_ALPHA)
        return 0;
    Tamano t = *tamano;
    Punto desde = *fuente;
    Mapa *mapa = ((Contexto *)contexto)->mapa;
    if (!mapa->bits || t.ancho <= 0 || t.alto <= 0 || desde.x < 0 || desde.y < 0
        || desde.x + t.ancho > mapa->ancho || desde.y + t.alto > mapa->alto)
        return 0;
    free(v->pixeles);
    v->pixeles = malloc((size_t)t.ancho * t.alto * 4);
    for (int fila = 0; fila < t.alto; fila++)
        memcpy(v->pixeles + (size_t)fila * t.ancho, mapa->bits + (size_t)(desde.y + fila) * mapa->ancho + desde.x, (size_t)t.ancho * 4);
    v->rect = (Rectangulo){ destino->x, destino->y, destino->x + t.ancho, destino->y + t.alto };
    return 1;
}

EXPORTA void *SetCapture(void *ventana)
{
    Ventana *antes = captura;
    captura = Buscar(ventana);
    return antes;
}

EXPORTA void *GetCapture(void)
{
    return captura;
}

EXPORTA int ReleaseCapture(void)
{
    captura = 0;
    return 1;
}

EXPORTA void *WindowFromPoint(Punto punto)
{
    return Debajo(punto);
}

EXPORTA void *CreatePopupMenu(void)
{
    return calloc(1, sizeof(Menu));
}

EXPORTA int AppendMenuW(void *menu, uint32_t opciones, uintptr_t id, const uint16_t *texto)
{
    Menu *m = menu;
    if (!m || m->cuantas == 16)
        return 0;
    Opcion *o = &m->opciones[m->cuantas++];
    o->id = (uint32_t)id;
    o->opciones = opciones;
    Copiar(o->texto, opciones & MF_SEPARATOR ? 0 : texto, 64);
    return 1;
}

EXPORTA int DestroyMenu(void *menu)
{
    free(menu);
    return menu != 0;
}

/* Windows holds the menu open until the person picks or dismisses it; here the pick was named
   beforehand with EscritorioElegir, and anything else dismisses it. An item is picked by its
   whole text or its first word. The item's id is returned (the pet asks TPM_RETURNCMD), 0 when
   dismissed. */
EXPORTA int TrackPopupMenuEx(void *menu, uint32_t opciones, int x, int y, void *ventana, void *parametros)
{
    Menu *m = menu;
    if (!m || !Buscar(ventana))
        return 0;
    menusMostrados++;
    int elegida = 0;
    size_t largo = 0;
    ultimoMenu[0] = 0;
    for (int i = 0; i < m->cuantas; i++)
    {
        Opcion *o = &m->opciones[i];
        if (o->opciones & MF_SEPARATOR)
            continue;
        if (largo)
            Anadir(&largo, u", ");
        Anadir(&largo, o->texto);
        int n = 0;
        while (eleccion[n] && eleccion[n] == o->texto[n])
            n++;
        if (hayEleccion && !elegida && !eleccion[n] && (!o->texto[n] || o->texto[n] == ' '))
            elegida = (int)o->id;
    }
    hayEleccion = 0;
    ultimaElegida = elegida;
    return elegida;
}

/* The player's calls. */

/* A fresh desk: no windows, classes, capture or pressed buttons, and the Unity player's main
   window of the given client size shown in the middle of the work area, the cursor at its centre. */
EXPORTA void EscritorioIniciar(int ancho, int alto)
{
    while (numVentanas)
        Quitar(ventanas[0]);
    numClases = hayEleccion = menusMostrados = ultimaElegida = 0;
    memset(botones, 0, sizeof botones);
    ultimoMenu[0] = 0;
    int x = (Trabajo.derecha - ancho) / 2, y = (Trabajo.abajo - alto) / 2;
    Nueva(ClasePrincipal, TituloPrincipal, 0, 0, (Rectangulo){ x, y, x + ancho, y + alto })->visible = 1;
    cursor = (Punto){ x + ancho / 2, y + alto / 2 };
}

/* Windows keeps the cursor on the screen. */
EXPORTA void EscritorioCursor(int x, int y)
{
    cursor.x = x < Pantalla.izquierda ? Pantalla.izquierda : x >= Pantalla.derecha ? Pantalla.derecha - 1 : x;
    cursor.y = y < Pantalla.arriba ? Pantalla.arriba : y >= Pantalla.abajo ? Pantalla.abajo - 1 : y;
}

/* Presses or releases the left (1) or right (2) button where the cursor is, and hands the
   message to the capturing window, or else to the window under the cursor, in client
   coordinates as two signed 16-bit halves. */
EXPORTA void EscritorioBoton(int boton, int pulsado)
{
    if (boton != VK_LBUTTON && boton != VK_RBUTTON)
        return;
    botones[boton] = pulsado != 0;
    Ventana *v = captura ? captura : Debajo(cursor);
    if (!v || !v->procedimiento)
        return;
    uint32_t mensaje = boton == VK_LBUTTON ? (pulsado ? WM_LBUTTONDOWN : WM_LBUTTONUP) : (pulsado ? WM_RBUTTONDOWN : WM_RBUTTONUP);
    uintptr_t teclas = (botones[VK_LBUTTON] ? MK_LBUTTON : 0) | (botones[VK_RBUTTON] ? MK_RBUTTON : 0);
    uint32_t x = (uint16_t)(cursor.x - v->rect.izquierda), y = (uint16_t)(cursor.y - v->rect.arriba);
    v->procedimiento(v, mensaje, teclas, (intptr_t)(x | y << 16));
}

/* The item the next pop-up menu returns; null dismisses it. */
EXPORTA void EscritorioElegir(const uint16_t *opcion)
{
    hayEleccion = opcion != 0;
    Copiar(eleccion, opcion, 64);
}

/* How many menus were shown, the id picked in the last one (0: dismissed), and its items joined
   by commas. */
EXPORTA const uint16_t *EscritorioMenu(int *mostrados, int *elegida)
{
    *mostrados = menusMostrados;
    *elegida = ultimaElegida;
    return ultimoMenu;
}

/* The rect of the topmost visible layered window (the pet); 0 when there is none. */
EXPORTA int EscritorioGotita(Rectangulo *rect)
{
    for (int i = numVentanas - 1; i >= 0; i--)
        if (ventanas[i]->visible && ventanas[i]->estiloExt & WS_EX_LAYERED)
        {
            *rect = ventanas[i]->rect;
            return 1;
        }
    return 0;
}

EXPORTA int EscritorioPrincipalVisible(void)
{
    Ventana *v = FindWindowExW(0, 0, ClasePrincipal, 0);
    return v && v->visible;
}
