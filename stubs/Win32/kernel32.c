/* Stand-in for Windows' kernel32 for the desktop pet: the process id and the process's own module handle. */
#include <stdint.h>
#include <unistd.h>

#define EXPORTA __attribute__((visibility("default")))

static char modulo;

EXPORTA uint32_t GetCurrentProcessId(void)
{
    return (uint32_t)getpid();
}

/* Only the process's own module (a null name) is known. */
EXPORTA void *GetModuleHandleW(const uint16_t *nombre)
{
    return nombre ? 0 : &modulo;
}
