/*
 * Stand-in for the Windows host of AlleRel's backend and launcher under Mono: it answers the
 * P/Invoke calls the programs make into kernel32, setupapi, advapi32 (registry), winspool.drv,
 * gdi32 (print calls) and user32. Behind it stand simulated Mivolix USB printers (printers.conf:
 * IEEE 1284 ID, the IEEE 1284.4 device side, control replies from an EEPROM image kept in
 * state/) and a simulated spooler with one queue per printer. It is not part of the programs.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

typedef uint16_t wchar;
typedef int BOOL;
#define MAX_PRINTERS 8
#define MAX_JOBS 32
#define BUFFER (1 << 20)

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int fail(int code) { errno = code; return 0; }

/* ---------- printers and their EEPROM ---------- */
typedef struct { const char *model; int size, serial, charge; uint8_t a, b; } Model;
static const Model models[] = {
    { "L130", 0x200, 192, 0x0a, 0x82, 0x02 }, { "L800", 0x100, 206, 0x0e, 0x96, 0x05 },
    { "L805", 0x200, 206, -1, 0x43, 0x01 },   { "L8050", 0x800, 216, 0xff, 0x4b, 0x33 } };

typedef struct {
    int host_used, credit;          /* packets the host sent since the last grant; credit to send */
    uint8_t *message; size_t length; /* message being received */
    uint8_t *out; size_t out_length; /* reply waiting for credit */
} Channel;

typedef struct {
    char port[16], serial[16], name[64], path[256];
    int pid, busy_polls, busy_state, pages, cleanings, packet_mode;
    const Model *model;
    uint8_t eeprom[0x800];
    uint8_t *in; size_t in_length;       /* bytes written by the host, not yet parsed */
    uint8_t *out; size_t out_length;     /* bytes the host will read */
    Channel channels[256];
} Printer;

static Printer printers[MAX_PRINTERS];
static int printer_count = -1;
static char state_dir[512];

static void save_eeprom(Printer *p) {
    char path[700]; snprintf(path, sizeof path, "%s/%s.eeprom", state_dir, p->port);
    mkdir(state_dir, 0755);
    FILE *f = fopen(path, "wb"); if (!f) return;
    fwrite(p->eeprom, 1, p->model->size, f); fclose(f);
}

static void initial_eeprom(Printer *p) {
    const Model *m = p->model;
    memset(p->eeprom, 0, sizeof p->eeprom);
    memcpy(p->eeprom + m->serial, p->serial, strlen(p->serial) < 10 ? strlen(p->serial) : 10);
    /* Waste counters as ServiceProfile.Counters reads them, about half full. */
    if (!strcmp(m->model, "L130")) { p->eeprom[24] = 0x10; p->eeprom[25] = 0x0c; p->eeprom[30] = 2; }
    if (!strcmp(m->model, "L800") || !strcmp(m->model, "L805")) { p->eeprom[28] = 0xb8; p->eeprom[29] = 0x22; p->eeprom[30] = 0x00; p->eeprom[31] = 0x50; }
    if (!strcmp(m->model, "L805")) { p->eeprom[258] = 0x12; p->eeprom[259] = 0x11; }
    /* Error registers: a general code and a printer code. */
    p->eeprom[0x10] = 0x01; p->eeprom[0x11] = 0x00; p->eeprom[0x12] = 0xf1;
    /* Head ID bytes and a packed initialisation date after the serial. */
    int head = m->serial + 10;
    p->eeprom[head] = 0x12; p->eeprom[head + 1] = 0x34; p->eeprom[head + 2] = 5; p->eeprom[head + 3] = 0x2a; p->eeprom[head + 4] = 0x6f;
}

static void load(void) {
    if (printer_count >= 0) return;
    printer_count = 0;
    Dl_info info; char dir[400] = ".";
    if (dladdr((void *)load, &info) && info.dli_fname) { strncpy(dir, info.dli_fname, sizeof dir - 1); char *slash = strrchr(dir, '/'); if (slash) *slash = 0; }
    const char *conf = getenv("WINHOST_CONFIG"); char conf_path[500];
    if (!conf) { snprintf(conf_path, sizeof conf_path, "%s/printers.conf", dir); conf = conf_path; }
    const char *state = getenv("WINHOST_STATE");
    if (state) snprintf(state_dir, sizeof state_dir, "%s", state); else snprintf(state_dir, sizeof state_dir, "%s/state", dir);
    FILE *f = fopen(conf, "r"); if (!f) return;
    char line[256];
    while (fgets(line, sizeof line, f) && printer_count < MAX_PRINTERS) {
        Printer *p = &printers[printer_count]; char model[16];
        if (line[0] == '#' || sscanf(line, "%15s %15s %d %15s", p->port, model, &p->pid, p->serial) != 4) continue;
        p->model = NULL;
        for (size_t i = 0; i < sizeof models / sizeof *models; i++) if (!strcmp(models[i].model, model)) p->model = &models[i];
        if (!p->model) continue;
        snprintf(p->name, sizeof p->name, "MIVOLIX %s Series", model);
        snprintf(p->path, sizeof p->path, "\\\\?\\usb#vid_04b8&pid_%04x#%s#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}", p->pid, p->serial);
        p->in = malloc(BUFFER); p->out = malloc(BUFFER);
        char path[700]; snprintf(path, sizeof path, "%s/%s.eeprom", state_dir, p->port);
        FILE *e = fopen(path, "rb");
        if (!e || fread(p->eeprom, 1, p->model->size, e) != (size_t)p->model->size) initial_eeprom(p);
        if (e) fclose(e);
        printer_count++;
    }
    fclose(f);
}

