/*
 * Stand-in for the parts of Windows Media Foundation (mfplat.dll and mfreadwrite.dll) that
 * Mp4Encoder calls, for running it under Mono on Linux. Built as libmfplat.so; libmfreadwrite.so
 * is a link to the same library. The objects are COM objects whose vtable slots follow
 * MfNative's interface declarations; slots the encoder does not call return E_NOTIMPL.
 * The sink writer keeps each stream's input type and the samples' bytes, and on Finalize hands
 * them to Debian's ffmpeg, which encodes H.264 video (and AAC audio) into the MP4 file. RGB32
 * input is read as bottom-up BGRX rows, as Media Foundation reads it.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/wait.h>

#include "com.h"

#define MF_E_INVALIDMEDIATYPE ((HRESULT)0xC00D36B4)
#define MF_E_INVALIDSTREAMNUMBER ((HRESULT)0xC00D36B3)
#define MF_E_INVALIDREQUEST ((HRESULT)0xC00D36B2)
static const GUID IID_IMFAttributes = { 0x2cd2d921, 0xc447, 0x44a7, { 0xa1, 0x3c, 0x4a, 0xda, 0xbf, 0xc2, 0x47, 0xe3 } };
static const GUID IID_IMFMediaType = { 0x44ae0fa8, 0xea31, 0x4109, { 0x8d, 0x2e, 0x4c, 0xae, 0x49, 0x97, 0xc5, 0x55 } };
static const GUID IID_IMFSample = { 0xc40a00f2, 0xb93a, 0x4d80, { 0xae, 0x8c, 0x5a, 0x1c, 0x63, 0x4f, 0x58, 0xe4 } };
static const GUID IID_IMFMediaBuffer = { 0x045fa593, 0x8799, 0x42b8, { 0xbc, 0x8d, 0x89, 0x68, 0xc6, 0x45, 0x35, 0x07 } };
static const GUID IID_IMFSinkWriter = { 0x3137f1cd, 0xfe5e, 0x4805, { 0xa5, 0xd8, 0xfb, 0x47, 0x74, 0x48, 0xcb, 0x3d } };
static const GUID MF_MT_MAJOR_TYPE = { 0x48eba18e, 0xf8c9, 0x4687, { 0xbf, 0x11, 0x0a, 0x74, 0xc9, 0xf9, 0x6a, 0x8f } };
static const GUID MF_MT_SUBTYPE = { 0xf7e34c9a, 0x42e8, 0x4714, { 0xb7, 0x4b, 0xcb, 0x29, 0xd7, 0x2c, 0x35, 0xe5 } };
static const GUID MF_MT_AVG_BITRATE = { 0x20332624, 0xfb0d, 0x4d9e, { 0xbd, 0x0d, 0xcb, 0xf6, 0x78, 0x6c, 0x10, 0x2e } };
static const GUID MF_MT_FRAME_SIZE = { 0x1652c33d, 0xd6b2, 0x4012, { 0xb8, 0x34, 0x72, 0x03, 0x08, 0x49, 0xa3, 0x7d } };
static const GUID MF_MT_FRAME_RATE = { 0xc459a2e8, 0x3d2c, 0x4e44, { 0xb1, 0x32, 0xfe, 0xe5, 0x15, 0x6c, 0x7b, 0xb0 } };
static const GUID MF_MT_AUDIO_NUM_CHANNELS = { 0x37e48bf5, 0x645e, 0x4c5b, { 0x89, 0xde, 0xad, 0xa9, 0xe2, 0x9b, 0x69, 0x6a } };
static const GUID MF_MT_AUDIO_SAMPLES_PER_SECOND = { 0x5faeeae7, 0x0290, 0x4c31, { 0x9e, 0x8a, 0xc5, 0x34, 0xf6, 0x8d, 0x9d, 0xba } };
static const GUID MF_MT_AUDIO_BITS_PER_SAMPLE = { 0xf2deb57f, 0x40fa, 0x4764, { 0xaa, 0x33, 0xed, 0x4f, 0x2d, 0x1f, 0xf6, 0x69 } };
static const GUID MF_MT_AUDIO_AVG_BYTES_PER_SECOND = { 0x1aab75c8, 0xcfef, 0x451c, { 0xab, 0x95, 0xac, 0x03, 0x4b, 0x8e, 0x17, 0x31 } };
static const GUID MFMediaType_Video = { 0x73646976, 0x0000, 0x0010, { 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71 } };
static const GUID MFMediaType_Audio = { 0x73647561, 0x0000, 0x0010, { 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71 } };
static const GUID MFVideoFormat_H264 = MEDIATYPE(0x34363248);
static const GUID MFVideoFormat_RGB32 = MEDIATYPE(0x00000016);
static const GUID MFAudioFormat_AAC = MEDIATYPE(0x00001610);
static const GUID MFAudioFormat_Float = MEDIATYPE(0x00000003);
static const GUID MFAudioFormat_PCM = MEDIATYPE(0x00000001);

/* IMFMediaType: an attribute store that keeps GUID, UINT32 and UINT64 values. */
#define MAX_ATTRIBUTES 32
typedef struct { GUID key; GUID guid; uint64_t number; } attribute;
typedef struct { object base; int count; attribute items[MAX_ATTRIBUTES]; } media_type;

