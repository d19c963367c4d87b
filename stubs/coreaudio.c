/*
 * Stand-in for the parts of Windows Core Audio that NAudio's WasapiLoopbackCapture and
 * WasapiCapture call, for running them under Mono on Linux: ole32's CoCreateInstance for the
 * MMDeviceEnumerator, then IMMDeviceEnumerator, IMMDevice, IAudioClient and IAudioCaptureClient.
 * Built as libole32.so, which Mono loads for ole32.dll. Vtable slots follow Windows' interface
 * declarations; slots NAudio does not call return E_NOTIMPL.
 * The default render (loopback) and capture endpoints are a pretend device that delivers 10 ms
 * packets as time passes after Start. It plays the WAV file that COREAUDIO_WAV names, whose
 * format is the device's mix format, and is silent past the file's end. With no file the device
 * is silent: 48 kHz, 2 channels, 32-bit float, every packet flagged silent.
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <time.h>

#include "com.h"

#define S_FALSE 1
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define E_NOTFOUND ((HRESULT)0x80070490)
#define AUDCLNT_E_NOT_INITIALIZED ((HRESULT)0x88890001)
#define AUDCLNT_E_ALREADY_INITIALIZED ((HRESULT)0x88890002)
#define AUDCLNT_E_WRONG_ENDPOINT_TYPE ((HRESULT)0x88890003)
#define AUDCLNT_E_NOT_STOPPED ((HRESULT)0x88890005)
#define AUDCLNT_S_BUFFER_EMPTY ((HRESULT)0x08890001)
#define AUDCLNT_STREAMFLAGS_LOOPBACK 0x00020000
#define AUDCLNT_BUFFERFLAGS_SILENT 0x2
#define WAVE_FORMAT_PCM 1
#define WAVE_FORMAT_IEEE_FLOAT 3
#define WAVE_FORMAT_EXTENSIBLE 0xFFFE
static const GUID CLSID_MMDeviceEnumerator = { 0xbcde0395, 0xe52f, 0x467c, { 0x8e, 0x3d, 0xc4, 0x57, 0x92, 0x91, 0x69, 0x2e } };
static const GUID IID_IMMDeviceEnumerator = { 0xa95664d2, 0x9614, 0x4f35, { 0xa7, 0x46, 0xde, 0x8d, 0xb6, 0x36, 0x17, 0xe6 } };
static const GUID IID_IMMDevice = { 0xd666063f, 0x1587, 0x4e43, { 0x81, 0xf1, 0xb9, 0x48, 0xe8, 0x07, 0x36, 0x3f } };
static const GUID IID_IAudioClient = { 0x1cb9ad4c, 0xdbfa, 0x4c32, { 0xb1, 0x78, 0xc2, 0xf5, 0x68, 0xa7, 0x03, 0xb2 } };
static const GUID IID_IAudioCaptureClient = { 0xc8adbd64, 0xe71e, 0x48a0, { 0xa4, 0xde, 0x18, 0x5c, 0x39, 0x5c, 0xd3, 0x17 } };
static const GUID KSDATAFORMAT_SUBTYPE_PCM = MEDIATYPE(WAVE_FORMAT_PCM);
static const GUID KSDATAFORMAT_SUBTYPE_IEEE_FLOAT = MEDIATYPE(WAVE_FORMAT_IEEE_FLOAT);

#pragma pack(push, 1)
typedef struct { uint16_t tag, channels; uint32_t rate, bytes_per_second; uint16_t block, bits, extra; } wave_format;
typedef struct { wave_format format; uint16_t valid_bits; uint32_t channel_mask; GUID subformat; } wave_format_extensible;
#pragma pack(pop)

/* IMMDevice: an endpoint, its mix format as WAVEFORMATEXTENSIBLE and the sound it plays. */
typedef struct { object base; int render; wave_format_extensible mix; uint8_t *sound; size_t length; } device;