/* ---------- handles: zeroed blocks of our own memory, described in a table ---------- */
enum { H_DEVICE = 1, H_DEVSET, H_REGKEY, H_QUEUE, H_DC, H_GDI };
typedef struct { void *block; int kind, index; } Handle;
static Handle handles[4096];
static int handle_count;

static void *new_handle(int kind, int index) {
    if (handle_count == 4096) handle_count = 0;
    Handle *h = &handles[handle_count++];
    h->block = calloc(1, 64); h->kind = kind; h->index = index;
    return h->block;
}
static Handle *find(void *block, int kind) {
    for (int i = 0; i < 4096; i++) if (handles[i].block && handles[i].block == block && handles[i].kind == kind) return &handles[i];
    return NULL;
}

static void utf8(const wchar *w, char *out, size_t size) {
    size_t n = 0;
    for (; w && *w && n + 4 < size; w++) {
        unsigned c = *w;
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xc0 | (c >> 6); out[n++] = 0x80 | (c & 0x3f); }
        else { out[n++] = 0xe0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3f); out[n++] = 0x80 | (c & 0x3f); }
    }
    out[n] = 0;
}
/* ASCII and Cyrillic from UTF-8 to UTF-16; returns the number of code units written with the NUL. */
static size_t wide(const char *s, wchar *out) {
    size_t n = 0; const unsigned char *u = (const unsigned char *)s;
    while (*u) {
        unsigned c = *u++;
        if (c >= 0xe0) { c = ((c & 0x0f) << 12) | ((u[0] & 0x3f) << 6) | (u[1] & 0x3f); u += 2; }
        else if (c >= 0xc0) { c = ((c & 0x1f) << 6) | (u[0] & 0x3f); u++; }
        if (out) out[n] = c;
        n++;
    }
    if (out) out[n] = 0;
    return n + 1;
}

/* ---------- the printer's replies ---------- */
static void emit(uint8_t *dst, size_t *len, const void *src, size_t n) { memcpy(dst + *len, src, n); *len += n; }

static void reply_text(uint8_t *r, size_t *n, const char *text) { emit(r, n, text, strlen(text)); }

static size_t control_reply(Printer *p, const uint8_t *msg, size_t length, uint8_t *r) {
    size_t n = 0;
    if (length < 4) { reply_text(r, &n, "@BDC PS\r\nNA;\x0c"); return n; }
    const uint8_t *payload = msg + 4; size_t size = msg[2] | (msg[3] << 8);
    if (size > length - 4) size = length - 4;
    if (msg[0] == 's' && msg[1] == 't') {
        int state = 4;
        if (p->busy_polls > 0) { state = p->busy_state; p->busy_polls--; }
        uint8_t body[] = { 0x01, 1, (uint8_t)state, 0x0f, 4, 0x40, 0x38, 0x45, 0x50 };
        reply_text(r, &n, "@BDC ST2\r\n");
        uint8_t len[2] = { sizeof body, 0 }; emit(r, &n, len, 2); emit(r, &n, body, sizeof body);
        r[n++] = 0x0c;
    } else if (msg[0] == 'v' && msg[1] == 'i') {
        reply_text(r, &n, "@BDC PS\r\nvi:00:MV12K9;\x0c");
    } else if (msg[0] == 'c' && msg[1] == 'd') {
        uint8_t body[16] = { 0 };
        body[0] = p->pages >> 24; body[1] = p->pages >> 16; body[2] = p->pages >> 8; body[3] = p->pages;
        body[4] = p->cleanings >> 8; body[5] = p->cleanings;
        reply_text(r, &n, "@BDC PS\r\ncd:00");
        uint8_t len[2] = { sizeof body, 0 }; emit(r, &n, len, 2); emit(r, &n, body, sizeof body);
        uint8_t tail[4] = { 0, 0, ';', 0x0c }; emit(r, &n, tail, 4);
    } else if (msg[0] == '|' && msg[1] == '|' && size >= 7 && payload[0] == p->model->a && payload[1] == p->model->b) {
        int address = payload[5] | (payload[6] << 8);
        char text[64];
        if (address >= p->model->size) reply_text(r, &n, "@BDC PS\r\nNA;\x0c");
        else if (payload[2] == 0x41 && payload[3] == 0xbe) {
            snprintf(text, sizeof text, "@BDC PS\r\nEE:%04X%02X;\x0c", address, p->eeprom[address]);
            reply_text(r, &n, text);
        } else if (payload[2] == 0x42 && payload[3] == 0xbd && size >= 8 + 8 && !memcmp(payload + 8, p->model->model, strlen(p->model->model)) && !memcmp(payload + 8 + strlen(p->model->model), "-KEY", 4)) {
            p->eeprom[address] = payload[7]; save_eeprom(p);
            reply_text(r, &n, "@BDC PS\r\nOK;\x0c");
        } else reply_text(r, &n, "@BDC PS\r\nNA;\x0c");
    } else reply_text(r, &n, "@BDC PS\r\nNA;\x0c");
    return n;
}

