/*
 * Stand-in for kernel32.dll, which exists only on Windows: the four calls WordDocumentAddin makes,
 * built as libkernel32.so and reached through the dllmap in WordDocumentAddin.dll.config.
 * LoadLibrary hands out a handle for a file that exists; the activation-context calls check the
 * manifest file and keep the stack of cookies handed out, but isolate nothing.
 */
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

typedef struct {
    int32_t cbSize;
    uint32_t dwFlags;
    const char *lpSource;
    uint16_t wProcessorArchitecture;
    uint16_t wLangId;
    const char *lpAssemblyDirectory;
    const char *lpResourceName;
    const char *lpApplicationName;
    void *hModule;
} ACTCTX;

static intptr_t lastHandle;
static intptr_t cookies[64];
static int depth;

void *LoadLibrary(const char *fileName)
{
    return access(fileName, F_OK) == 0 ? (void *)++lastHandle : NULL;
}

void *CreateActCtx(const ACTCTX *actctx)
{
    if (actctx->cbSize < (int32_t)sizeof(ACTCTX) || access(actctx->lpSource, F_OK) != 0)
        return INVALID_HANDLE_VALUE;
    return (void *)++lastHandle;
}

int ActivateActCtx(void *actCtx, intptr_t *cookie)
{
    if (actCtx == INVALID_HANDLE_VALUE || (intptr_t)actCtx > lastHandle || depth == 64)
        return 0;
    *cookie = cookies[depth++] = ++lastHandle;
    return 1;
}

int DeactivateActCtx(uint32_t flags, intptr_t cookie)
{
    if (depth == 0 || cookies[depth - 1] != cookie)
        return 0;
    depth--;
    return 1;
}