/* Reads a RIFF WAVE file's fmt and data chunks. Only PCM and IEEE float are taken. */
static int load(device *self, const char *path)
{
    FILE *file = fopen(path, "rb");
    if (!file) return 0;
    char riff[12];
    struct { char id[4]; uint32_t size; } chunk;
    wave_format_extensible format;
    memset(&format, 0, sizeof(format));
    int has_format = 0;
    if (fread(riff, 1, 12, file) == 12 && !memcmp(riff, "RIFF", 4) && !memcmp(riff + 8, "WAVE", 4))
        while (!self->sound && fread(&chunk, 8, 1, file) == 1)
        {
            long next = ftell(file) + chunk.size + (chunk.size & 1);
            if (!memcmp(chunk.id, "fmt ", 4) && chunk.size >= 16)
                has_format = fread(&format, 1, chunk.size < sizeof(format) ? chunk.size : sizeof(format), file) >= 16;
            else if (!memcmp(chunk.id, "data", 4) && has_format && (self->sound = malloc(chunk.size ? chunk.size : 1)))
                self->length = fread(self->sound, 1, chunk.size, file);
            fseek(file, next, SEEK_SET);
        }
    fclose(file);
    wave_format *f = &format.format;
    int is_float = f->tag == WAVE_FORMAT_IEEE_FLOAT || (f->tag == WAVE_FORMAT_EXTENSIBLE && same(&format.subformat, &KSDATAFORMAT_SUBTYPE_IEEE_FLOAT));
    int is_pcm = f->tag == WAVE_FORMAT_PCM || (f->tag == WAVE_FORMAT_EXTENSIBLE && same(&format.subformat, &KSDATAFORMAT_SUBTYPE_PCM));
    if (!self->sound || !(is_float || is_pcm) || !f->rate || !f->channels || !f->bits || f->bits % 8 || f->block != f->channels * f->bits / 8) return 0;
    self->length -= self->length % f->block;
    if (f->tag != WAVE_FORMAT_EXTENSIBLE)
    {
        format.valid_bits = f->bits;
        format.channel_mask = f->channels == 1 ? 0x4 : f->channels == 2 ? 0x3 : 0;
        format.subformat = is_float ? KSDATAFORMAT_SUBTYPE_IEEE_FLOAT : KSDATAFORMAT_SUBTYPE_PCM;
    }
    f->tag = WAVE_FORMAT_EXTENSIBLE; f->extra = 22; f->bytes_per_second = f->rate * f->block;
    self->mix = format;
    return 1;
}

static void destroy_device(object *self) { free(((device *)self)->sound); }

/*
 * IAudioClient: the frames the device has made are counted from the time since Start, and
 * GetBuffer hands out those not yet released, a 10 ms packet at a time.
 */
typedef struct
{
    object base;
    device *device;
    int initialized, running;
    uint32_t buffer_frames, packet_frames;
    uint64_t made_before_start, released;
    struct timespec started;
    uint8_t *packet;
} audio_client;

static uint64_t made(audio_client *self)
{
    if (!self->running) return self->made_before_start;
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    int64_t nanoseconds = (now.tv_sec - self->started.tv_sec) * 1000000000LL + now.tv_nsec - self->started.tv_nsec;
    return self->made_before_start + (uint64_t)nanoseconds * self->device->mix.format.rate / 1000000000ULL;
}

static int packet_ready(audio_client *self) { return made(self) - self->released >= self->packet_frames; }

/* IAudioCaptureClient: one packet of the WAV file's bytes, or a silent one. */
typedef struct { object base; audio_client *client; } capture_client;

static HRESULT GetNextPacketSize(capture_client *self, uint32_t *frames)
{
    audio_client *client = self->client;
    if (!frames) return E_POINTER;
    *frames = packet_ready(client) ? client->packet_frames : 0;
    return S_OK;
}

static HRESULT GetBuffer(capture_client *self, uint8_t **data, uint32_t *frames, uint32_t *flags, uint64_t *position, uint64_t *counter)
{
    audio_client *client = self->client;
    device *source = client->device;
    if (!data || !frames || !flags) return E_POINTER;
    *data = NULL; *frames = 0; *flags = 0;
    if (!packet_ready(client)) return AUDCLNT_S_BUFFER_EMPTY;
    size_t size = (size_t)client->packet_frames * source->mix.format.block, offset = client->released * source->mix.format.block;
    size_t copied = offset < source->length ? (source->length - offset < size ? source->length - offset : size) : 0;
    if (copied) memcpy(client->packet, source->sound + offset, copied);
    memset(client->packet + copied, 0, size - copied);
    if (!copied) *flags = AUDCLNT_BUFFERFLAGS_SILENT;
    *data = client->packet;
    *frames = client->packet_frames;
    if (position) *position = client->released;
    if (counter)
    {
        struct timespec now;
        clock_gettime(CLOCK_MONOTONIC, &now);
        *counter = (uint64_t)now.tv_sec * 10000000ULL + now.tv_nsec / 100;
    }
    return S_OK;
}

static HRESULT ReleaseBuffer(capture_client *self, uint32_t frames)
{
    self->client->released += frames;
    return S_OK;
}

static void destroy_capture(object *self) { Release(&((capture_client *)self)->client->base); }
static void *capture_vtable[6];

/*
 * Under Mono the format arrives as a COM wrapper of NAudio's WaveFormat object, not as a
 * WAVEFORMATEX, so it cannot be read: the stream always has the mix format, which is the one
 * NAudio passes.
 */
static HRESULT Initialize(audio_client *self, int share_mode, uint32_t flags, int64_t duration, int64_t periodicity, const void *format, const GUID *session)
{
    (void)share_mode; (void)periodicity; (void)session;
    if (self->initialized) return AUDCLNT_E_ALREADY_INITIALIZED;
    if (!format) return E_POINTER;
    if (!(flags & AUDCLNT_STREAMFLAGS_LOOPBACK) != !self->device->render) return AUDCLNT_E_WRONG_ENDPOINT_TYPE;
    const wave_format *mix = &self->device->mix.format;
    self->packet_frames = mix->rate / 100;
    self->buffer_frames = (uint32_t)(duration * mix->rate / 10000000);
    if (self->buffer_frames < self->packet_frames) self->buffer_frames = self->packet_frames;
    if (!(self->packet = malloc((size_t)self->packet_frames * mix->block))) return E_OUTOFMEMORY;
    self->initialized = 1;
    return S_OK;
}