/* Data on the data channel keeps the printer busy for a few status polls. */
static void print_data(Printer *p, const uint8_t *data, size_t length) {
    int state = 0x03;
    for (size_t i = 0; i + 10 < length; i++)
        if (data[i] == 0x1b && data[i + 1] == '|' && data[i + 7] == 0x84 && data[i + 8] == 0x7b && data[i + 9] == 'B') {
            state = data[i + 10] == p->model->charge ? 0x11 : 0x07;
            if (state == 0x07) p->cleanings++;
        }
    if (state == 0x03) p->pages++;
    p->busy_state = state; p->busy_polls = 3;
}

/* ---------- IEEE 1284.4, device side ---------- */
static const char enter[] = "\0\0\0\x1b\x01@EJL 1284.4\n@EJL\n@EJL\n";
#define ENTER_LENGTH 27
#define EOM 0x02

static void send_packet(Printer *p, int socket, int credit, int control, const uint8_t *payload, size_t length) {
    size_t total = length + 6;
    uint8_t head[6] = { (uint8_t)socket, (uint8_t)socket, (uint8_t)(total >> 8), (uint8_t)total, (uint8_t)credit, (uint8_t)control };
    emit(p->out, &p->out_length, head, 6); emit(p->out, &p->out_length, payload, length);
}

/* Sends what a channel has waiting, one credit a packet. */
static void flush_channel(Printer *p, int socket) {
    Channel *c = &p->channels[socket];
    size_t offset = 0;
    while (offset < c->out_length && c->credit > 0) {
        size_t chunk = c->out_length - offset > 500 ? 500 : c->out_length - offset;
        int last = offset + chunk == c->out_length;
        send_packet(p, socket, c->host_used, last ? EOM : 0, c->out + offset, chunk);
        c->host_used = 0; c->credit--; offset += chunk;
    }
    memmove(c->out, c->out + offset, c->out_length - offset); c->out_length -= offset;
}

static void transaction(Printer *p, const uint8_t *cmd, size_t length) {
    uint8_t r[300]; size_t n = 0;
    if (length == 0) return;
    r[n++] = cmd[0] | 0x80; r[n++] = 0;
    switch (cmd[0]) {
    case 0x00: r[n++] = length > 1 ? cmd[1] : 0x10; break;                                   /* Init */
    case 0x09: {                                                                              /* GetSocketID */
        int id = length - 1 == 12 && !memcmp(cmd + 1, "MIVOLIX-CTRL", 12) ? 0x02 : length - 1 == 12 && !memcmp(cmd + 1, "MIVOLIX-DATA", 12) ? 0x40 : 0;
        if (!id) r[1] = 0x0b;
        r[n++] = id; emit(r, &n, cmd + 1, length - 1 > 40 ? 40 : length - 1); break; }
    case 0x01: {                                                                              /* OpenChannel */
        if (length < 9) { r[1] = 0x01; break; }
        Channel *c = &p->channels[cmd[1]];
        free(c->message); free(c->out); memset(c, 0, sizeof *c);
        c->message = malloc(BUFFER); c->out = malloc(BUFFER);
        emit(r, &n, cmd + 1, 8); r[n++] = 0; r[n++] = 8; break; }                            /* 8 credits to the host */
    case 0x02: if (length >= 3) { emit(r, &n, cmd + 1, 2); } break;                          /* CloseChannel */
    case 0x03: if (length >= 5) { p->channels[cmd[1]].credit += (cmd[3] << 8) | cmd[4]; emit(r, &n, cmd + 1, 2); flush_channel(p, cmd[1]); } break;
    case 0x04: if (length >= 5) { Channel *c = &p->channels[cmd[1]]; int grant = c->host_used > 0 ? c->host_used : 8; c->host_used = 0;
                 emit(r, &n, cmd + 1, 2); r[n++] = grant >> 8; r[n++] = grant; } break;     /* CreditRequest */
    case 0x08: p->packet_mode = 0; break;                                                     /* Exit */
    default: r[1] = 0x01;
    }
    send_packet(p, 0, 1, 0, r, n);
}