static attribute *find(media_type *self, const GUID *key, int add)
{
    for (int i = 0; i < self->count; i++) if (same(&self->items[i].key, key)) return &self->items[i];
    if (!add || self->count == MAX_ATTRIBUTES) return NULL;
    self->items[self->count].key = *key;
    return &self->items[self->count++];
}

static HRESULT SetUINT64(media_type *self, const GUID *key, uint64_t value)
{
    if (!key) return E_POINTER;
    attribute *item = find(self, key, 1);
    if (!item) return E_OUTOFMEMORY;
    item->number = value;
    return S_OK;
}

static HRESULT SetUINT32(media_type *self, const GUID *key, uint32_t value) { return SetUINT64(self, key, value); }

static HRESULT SetGUID(media_type *self, const GUID *key, const GUID *value)
{
    if (!key || !value) return E_POINTER;
    attribute *item = find(self, key, 1);
    if (!item) return E_OUTOFMEMORY;
    item->guid = *value;
    return S_OK;
}

static uint64_t number(media_type *type, const GUID *key)
{
    attribute *item = find(type, key, 0);
    return item ? item->number : 0;
}

static int is(media_type *type, const GUID *key, const GUID *value)
{
    attribute *item = find(type, key, 0);
    return item && same(&item->guid, value);
}

static void *media_type_vtable[38];

HRESULT MFCreateMediaType(void **result)
{
    if (!result) return E_POINTER;
    if (!media_type_vtable[0])
    {
        fill(media_type_vtable, 38);
        media_type_vtable[3 + 18] = SetUINT32; media_type_vtable[3 + 19] = SetUINT64; media_type_vtable[3 + 21] = SetGUID;
    }
    *result = create(sizeof(media_type), media_type_vtable, &IID_IMFMediaType, &IID_IMFAttributes, NULL);
    return *result ? S_OK : E_OUTOFMEMORY;
}

/* IMFMediaBuffer: Lock, Unlock and SetCurrentLength over a block of memory. */
typedef struct { object base; uint8_t *data; uint32_t maximum, current; } memory_buffer;

static HRESULT Lock(memory_buffer *self, uint8_t **data, uint32_t *maximum, uint32_t *current)
{
    if (!data) return E_POINTER;
    *data = self->data;
    if (maximum) *maximum = self->maximum;
    if (current) *current = self->current;
    return S_OK;
}

static HRESULT Unlock(memory_buffer *self) { (void)self; return S_OK; }

static HRESULT SetCurrentLength(memory_buffer *self, uint32_t length)
{
    if (length > self->maximum) return E_INVALIDARG;
    self->current = length;
    return S_OK;
}

static void destroy_buffer(object *self) { free(((memory_buffer *)self)->data); }
static void *buffer_vtable[8];

