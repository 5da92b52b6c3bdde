/* Stand-in for Windows' gdi32 for the desktop pet: the memory DCs and DIB sections that gdi32.c makes and user32.c's UpdateLayeredWindow reads. A handle is a pointer to one of these. */
#include <stdint.h>

typedef struct Mapa
{
    int ancho, alto;
    uint32_t *bits; /* 32-bit BGRA, read as 0xAARRGGBB, row 0 at the top */
} Mapa;

typedef struct Contexto
{
    Mapa *mapa;
} Contexto;