static void channel_packet(Printer *p, int socket, int credit, int control, const uint8_t *payload, size_t length) {
    Channel *c = &p->channels[socket];
    if (!c->message) return;
    c->credit += credit; c->host_used++;
    if (c->length + length <= BUFFER) emit(c->message, &c->length, payload, length);
    if (!(control & EOM)) return;
    if (socket == 0x02) c->out_length += control_reply(p, c->message, c->length, c->out + c->out_length);
    else print_data(p, c->message, c->length);
    c->length = 0;
    flush_channel(p, socket);
}

static void device_input(Printer *p) {
    for (;;) {
        if (!p->packet_mode) {
            void *at = memmem(p->in, p->in_length, enter, ENTER_LENGTH);
            if (!at) return;
            size_t used = (uint8_t *)at - p->in + ENTER_LENGTH;
            memmove(p->in, p->in + used, p->in_length - used); p->in_length -= used;
            p->packet_mode = 1;
            continue;
        }
        if (p->in_length < 6) return;
        size_t total = (p->in[2] << 8) | p->in[3];
        if (total < 6) { p->in_length = 0; p->packet_mode = 0; return; }
        if (p->in_length < total) return;
        if (p->in[0] == 0 && p->in[1] == 0) transaction(p, p->in + 6, total - 6);
        else channel_packet(p, p->in[0], p->in[4], p->in[5], p->in + 6, total - 6);
        memmove(p->in, p->in + total, p->in_length - total); p->in_length -= total;
    }
}

/* ---------- kernel32 ---------- */
typedef struct { uintptr_t internal, internal_high; uint32_t offset, offset_high; void *event; } Overlapped;

void *CreateFileW(const wchar *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template) {
    char path[512]; utf8(name, path, sizeof path);
    pthread_mutex_lock(&lock); load();
    for (int i = 0; i < printer_count; i++)
        if (!strcasecmp(printers[i].path, path)) { void *h = new_handle(H_DEVICE, i); printers[i].in_length = printers[i].out_length = 0; printers[i].packet_mode = 0; pthread_mutex_unlock(&lock); return h; }
    pthread_mutex_unlock(&lock);
    errno = 2;
    return (void *)(intptr_t)-1;
}

BOOL WriteFile(void *h, const uint8_t *buffer, uint32_t count, uint32_t *written, Overlapped *ov) {
    pthread_mutex_lock(&lock);
    Handle *d = find(h, H_DEVICE);
    if (!d) { pthread_mutex_unlock(&lock); return fail(6); }
    Printer *p = &printers[d->index];
    if (p->in_length + count > BUFFER) count = BUFFER - p->in_length;
    memcpy(p->in + p->in_length, buffer, count); p->in_length += count;
    device_input(p);
    if (ov) { ov->internal = 0; ov->internal_high = count; }
    if (written) *written = count;
    pthread_mutex_unlock(&lock);
    return 1;
}

BOOL ReadFile(void *h, uint8_t *buffer, uint32_t count, uint32_t *read, Overlapped *ov) {
    pthread_mutex_lock(&lock);
    Handle *d = find(h, H_DEVICE);
    if (!d) { pthread_mutex_unlock(&lock); return fail(6); }
    Printer *p = &printers[d->index];
    size_t n = p->out_length < count ? p->out_length : count;
    memcpy(buffer, p->out, n); memmove(p->out, p->out + n, p->out_length - n); p->out_length -= n;
    if (ov) { ov->internal = 0; ov->internal_high = n; }
    if (read) *read = n;
    pthread_mutex_unlock(&lock);
    return 1;
}

BOOL GetOverlappedResult(void *h, Overlapped *ov, uint32_t *count, BOOL wait) { *count = (uint32_t)ov->internal_high; return 1; }
BOOL CancelIoEx(void *h, void *ov) { return 1; }
BOOL CloseHandle(void *h) { return 1; }