HRESULT MFCreateMemoryBuffer(uint32_t maximum, void **result)
{
    if (!result) return E_POINTER;
    if (!buffer_vtable[0])
    {
        fill(buffer_vtable, 8);
        buffer_vtable[3] = Lock; buffer_vtable[4] = Unlock; buffer_vtable[6] = SetCurrentLength;
    }
    memory_buffer *self = create(sizeof(memory_buffer), buffer_vtable, &IID_IMFMediaBuffer, NULL, destroy_buffer);
    if (self && !(self->data = malloc(maximum ? maximum : 1))) { free(self); self = NULL; }
    if (self) self->maximum = maximum;
    *result = self;
    return self ? S_OK : E_OUTOFMEMORY;
}

/* IMFSample: a time, a duration and the buffers added to it. */
#define MAX_BUFFERS 8
typedef struct { object base; int64_t time, duration; int count; memory_buffer *buffers[MAX_BUFFERS]; } sample;

static HRESULT SetSampleTime(sample *self, int64_t time) { self->time = time; return S_OK; }
static HRESULT SetSampleDuration(sample *self, int64_t duration) { self->duration = duration; return S_OK; }

static HRESULT AddBuffer(sample *self, memory_buffer *buffer)
{
    if (!buffer) return E_POINTER;
    if (self->count == MAX_BUFFERS) return E_OUTOFMEMORY;
    AddRef(&buffer->base);
    self->buffers[self->count++] = buffer;
    return S_OK;
}

static void destroy_sample(object *self)
{
    sample *s = (sample *)self;
    for (int i = 0; i < s->count; i++) Release(&s->buffers[i]->base);
}

static void *sample_vtable[47];

HRESULT MFCreateSample(void **result)
{
    if (!result) return E_POINTER;
    if (!sample_vtable[0])
    {
        fill(sample_vtable, 47);
        sample_vtable[3 + 33] = SetSampleTime; sample_vtable[3 + 35] = SetSampleDuration; sample_vtable[3 + 39] = AddBuffer;
    }
    *result = create(sizeof(sample), sample_vtable, &IID_IMFSample, &IID_IMFAttributes, destroy_sample);
    return *result ? S_OK : E_OUTOFMEMORY;
}

/* IMFSinkWriter: each stream's format and its bytes in a temporary file until Finalize. */
typedef struct
{
    int audio, has_input;
    uint64_t bitrate;
    uint32_t width, height, rate_numerator, rate_denominator;
    uint32_t sample_rate, channels, bits, is_float;
    char raw[64];
    FILE *file;
} stream;

typedef struct { object base; char *path; int count, writing, finalized; stream streams[2]; } sink_writer;

static HRESULT AddStream(sink_writer *self, media_type *target, uint32_t *index)
{
    if (!target || !index) return E_POINTER;
    if (self->writing || self->count == 2) return MF_E_INVALIDREQUEST;
    stream *s = &self->streams[self->count];
    memset(s, 0, sizeof(*s));
    if (is(target, &MF_MT_MAJOR_TYPE, &MFMediaType_Video) && is(target, &MF_MT_SUBTYPE, &MFVideoFormat_H264)) s->bitrate = number(target, &MF_MT_AVG_BITRATE);
    else if (is(target, &MF_MT_MAJOR_TYPE, &MFMediaType_Audio) && is(target, &MF_MT_SUBTYPE, &MFAudioFormat_AAC)) { s->audio = 1; s->bitrate = 8 * number(target, &MF_MT_AUDIO_AVG_BYTES_PER_SECOND); }
    else return MF_E_INVALIDMEDIATYPE;
    *index = self->count++;
    return S_OK;
}

