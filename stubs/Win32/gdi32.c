/* Stand-in for Windows' gdi32 for the desktop pet: memory DCs holding a 32-bit DIB section. */
#include <stdlib.h>
#include "gdi32.h"

#define EXPORTA __attribute__((visibility("default")))

typedef struct
{
    uint32_t tamano;
    int32_t ancho, alto;
    uint16_t planos, bitsPorPixel;
    uint32_t compresion, tamanoImagen;
    int32_t resolucionX, resolucionY;
    uint32_t coloresUsados, coloresImportantes;
} CabeceraMapa; /* BITMAPINFOHEADER */

/* A new memory DC holds a 1x1 stock bitmap, which SelectObject hands back. */
static Mapa deFabrica = { 1, 1, 0 };

EXPORTA void *CreateCompatibleDC(void *contexto)
{
    Contexto *nuevo = calloc(1, sizeof(Contexto));
    nuevo->mapa = &deFabrica;
    return nuevo;
}

/* Only a top-down DIB (negative height), which the pet asks, is made. */
EXPORTA void *CreateDIBSection(void *contexto, const CabeceraMapa *cabecera, uint32_t uso, void **bits, void *seccion, uint32_t desplazamiento)
{
    *bits = 0;
    if (cabecera->bitsPorPixel != 32 || cabecera->compresion != 0 || cabecera->ancho <= 0 || cabecera->alto >= 0 || seccion)
        return 0;
    Mapa *mapa = calloc(1, sizeof(Mapa));
    mapa->ancho = cabecera->ancho;
    mapa->alto = -cabecera->alto;
    mapa->bits = calloc((size_t)mapa->ancho * mapa->alto, 4);
    *bits = mapa->bits;
    return mapa;
}

EXPORTA void *SelectObject(void *contexto, void *objeto)
{
    Contexto *dc = contexto;
    if (!dc || !objeto)
        return 0;
    Mapa *anterior = dc->mapa;
    dc->mapa = objeto;
    return anterior;
}

EXPORTA int DeleteObject(void *objeto)
{
    Mapa *mapa = objeto;
    if (!mapa || mapa == &deFabrica)
        return 0;
    free(mapa->bits);
    free(mapa);
    return 1;
}

EXPORTA int DeleteDC(void *contexto)
{
    if (!contexto)
        return 0;
    free(contexto);
    return 1;
}