BOOL DeviceIoControl(void *h, uint32_t code, void *in, uint32_t in_size, uint8_t *out, uint32_t out_size, uint32_t *returned, void *ov) {
    pthread_mutex_lock(&lock);
    Handle *d = find(h, H_DEVICE);
    if (!d || code != 0x220034) { pthread_mutex_unlock(&lock); return fail(d ? 1 : 6); }
    Printer *p = &printers[d->index];
    char id[400];
    int n = snprintf(id, sizeof id, "MFG:MIVOLIX;CMD:ESCPL2,BDC,D4,D4PX;MDL:%s Series;CLS:PRINTER;DES:MIVOLIX %s Series;SN:%s;", p->model->model, p->model->model, p->serial);
    pthread_mutex_unlock(&lock);
    if ((uint32_t)n + 2 > out_size) return fail(122);
    out[0] = (n + 2) >> 8; out[1] = n + 2; memcpy(out + 2, id, n);
    *returned = n + 2;
    return 1;
}

/* ---------- setupapi and the registry ---------- */
typedef struct { uint32_t size; uint8_t guid[16]; uint32_t flags; uintptr_t reserved; } InterfaceData;
typedef struct { uint32_t size; uint8_t guid[16]; uint32_t instance; uintptr_t reserved; } DeviceInfoData;

void *SetupDiGetClassDevsW(void *guid, const wchar *enumerator, void *parent, uint32_t flags) {
    pthread_mutex_lock(&lock); load(); void *h = new_handle(H_DEVSET, 0); pthread_mutex_unlock(&lock); return h;
}
BOOL SetupDiDestroyDeviceInfoList(void *set) { return 1; }
BOOL SetupDiEnumDeviceInterfaces(void *set, void *info, const uint8_t *guid, uint32_t index, InterfaceData *data) {
    if ((int)index >= printer_count) return fail(259);
    memcpy(data->guid, guid, 16); data->flags = 1; data->reserved = index + 1;
    return 1;
}
BOOL SetupDiGetDeviceInterfaceDetailW(void *set, InterfaceData *data, uint8_t *detail, uint32_t size, uint32_t *required, DeviceInfoData *info) {
    int index = (int)data->reserved - 1;
    if (index < 0 || index >= printer_count) return fail(87);
    size_t need = 4 + wide(printers[index].path, NULL) * 2;
    if (required) *required = need;
    if (info) { info->instance = index + 1; info->reserved = index + 1; }
    if (!detail || size < need) return fail(122);
    wide(printers[index].path, (wchar *)(detail + 4));
    return 1;
}
BOOL SetupDiGetDeviceRegistryPropertyW(void *set, DeviceInfoData *info, uint32_t property, uint32_t *type, uint8_t *buffer, uint32_t size, uint32_t *required) {
    int index = (int)info->instance - 1;
    if (index < 0 || index >= printer_count || (property != 0x0c && property != 0x00)) return fail(13);
    size_t need = wide(printers[index].name, NULL) * 2;
    *type = 1; *required = need;
    if (size < need) return fail(122);
    wide(printers[index].name, (wchar *)buffer);
    return 1;
}
void *SetupDiOpenDeviceInterfaceRegKey(void *set, InterfaceData *data, uint32_t reserved, uint32_t access) {
    int index = (int)data->reserved - 1;
    if (index < 0 || index >= printer_count) { errno = 87; return (void *)(intptr_t)-1; }
    pthread_mutex_lock(&lock); void *h = new_handle(H_REGKEY, index); pthread_mutex_unlock(&lock); return h;
}
int RegQueryValueExW(void *key, const wchar *name, void *reserved, uint32_t *type, uint8_t *data, uint32_t *size) {
    pthread_mutex_lock(&lock); Handle *k = find(key, H_REGKEY); pthread_mutex_unlock(&lock);
    if (!k) return 6;
    char value[64]; utf8(name, value, sizeof value);
    const char *port = printers[k->index].port;
    if (!strcmp(value, "Port Number")) {
        if (*size < 4) return 234;
        uint32_t number = (uint32_t)atoi(port + 3); memcpy(data, &number, 4); *size = 4; *type = 4; return 0;
    }
    if (!strcmp(value, "Base Name")) {
        char base[8] = { 0 }; memcpy(base, port, 3);
        size_t need = wide(base, NULL) * 2;
        if (*size < need) return 234;
        wide(base, (wchar *)data); *size = need; *type = 1; return 0;
    }
    return 2;
}
int RegCloseKey(void *key) { return 0; }

/* ---------- the spooler: one queue per printer ---------- */
typedef struct { uint32_t id; int queue, cancelled; char document[256]; struct timespec ended, cancelled_at; int ended_set, pages; } Job;
static Job jobs[MAX_JOBS];
static int job_count;
static uint32_t next_job = 1;

static double since(struct timespec t) { struct timespec now; clock_gettime(CLOCK_MONOTONIC, &now); return (now.tv_sec - t.tv_sec) + (now.tv_nsec - t.tv_nsec) / 1e9; }

