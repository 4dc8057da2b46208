/* Stand-in for DXVK's d3d9 and a graphics adapter, for Linux machines without either. Built as
 * d3d9_dxvk.dll: Direct3DCreate9 gives an object with IDirect3D9's vtable layout, of which only
 * AddRef, Release and GetAdapterCount are filled. The adapter count comes from the environment
 * variable DXVK_STUB_ADAPTERS (1 when unset). */
#include <stdlib.h>

/* The marker that DxvkSelector.IsDxvk looks for in a d3d9.dll. */
const char dxvk_version[] = "DXVK_stub";

typedef struct Direct3D9 {
    void **vtbl;
    unsigned refs;
} Direct3D9;

static unsigned AddRef(Direct3D9 *self)
{
    return ++self->refs;
}

static unsigned Release(Direct3D9 *self)
{
    unsigned refs = --self->refs;
    if (refs == 0) free(self);
    return refs;
}

static unsigned GetAdapterCount(Direct3D9 *self)
{
    (void)self;
    const char *count = getenv("DXVK_STUB_ADAPTERS");
    return count ? (unsigned)strtoul(count, NULL, 10) : 1;
}

/* Slots 0 QueryInterface and 3 RegisterSoftwareDevice are never called. */
static void *vtable[] = { NULL, (void *)AddRef, (void *)Release, NULL, (void *)GetAdapterCount };

Direct3D9 *Direct3DCreate9(unsigned sdkVersion)
{
    if (sdkVersion != 32) return NULL;
    Direct3D9 *d3d = malloc(sizeof *d3d);
    if (!d3d) return NULL;
    d3d->vtbl = vtable;
    d3d->refs = 1;
    return d3d;
}