static HRESULT SetInputMediaType(sink_writer *self, uint32_t index, media_type *input, void *parameters)
{
    (void)parameters;
    if (!input) return E_POINTER;
    if (index >= (uint32_t)self->count) return MF_E_INVALIDSTREAMNUMBER;
    stream *s = &self->streams[index];
    if (!s->audio)
    {
        uint64_t size = number(input, &MF_MT_FRAME_SIZE), rate = number(input, &MF_MT_FRAME_RATE);
        if (!is(input, &MF_MT_SUBTYPE, &MFVideoFormat_RGB32) || !size || !(uint32_t)rate || !(rate >> 32)) return MF_E_INVALIDMEDIATYPE;
        s->width = size >> 32; s->height = (uint32_t)size;
        s->rate_numerator = rate >> 32; s->rate_denominator = (uint32_t)rate;
    }
    else
    {
        s->is_float = is(input, &MF_MT_SUBTYPE, &MFAudioFormat_Float);
        s->sample_rate = number(input, &MF_MT_AUDIO_SAMPLES_PER_SECOND);
        s->channels = number(input, &MF_MT_AUDIO_NUM_CHANNELS);
        s->bits = number(input, &MF_MT_AUDIO_BITS_PER_SAMPLE);
        if (!(s->is_float ? s->bits == 32 : is(input, &MF_MT_SUBTYPE, &MFAudioFormat_PCM) && (s->bits == 8 || s->bits == 16 || s->bits == 24 || s->bits == 32)) || !s->sample_rate || !s->channels)
            return MF_E_INVALIDMEDIATYPE;
    }
    s->has_input = 1;
    return S_OK;
}

static HRESULT BeginWriting(sink_writer *self)
{
    if (self->writing || self->count == 0) return MF_E_INVALIDREQUEST;
    for (int i = 0; i < self->count; i++) if (!self->streams[i].has_input) return MF_E_INVALIDMEDIATYPE;
    for (int i = 0; i < self->count; i++)
    {
        stream *s = &self->streams[i];
        snprintf(s->raw, sizeof(s->raw), "%s/mfplat-XXXXXX", getenv("TMPDIR") ? getenv("TMPDIR") : "/tmp");
        int descriptor = mkstemp(s->raw);
        if (descriptor < 0 || !(s->file = fdopen(descriptor, "wb"))) return E_FAIL;
    }
    self->writing = 1;
    return S_OK;
}

static HRESULT WriteSample(sink_writer *self, uint32_t index, sample *sample)
{
    if (!sample) return E_POINTER;
    if (!self->writing || self->finalized) return MF_E_INVALIDREQUEST;
    if (index >= (uint32_t)self->count) return MF_E_INVALIDSTREAMNUMBER;
    for (int i = 0; i < sample->count; i++)
        if (fwrite(sample->buffers[i]->data, 1, sample->buffers[i]->current, self->streams[index].file) != sample->buffers[i]->current) return E_FAIL;
    return S_OK;
}

static void close_streams(sink_writer *self)
{
    for (int i = 0; i < self->count; i++)
    {
        stream *s = &self->streams[i];
        if (s->file) { fclose(s->file); s->file = NULL; }
        if (s->raw[0]) { unlink(s->raw); s->raw[0] = 0; }
    }
}