/* Printing for 3 s after EndDoc, then printed and complete for 6 s, then gone. */
static uint32_t job_status(Job *j) {
    if (j->cancelled) return 0x4;
    if (!j->ended_set) return 0x8;
    return since(j->ended) < 3 ? 0x10 : 0x80 | 0x1000;
}
static void expire_jobs(void) {
    for (int i = 0; i < job_count; i++) {
        Job *j = &jobs[i];
        if ((j->cancelled && since(j->cancelled_at) > 1) || (!j->cancelled && j->ended_set && since(j->ended) > 9)) { jobs[i] = jobs[--job_count]; i--; }
    }
}
static int queue_jobs(int queue) { int n = 0; for (int i = 0; i < job_count; i++) if (jobs[i].queue == queue) n++; return n; }
static int queue_named(const wchar *name) {
    char text[256]; utf8(name, text, sizeof text);
    for (int i = 0; i < printer_count; i++) if (!strcmp(printers[i].name, text)) return i;
    return -1;
}

/* Packs strings at the end of a block, as the spooler does. */
typedef struct { uint8_t *base; size_t end; } Pack;
static void *pack(Pack *pk, const char *s) { size_t bytes = wide(s, NULL) * 2; pk->end -= bytes; pk->end &= ~(size_t)1; wide(s, (wchar *)(pk->base + pk->end)); return pk->base + pk->end; }

typedef struct { void *server, *name, *share, *port, *driver, *comment, *location, *devmode, *sepfile, *processor, *datatype, *parameters, *security;
                 uint32_t attributes, priority, default_priority, start, until, status, jobs, ppm; } PrinterInfo2;

BOOL EnumPrintersW(uint32_t flags, const wchar *name, uint32_t level, uint8_t *buffer, uint32_t size, uint32_t *needed, uint32_t *returned) {
    pthread_mutex_lock(&lock); load(); expire_jobs();
    size_t need = 0;
    for (int i = 0; i < printer_count; i++) need += sizeof(PrinterInfo2) + (wide(printers[i].name, NULL) * 2 + wide(printers[i].port, NULL) * 2) * 2 + 8 + 2 * 8;
    *needed = need; *returned = 0;
    if (level != 2) { pthread_mutex_unlock(&lock); return fail(124); }
    if (!buffer || size < need) { pthread_mutex_unlock(&lock); return fail(122); }
    memset(buffer, 0, size);
    Pack pk = { buffer, size };
    PrinterInfo2 *info = (PrinterInfo2 *)buffer;
    for (int i = 0; i < printer_count; i++) {
        info[i].name = pack(&pk, printers[i].name); info[i].driver = pack(&pk, printers[i].name);
        info[i].port = pack(&pk, printers[i].port); info[i].processor = pack(&pk, "winprint"); info[i].datatype = pack(&pk, "RAW");
        info[i].jobs = queue_jobs(i);
    }
    *returned = printer_count;
    pthread_mutex_unlock(&lock);
    return 1;
}

BOOL OpenPrinterW(const wchar *name, void **printer, void *defaults) {
    pthread_mutex_lock(&lock); load();
    int queue = queue_named(name);
    if (queue < 0) { pthread_mutex_unlock(&lock); *printer = NULL; return fail(1801); }
    *printer = new_handle(H_QUEUE, queue);
    pthread_mutex_unlock(&lock);
    return 1;
}
BOOL ClosePrinter(void *printer) { return 1; }

typedef struct { uint16_t year, month, weekday, day, hour, minute, second, ms; } SystemTime;
typedef struct { uint32_t id; void *printer, *machine, *user, *document, *notify, *datatype, *processor, *parameters, *driver, *devmode, *status_text, *security;
                 uint32_t status, priority, position, start, until, total_pages, size; SystemTime submitted; uint32_t time, pages_printed; } JobInfo2;

