/* Device stand-in for dxgi.dll's CreateDXGIFactory1, for Mono on Linux. The factory lists the adapters named in
   TORRINIX_DXGI_ADAPTERS (separated by ';'; a name starting "software:" carries the software flag); none when unset.
   Vtable slots match what Gpu.cs calls: factory Release 2, EnumAdapters1 12; adapter Release 2, GetDesc1 10. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    uint16_t Description[128];
    uint32_t VendorId, DeviceId, SubSysId, Revision;
    size_t DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
    uint32_t LuidLow; int32_t LuidHigh;
    uint32_t Flags;
} Desc1;

typedef struct { void **vtbl; Desc1 desc; } Adapter;
typedef struct { void **vtbl; char *names; } Factory;

static uint32_t ReleaseAdapter(Adapter *self) { free(self); return 0; }
static uint32_t ReleaseFactory(Factory *self) { free(self->names); free(self); return 0; }

static int GetDesc1(Adapter *self, Desc1 *out) { *out = self->desc; return 0; }
static void *adapterVtbl[11] = { NULL, NULL, (void *)ReleaseAdapter, NULL, NULL, NULL, NULL, NULL, NULL, NULL, (void *)GetDesc1 };

static int EnumAdapters1(Factory *self, uint32_t index, Adapter **out)
{
    const char *p = self->names;
    *out = NULL;
    for (uint32_t i = 0; p && *p; i++) {
        const char *end = strchr(p, ';');
        size_t len = end ? (size_t)(end - p) : strlen(p);
        if (i == index && len > 0) {
            Adapter *a = calloc(1, sizeof *a);
            a->vtbl = adapterVtbl;
            if (len > 9 && strncmp(p, "software:", 9) == 0) { a->desc.Flags = 2; p += 9; len -= 9; }
            for (size_t c = 0; c < len && c < 127; c++) a->desc.Description[c] = (unsigned char)p[c];
            *out = a;
            return 0;
        }
        p = end ? end + 1 : NULL;
    }
    return (int)0x887A0002; /* DXGI_ERROR_NOT_FOUND */
}

static void *factoryVtbl[13] = { NULL, NULL, (void *)ReleaseFactory, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, (void *)EnumAdapters1 };

int CreateDXGIFactory1(const void *riid, Factory **out)
{
    const char *env = getenv("TORRINIX_DXGI_ADAPTERS");
    Factory *f = calloc(1, sizeof *f);
    f->vtbl = factoryVtbl;
    f->names = strdup(env ? env : "");
    *out = f;
    return 0;
}