/* Runs ffmpeg on the raw streams: video as bottom-up BGRX frames, flipped the right way up. */
static HRESULT Finalize(sink_writer *self)
{
    if (!self->writing || self->finalized) return MF_E_INVALIDREQUEST;
    self->finalized = 1;
    for (int i = 0; i < self->count; i++) fflush(self->streams[i].file);
    char text[8][32];
    const char *arguments[48];
    int n = 0, t = 0;
    arguments[n++] = "ffmpeg"; arguments[n++] = "-nostdin"; arguments[n++] = "-loglevel"; arguments[n++] = "error"; arguments[n++] = "-y";
    for (int i = 0; i < self->count; i++)
    {
        stream *s = &self->streams[i];
        if (!s->audio)
        {
            snprintf(text[t], 32, "%ux%u", s->width, s->height);
            arguments[n++] = "-f"; arguments[n++] = "rawvideo"; arguments[n++] = "-pix_fmt"; arguments[n++] = "bgr0"; arguments[n++] = "-video_size"; arguments[n++] = text[t++];
            snprintf(text[t], 32, "%u/%u", s->rate_numerator, s->rate_denominator);
            arguments[n++] = "-framerate"; arguments[n++] = text[t++];
        }
        else
        {
            arguments[n++] = "-f";
            arguments[n++] = s->is_float ? "f32le" : s->bits == 8 ? "u8" : s->bits == 16 ? "s16le" : s->bits == 24 ? "s24le" : "s32le";
            snprintf(text[t], 32, "%u", s->sample_rate); arguments[n++] = "-ar"; arguments[n++] = text[t++];
            snprintf(text[t], 32, "%u", s->channels); arguments[n++] = "-ac"; arguments[n++] = text[t++];
        }
        arguments[n++] = "-i"; arguments[n++] = s->raw;
    }
    for (int i = 0; i < self->count; i++)
    {
        stream *s = &self->streams[i];
        snprintf(text[t], 32, "%llu", (unsigned long long)s->bitrate);
        if (!s->audio) { arguments[n++] = "-vf"; arguments[n++] = "vflip"; arguments[n++] = "-c:v"; arguments[n++] = "libx264"; arguments[n++] = "-pix_fmt"; arguments[n++] = "yuv420p"; arguments[n++] = "-b:v"; }
        else { arguments[n++] = "-c:a"; arguments[n++] = "aac"; arguments[n++] = "-b:a"; }
        arguments[n++] = text[t++];
    }
    arguments[n++] = "-f"; arguments[n++] = "mp4"; arguments[n++] = self->path; arguments[n] = NULL;
    int status = -1;
    pid_t child = fork();
    if (child == 0) { execvp("ffmpeg", (char **)arguments); _exit(127); }
    if (child > 0) waitpid(child, &status, 0);
    close_streams(self);
    return child > 0 && WIFEXITED(status) && WEXITSTATUS(status) == 0 ? S_OK : E_FAIL;
}

static void destroy_writer(object *self)
{
    close_streams((sink_writer *)self);
    free(((sink_writer *)self)->path);
}

static void *writer_vtable[14];

/* The URL arrives as UTF-16 and is kept as UTF-8. */
HRESULT MFCreateSinkWriterFromURL(const uint16_t *url, void *byte_stream, void *attributes, void **result)
{
    (void)byte_stream; (void)attributes;
    if (!result) return E_POINTER;
    *result = NULL;
    if (!url) return E_INVALIDARG;
    if (!writer_vtable[0])
    {
        fill(writer_vtable, 14);
        writer_vtable[3] = AddStream; writer_vtable[4] = SetInputMediaType; writer_vtable[5] = BeginWriting;
        writer_vtable[6] = WriteSample; writer_vtable[11] = Finalize;
    }
    size_t length = 0;
    while (url[length]) length++;
    char *path = malloc(length * 3 + 1), *out = path;
    if (!path) return E_OUTOFMEMORY;
    for (size_t i = 0; i < length; i++)
    {
        uint32_t c = url[i];
        if (c >= 0xd800 && c < 0xdc00 && i + 1 < length) c = 0x10000 + ((c - 0xd800) << 10) + (url[++i] - 0xdc00);
        if (c < 0x80) *out++ = c;
        else if (c < 0x800) { *out++ = 0xc0 | c >> 6; *out++ = 0x80 | (c & 0x3f); }
        else if (c < 0x10000) { *out++ = 0xe0 | c >> 12; *out++ = 0x80 | ((c >> 6) & 0x3f); *out++ = 0x80 | (c & 0x3f); }
        else { *out++ = 0xf0 | c >> 18; *out++ = 0x80 | ((c >> 12) & 0x3f); *out++ = 0x80 | ((c >> 6) & 0x3f); *out++ = 0x80 | (c & 0x3f); }
    }
    *out = 0;
    sink_writer *self = create(sizeof(sink_writer), writer_vtable, &IID_IMFSinkWriter, NULL, destroy_writer);
    if (!self) { free(path); return E_OUTOFMEMORY; }
    self->path = path;
    *result = self;
    return S_OK;
}

HRESULT MFStartup(uint32_t version, uint32_t flags) { (void)version; (void)flags; return S_OK; }
HRESULT MFShutdown(void) { return S_OK; }