BOOL EnumJobsW(void *printer, uint32_t first, uint32_t count, uint32_t level, uint8_t *buffer, uint32_t size, uint32_t *needed, uint32_t *returned) {
    pthread_mutex_lock(&lock);
    Handle *q = find(printer, H_QUEUE);
    if (!q) { pthread_mutex_unlock(&lock); return fail(6); }
    expire_jobs();
    int n = queue_jobs(q->index);
    size_t need = 0;
    for (int i = 0; i < job_count; i++) if (jobs[i].queue == q->index) need += sizeof(JobInfo2) + (wide(jobs[i].document, NULL) + wide(printers[q->index].name, NULL) + 64) * 2;
    *needed = need; *returned = 0;
    if (n == 0) { *needed = 0; pthread_mutex_unlock(&lock); return 1; }
    if (!buffer || size < need) { pthread_mutex_unlock(&lock); return fail(122); }
    memset(buffer, 0, size);
    Pack pk = { buffer, size };
    JobInfo2 *info = (JobInfo2 *)buffer; int k = 0;
    time_t now = time(NULL); struct tm utc; gmtime_r(&now, &utc);
    for (int i = 0; i < job_count; i++) {
        if (jobs[i].queue != q->index) continue;
        JobInfo2 *j = &info[k++];
        j->id = jobs[i].id; j->printer = pack(&pk, printers[q->index].name); j->machine = pack(&pk, "\\\\LOCALHOST");
        j->user = pack(&pk, "user"); j->document = pack(&pk, jobs[i].document); j->datatype = pack(&pk, "RAW"); j->processor = pack(&pk, "winprint");
        j->status = job_status(&jobs[i]); j->position = k; j->total_pages = jobs[i].pages; j->size = 4096;
        j->pages_printed = (j->status & 0x80) ? jobs[i].pages : 0;
        j->submitted = (SystemTime){ utc.tm_year + 1900, utc.tm_mon + 1, utc.tm_wday, utc.tm_mday, utc.tm_hour, utc.tm_min, utc.tm_sec, 0 };
    }
    *returned = k;
    pthread_mutex_unlock(&lock);
    return 1;
}

BOOL SetJobW(void *printer, uint32_t id, uint32_t level, void *data, uint32_t command) {
    pthread_mutex_lock(&lock);
    Handle *q = find(printer, H_QUEUE);
    for (int i = 0; q && i < job_count; i++)
        if (jobs[i].id == id && jobs[i].queue == q->index && (command == 3 || command == 5)) {
            jobs[i].cancelled = 1; clock_gettime(CLOCK_MONOTONIC, &jobs[i].cancelled_at);
            pthread_mutex_unlock(&lock); return 1;
        }
    pthread_mutex_unlock(&lock);
    return fail(87);
}

#define DEVMODE_SIZE 220
static void fill_devmode(uint8_t *mode, int queue) {
    memset(mode, 0, DEVMODE_SIZE);
    char name[32]; snprintf(name, sizeof name, "%.31s", printers[queue].name); wide(name, (wchar *)mode);
    *(uint16_t *)(mode + 64) = 0x0401; *(uint16_t *)(mode + 68) = DEVMODE_SIZE; *(uint32_t *)(mode + 72) = 0x1;
    *(int16_t *)(mode + 76) = 1; *(int16_t *)(mode + 86) = 1; *(int16_t *)(mode + 92) = 2; *(int16_t *)(mode + 94) = 1;
}
BOOL GetPrinterW(void *printer, uint32_t level, uint8_t *buffer, uint32_t size, uint32_t *needed) {
    pthread_mutex_lock(&lock);
    Handle *q = find(printer, H_QUEUE);
    if (!q || level != 8) { pthread_mutex_unlock(&lock); return fail(q ? 124 : 6); }
    *needed = 8 + DEVMODE_SIZE;
    if (!buffer || size < *needed) { pthread_mutex_unlock(&lock); return fail(122); }
    fill_devmode(buffer + 8, q->index); *(void **)buffer = buffer + 8;
    pthread_mutex_unlock(&lock);
    return 1;
}
int DocumentPropertiesW(void *window, void *printer, const wchar *name, uint8_t *out, uint8_t *in, uint32_t mode) {
    pthread_mutex_lock(&lock);
    Handle *q = find(printer, H_QUEUE);
    pthread_mutex_unlock(&lock);
    if (!q) return fail(6) - 1;
    if (mode == 0) return DEVMODE_SIZE;
    if ((mode & 2) && out) { if ((mode & 8) && in) { if (in != out) memcpy(out, in, DEVMODE_SIZE); } else fill_devmode(out, q->index); }
    return 1;
}

/* ---------- gdi32: the print calls of the colour test ---------- */
typedef struct { int32_t size; const wchar *name, *output, *datatype; uint32_t type; } DocInfo;
static int dc_job[4096];

