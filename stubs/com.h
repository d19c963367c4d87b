/*
 * The COM object model that the stand-ins in stubs/ share: HRESULTs, GUIDs, and objects that
 * start with their vtable, count their references and answer QueryInterface for the interfaces
 * they name.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)

/* Media subtypes share the base GUID XXXXXXXX-0000-0010-8000-00AA00389B71. */
#define MEDIATYPE(code) { code, 0x0000, 0x0010, { 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71 } }
static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xc0, 0, 0, 0, 0, 0, 0, 0x46 } };

static int same(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

/*
 * Every object starts with its vtable, a reference count and the interfaces it answers to;
 * destroy, where set, frees what the object holds before the object itself is freed.
 */
typedef struct object
{
    void **vtable;
    int references;
    const GUID *interfaces[2];
    void (*destroy)(struct object *);
} object;

static HRESULT QueryInterface(object *self, const GUID *iid, void **result)
{
    if (!result) return E_POINTER;
    *result = NULL;
    if (!same(iid, &IID_IUnknown) && !same(iid, self->interfaces[0]) && !(self->interfaces[1] && same(iid, self->interfaces[1]))) return E_NOINTERFACE;
    __sync_add_and_fetch(&self->references, 1);
    *result = self;
    return S_OK;
}

static uint32_t AddRef(object *self) { return __sync_add_and_fetch(&self->references, 1); }

static uint32_t Release(object *self)
{
    int left = __sync_sub_and_fetch(&self->references, 1);
    if (left == 0) { if (self->destroy) self->destroy(self); free(self); }
    return left;
}

static HRESULT NotImplemented(void) { return E_NOTIMPL; }

static void *create(size_t size, void **vtable, const GUID *first, const GUID *second, void (*destroy)(object *))
{
    object *self = calloc(1, size);
    if (!self) return NULL;
    self->vtable = vtable; self->references = 1;
    self->interfaces[0] = first; self->interfaces[1] = second; self->destroy = destroy;
    return self;
}

/* Fills a vtable: IUnknown, then E_NOTIMPL in every slot the caller does not set. */
static void fill(void **vtable, int slots)
{
    vtable[0] = QueryInterface; vtable[1] = AddRef; vtable[2] = Release;
    for (int i = 3; i < slots; i++) vtable[i] = NotImplemented;
}