static HRESULT GetBufferSize(audio_client *self, uint32_t *frames)
{
    if (!frames) return E_POINTER;
    if (!self->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    *frames = self->buffer_frames;
    return S_OK;
}

/* The caller frees the format with CoTaskMemFree, which under Mono is free(). */
static HRESULT GetMixFormat(audio_client *self, wave_format_extensible **format)
{
    if (!format) return E_POINTER;
    if (!(*format = malloc(sizeof(wave_format_extensible)))) return E_OUTOFMEMORY;
    **format = self->device->mix;
    return S_OK;
}

static HRESULT Start(audio_client *self)
{
    if (!self->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    if (self->running) return AUDCLNT_E_NOT_STOPPED;
    clock_gettime(CLOCK_MONOTONIC, &self->started);
    self->running = 1;
    return S_OK;
}

static HRESULT Stop(audio_client *self)
{
    if (!self->running) return S_FALSE;
    self->made_before_start = made(self);
    self->running = 0;
    return S_OK;
}


static HRESULT GetService(audio_client *self, const GUID *iid, void **result)
{
    if (!iid || !result) return E_POINTER;
    *result = NULL;
    if (!self->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    if (!same(iid, &IID_IAudioCaptureClient)) return E_NOINTERFACE;
    if (!capture_vtable[0])
    {
        fill(capture_vtable, 6);
        capture_vtable[3] = GetBuffer; capture_vtable[4] = ReleaseBuffer; capture_vtable[5] = GetNextPacketSize;
    }
    capture_client *capture = create(sizeof(capture_client), capture_vtable, &IID_IAudioCaptureClient, NULL, destroy_capture);
    if (!capture) return E_OUTOFMEMORY;
    AddRef(&self->base);
    capture->client = self;
    *result = capture;
    return S_OK;
}

static void destroy_client(object *self)
{
    audio_client *client = (audio_client *)self;
    free(client->packet);
    Release(&client->device->base);
}

static void *client_vtable[15];

static HRESULT Activate(device *self, const GUID *iid, uint32_t context, void *parameters, void **result)
{
    (void)context; (void)parameters;
    if (!iid || !result) return E_POINTER;
    *result = NULL;
    if (!same(iid, &IID_IAudioClient)) return E_NOINTERFACE;
    if (!client_vtable[0])
    {
        fill(client_vtable, 15);
        client_vtable[3] = Initialize; client_vtable[4] = GetBufferSize; client_vtable[8] = GetMixFormat;
        client_vtable[10] = Start; client_vtable[11] = Stop; client_vtable[14] = GetService;
    }
    audio_client *client = create(sizeof(audio_client), client_vtable, &IID_IAudioClient, NULL, destroy_client);
    if (!client) return E_OUTOFMEMORY;
    AddRef(&self->base);
    client->device = self;
    *result = client;
    return S_OK;
}

static void *device_vtable[7];

/* IMMDeviceEnumerator: eRender (0) is the loopback endpoint, eCapture (1) the microphone. */
static HRESULT GetDefaultAudioEndpoint(object *self, int flow, int role, void **result)
{
    (void)self; (void)role;
    if (!result) return E_POINTER;
    *result = NULL;
    if (flow != 0 && flow != 1) return E_INVALIDARG;
    if (!device_vtable[0]) { fill(device_vtable, 7); device_vtable[3] = Activate; }
    device *endpoint = create(sizeof(device), device_vtable, &IID_IMMDevice, NULL, destroy_device);
    if (!endpoint) return E_OUTOFMEMORY;
    endpoint->render = flow == 0;
    const char *path = getenv("COREAUDIO_WAV");
    if (path && *path && !load(endpoint, path)) { Release(&endpoint->base); return E_NOTFOUND; }
    if (!endpoint->sound)
    {
        wave_format_extensible silent = { { WAVE_FORMAT_EXTENSIBLE, 2, 48000, 48000 * 8, 8, 32, 22 }, 32, 0x3, KSDATAFORMAT_SUBTYPE_IEEE_FLOAT };
        endpoint->mix = silent;
    }
    *result = endpoint;
    return S_OK;
}

static void *enumerator_vtable[8];

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **result)
{
    (void)outer; (void)context;
    if (!clsid || !iid || !result) return E_POINTER;
    *result = NULL;
    if (!same(clsid, &CLSID_MMDeviceEnumerator)) return REGDB_E_CLASSNOTREG;
    if (!enumerator_vtable[0]) { fill(enumerator_vtable, 8); enumerator_vtable[4] = GetDefaultAudioEndpoint; }
    object *enumerator = create(sizeof(object), enumerator_vtable, &IID_IMMDeviceEnumerator, NULL, NULL);
    if (!enumerator) return E_OUTOFMEMORY;
    HRESULT hr = QueryInterface(enumerator, iid, result);
    Release(enumerator);
    return hr;
}