void *CreateDCW(const wchar *driver, const wchar *device, const wchar *output, void *devmode) {
    pthread_mutex_lock(&lock); load();
    int queue = queue_named(device);
    void *h = queue < 0 ? NULL : new_handle(H_DC, queue);
    pthread_mutex_unlock(&lock);
    if (!h) errno = 1801;
    return h;
}
static Job *dc_current(void *dc) {
    Handle *h = find(dc, H_DC); if (!h) return NULL;
    int id = dc_job[(h - handles) % 4096];
    for (int i = 0; i < job_count; i++) if ((int)jobs[i].id == id) return &jobs[i];
    return NULL;
}
int StartDocW(void *dc, DocInfo *info) {
    pthread_mutex_lock(&lock);
    Handle *h = find(dc, H_DC);
    expire_jobs();
    if (!h || job_count == MAX_JOBS) { pthread_mutex_unlock(&lock); return fail(h ? 8 : 6); }
    Job *j = &jobs[job_count++]; memset(j, 0, sizeof *j);
    j->id = next_job++; j->queue = h->index; utf8(info->name, j->document, sizeof j->document);
    dc_job[(h - handles) % 4096] = j->id;
    pthread_mutex_unlock(&lock);
    return j->id;
}
int StartPage(void *dc) { return 1; }
int EndPage(void *dc) { pthread_mutex_lock(&lock); Job *j = dc_current(dc); if (j) j->pages++; pthread_mutex_unlock(&lock); return j ? 1 : fail(6); }
int EndDoc(void *dc) {
    pthread_mutex_lock(&lock); Job *j = dc_current(dc);
    if (j) { clock_gettime(CLOCK_MONOTONIC, &j->ended); j->ended_set = 1; }
    pthread_mutex_unlock(&lock);
    return j ? 1 : fail(6);
}
int AbortDoc(void *dc) {
    pthread_mutex_lock(&lock); Job *j = dc_current(dc);
    if (j) { j->cancelled = 1; clock_gettime(CLOCK_MONOTONIC, &j->cancelled_at); }
    pthread_mutex_unlock(&lock);
    return 1;
}
BOOL DeleteDC(void *dc) { return 1; }
int SetAbortProc(void *dc, void *procedure) { return 1; }
int GetDeviceCaps(void *dc, int index) { return index == 8 ? 4800 : index == 10 ? 6720 : 0; }
int SetMapMode(void *dc, int mode) { return 1; }
BOOL SetWindowExtEx(void *dc, int x, int y, void *old) { return 1; }
BOOL SetViewportExtEx(void *dc, int x, int y, void *old) { return 1; }
int SetBkMode(void *dc, int mode) { return 2; }
void *CreateFontW(int height, int width, int angle, int orientation, int weight, uint32_t italic, uint32_t underline, uint32_t strike, uint32_t charset, uint32_t output, uint32_t clip, uint32_t quality, uint32_t pitch, const wchar *face) {
    pthread_mutex_lock(&lock); void *h = new_handle(H_GDI, 0); pthread_mutex_unlock(&lock); return h;
}
void *CreateSolidBrush(uint32_t colour) { pthread_mutex_lock(&lock); void *h = new_handle(H_GDI, (int)colour); pthread_mutex_unlock(&lock); return h; }
void *SelectObject(void *dc, void *object) { static char previous[8]; return previous; }
BOOL DeleteObject(void *object) { return 1; }
BOOL Rectangle(void *dc, int left, int top, int right, int bottom) { return 1; }
BOOL TextOutW(void *dc, int x, int y, const wchar *text, int length) { return 1; }
BOOL MoveToEx(void *dc, int x, int y, void *old) { return 1; }
BOOL LineTo(void *dc, int x, int y) { return 1; }

/* ---------- user32 ---------- */
static char messages[64][128];
static int message_count;
uint32_t RegisterWindowMessageW(const wchar *name) {
    char text[128]; utf8(name, text, sizeof text);
    pthread_mutex_lock(&lock);
    int i = 0;
    while (i < message_count && strcmp(messages[i], text)) i++;
    if (i == message_count && message_count < 64) strcpy(messages[message_count++], text);
    pthread_mutex_unlock(&lock);
    return 0xc000 + i;
}
BOOL PostMessageW(void *window, uint32_t message, uintptr_t wparam, intptr_t lparam) { return 1; }

/* Names Mono may look up without the W suffix. */
uint32_t RegisterWindowMessage(const wchar *name) __attribute__((alias("RegisterWindowMessageW")));
BOOL PostMessage(void *window, uint32_t message, uintptr_t wparam, intptr_t lparam) __attribute__((alias("PostMessageW")));
BOOL GetPrinter(void *printer, uint32_t level, uint8_t *buffer, uint32_t size, uint32_t *needed) __attribute__((alias("GetPrinterW")));
int DocumentProperties(void *window, void *printer, const wchar *name, uint8_t *out, uint8_t *in, uint32_t mode) __attribute__((alias("DocumentPropertiesW")));
void *CreateDC(const wchar *driver, const wchar *device, const wchar *output, void *devmode) __attribute__((alias("CreateDCW")));
int StartDoc(void *dc, DocInfo *info) __attribute__((alias("StartDocW")));
void *CreateFont(int height, int width, int angle, int orientation, int weight, uint32_t italic, uint32_t underline, uint32_t strike, uint32_t charset, uint32_t output, uint32_t clip, uint32_t quality, uint32_t pitch, const wchar *face) __attribute__((alias("CreateFontW")));
BOOL TextOut(void *dc, int x, int y, const wchar *text, int length) __attribute__((alias("TextOutW")));
