/*
 * Stand-in for GCmesh's native core (libcrossinput_core.so).
 *
 * It keeps the functions and signatures the program calls, and does their work for real on this
 * machine only: plain TCP and UDP on 127.0.0.1 (discovery broadcasts to 127.255.255.255), with no
 * TLS. It stands in for the product's encrypted mesh; it is not that mesh. Settings files, the run
 * gate, the licence gate, the vault, pairing, sessions, clipboard frames and discovery are here.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <netinet/in.h>
#include <openssl/sha.h>
#include <poll.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define DISCOVERY_PORT 49055
#define MAX_PEERS 64
#define MAX_FRAME (2 * 1024 * 1024)
#define CLIP_CHUNK 16000
#define CLIP_MAX (1024 * 1024)

static uint64_t now_ms(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint64_t)t.tv_sec * 1000 + (uint64_t)t.tv_nsec / 1000000;
}

static void hex(const uint8_t *bytes, size_t size, char *out) {
    for (size_t i = 0; i < size; i++) sprintf(out + 2 * i, "%02X", bytes[i]);
}

static bool random_hex(char *out, size_t bytes) {
    uint8_t buffer[64];
    if (bytes > sizeof buffer || getrandom(buffer, bytes, 0) != (ssize_t)bytes) return false;
    hex(buffer, bytes, out);
    return true;
}

/* ---- Settings ---- */

int ci_app_settings_version(void) { return 1; }

/* A small JSON validator: the settings file must hold exactly one object. */
static const char *json_value(const char *p, const char *end, int depth);
static const char *json_space(const char *p, const char *end) {
    while (p < end && (*p == ' ' || *p == '\t' || *p == '\n' || *p == '\r')) p++;
    return p;
}
static const char *json_string(const char *p, const char *end) {
    if (p >= end || *p != '"') return NULL;
    for (p++; p < end; p++) {
        if (*p == '"') return p + 1;
        if ((unsigned char)*p < 0x20) return NULL;
        if (*p == '\\' && ++p >= end) return NULL;
    }
    return NULL;
}
static const char *json_value(const char *p, const char *end, int depth) {
    p = json_space(p, end);
    if (p >= end || depth > 64) return NULL;
    if (*p == '"') return json_string(p, end);
    if (*p == '{' || *p == '[') {
        char close = *p == '{' ? '}' : ']';
        bool object = *p == '{';
        p = json_space(p + 1, end);
        if (p < end && *p == close) return p + 1;
        for (;;) {
            if (object) {
                p = json_string(json_space(p, end), end);
                if (!p || (p = json_space(p, end)) >= end || *p != ':') return NULL;
                p++;
            }
            if (!(p = json_value(p, end, depth + 1))) return NULL;
            p = json_space(p, end);
            if (p >= end) return NULL;
            if (*p == close) return p + 1;
            if (*p++ != ',') return NULL;
        }
    }
    const char *words[] = {"true", "false", "null"};
    for (int i = 0; i < 3; i++) {
        size_t n = strlen(words[i]);
        if ((size_t)(end - p) >= n && memcmp(p, words[i], n) == 0) return p + n;
    }
    const char *start = p;
    if (p < end && *p == '-') p++;
    while (p < end && ((*p >= '0' && *p <= '9') || *p == '.' || *p == 'e' || *p == 'E' || *p == '+' || *p == '-')) p++;
    return p > start && (p[-1] >= '0' && p[-1] <= '9') ? p : NULL;
}

intptr_t ci_app_settings_load(const char *path, char *out, size_t cap) {
    FILE *file = fopen(path, "rb");
    if (!file) {
        if (errno != ENOENT || cap < 2) return -1;
        memcpy(out, "{}", 2);
        return 2;
    }
    size_t size = fread(out, 1, cap, file);
    bool more = fgetc(file) != EOF;
    fclose(file);
    if (more || size >= cap) return -1;
    const char *begin = json_space(out, out + size);
    if (begin >= out + size || *begin != '{') return -1;
    const char *after = json_value(begin, out + size, 0);
    if (!after || json_space(after, out + size) != out + size) return -1;
    return (intptr_t)size;
}

static bool write_private(const char *path, const void *data, size_t size) {
    char folder[4096], temporary[4200];
    if (strlen(path) >= sizeof folder) return false;
    strcpy(folder, path);
    char *slash = strrchr(folder, '/');
    if (slash && slash != folder) {
        *slash = 0;
        for (char *p = folder + 1; *p; p++)
            if (*p == '/') { *p = 0; mkdir(folder, 0700); *p = '/'; }
        if (mkdir(folder, 0700) != 0 && errno != EEXIST) return false;
        chmod(folder, 0700);
    }
    snprintf(temporary, sizeof temporary, "%s.XXXXXX", path);
    int fd = mkostemp(temporary, O_CLOEXEC);
    if (fd < 0) return false;
    const char *p = data;
    size_t left = size;
    while (left > 0) {
        ssize_t n = write(fd, p, left);
        if (n <= 0) { close(fd); unlink(temporary); return false; }
        p += n; left -= (size_t)n;
    }
    if (fsync(fd) != 0 || fchmod(fd, 0600) != 0) { close(fd); unlink(temporary); return false; }
    close(fd);
    if (rename(temporary, path) != 0) { unlink(temporary); return false; }
    return true;
}

bool ci_app_settings_save(const char *path, const char *json, size_t length) {
    return write_private(path, json, length);
}

/* ---- Run gate ---- */

typedef struct { pthread_mutex_t lock; uint64_t ticket; uint32_t reasons; bool resume; } run_gate;

void *ci_app_gate_new(void) {
    run_gate *gate = calloc(1, sizeof *gate);
    if (gate) pthread_mutex_init(&gate->lock, NULL);
    return gate;
}
void ci_app_gate_free(run_gate *gate) { if (gate) { pthread_mutex_destroy(&gate->lock); free(gate); } }
bool ci_app_gate_action(run_gate *gate, uint8_t action) {
    (void)action;
    pthread_mutex_lock(&gate->lock);
    gate->ticket++;
    gate->resume = false;
    pthread_mutex_unlock(&gate->lock);
    return true;
}
uint64_t ci_app_gate_ticket(run_gate *gate) {
    pthread_mutex_lock(&gate->lock);
    uint64_t ticket = gate->ticket;
    pthread_mutex_unlock(&gate->lock);
    return ticket;
}
bool ci_app_gate_valid(run_gate *gate, uint64_t ticket) { return ci_app_gate_ticket(gate) == ticket; }
bool ci_app_gate_suspend(run_gate *gate, uint8_t reason, bool intent) {
    if (reason == 0 || reason > 31) return false;
    pthread_mutex_lock(&gate->lock);
    gate->reasons |= 1u << reason;
    gate->ticket++;
    if (intent) gate->resume = true;
    pthread_mutex_unlock(&gate->lock);
    return true;
}
bool ci_app_gate_restore(run_gate *gate, uint8_t reason) {
    if (reason == 0 || reason > 31) return false;
    pthread_mutex_lock(&gate->lock);
    gate->reasons &= ~(1u << reason);
    pthread_mutex_unlock(&gate->lock);
    return true;
}
bool ci_app_gate_available(run_gate *gate) {
    pthread_mutex_lock(&gate->lock);
    bool available = gate->reasons == 0;
    pthread_mutex_unlock(&gate->lock);
    return available;
}
bool ci_app_gate_resume_pending(run_gate *gate) {
    pthread_mutex_lock(&gate->lock);
    bool pending = gate->reasons == 0 && gate->resume;
    pthread_mutex_unlock(&gate->lock);
    return pending;
}

/* ---- Licence gate ---- */

typedef struct { pthread_mutex_t lock; uint8_t features; uint64_t expires, tick; } license_gate;

void *ci_license_gate_new(void) {
    license_gate *gate = calloc(1, sizeof *gate);
    if (gate) pthread_mutex_init(&gate->lock, NULL);
    return gate;
}
void ci_license_gate_free(license_gate *gate) { if (gate) { pthread_mutex_destroy(&gate->lock); free(gate); } }
void ci_license_gate_replace(license_gate *gate, uint8_t features, uint64_t expires, uint64_t utc_ms, uint64_t tick_ms) {
    (void)utc_ms;
    pthread_mutex_lock(&gate->lock);
    gate->features = features;
    gate->expires = expires;
    gate->tick = tick_ms;
    pthread_mutex_unlock(&gate->lock);
}
bool ci_license_gate_allows(license_gate *gate, uint8_t feature, uint64_t utc_ms, uint64_t tick_ms) {
    pthread_mutex_lock(&gate->lock);
    bool allowed = feature != 0 && (gate->features & feature) == feature && utc_ms / 1000 < gate->expires && tick_ms >= gate->tick;
    pthread_mutex_unlock(&gate->lock);
    return allowed;
}

/* ---- Vault ---- */

typedef intptr_t (*vault_load)(intptr_t context, uint8_t *output, size_t capacity);
typedef bool (*vault_save)(intptr_t context, const uint8_t *expected, const uint8_t *bytes, size_t size);
typedef struct { char id[65]; char secret[65]; bool active; } vault_peer;
typedef struct {
    pthread_mutex_t lock;
    intptr_t context;
    vault_save save;
    char id[65], role[32];
    vault_peer peers[MAX_PEERS];
    int count;
    uint8_t digest[32];
    bool stored;
} vault;

static char process_role[32] = "receiver";

static bool is_id(const char *text) {
    if (strlen(text) != 64) return false;
    for (int i = 0; i < 64; i++)
        if (!((text[i] >= '0' && text[i] <= '9') || (text[i] >= 'A' && text[i] <= 'F'))) return false;
    return true;
}

/* Writes the state and saves it against the digest of what was last loaded. Call under the lock. */
static bool vault_store(vault *v) {
    size_t cap = 128 + (size_t)v->count * 160, size = 0;
    char *text = malloc(cap);
    if (!text) return false;
    size += (size_t)snprintf(text + size, cap - size, "GCMV1\nid %s\nrole %s\n", v->id, v->role);
    for (int i = 0; i < v->count; i++)
        size += (size_t)snprintf(text + size, cap - size, "peer %s %s %d\n", v->peers[i].id, v->peers[i].secret, v->peers[i].active ? 1 : 0);
    bool saved = v->save(v->context, v->stored ? v->digest : NULL, (const uint8_t *)text, size);
    if (saved) { SHA256((const uint8_t *)text, size, v->digest); v->stored = true; }
    free(text);
    return saved;
}

void *ci_vault_open(const char *role, intptr_t context, vault_load load, vault_save save) {
    vault *v = calloc(1, sizeof *v);
    uint8_t *buffer = malloc(256 * 1024);
    if (!v || !buffer) { free(v); free(buffer); return NULL; }
    pthread_mutex_init(&v->lock, NULL);
    v->context = context;
    v->save = save;
    snprintf(v->role, sizeof v->role, "%s", role);
    intptr_t size = load(context, buffer, 256 * 1024 - 1);
    bool ok = size >= 0;
    if (size > 0) {
        buffer[size] = 0;
        SHA256(buffer, (size_t)size, v->digest);
        v->stored = true;
        char *save_ptr = NULL;
        char *line = strtok_r((char *)buffer, "\n", &save_ptr);
        ok = line && strcmp(line, "GCMV1") == 0;
        while (ok && (line = strtok_r(NULL, "\n", &save_ptr))) {
            char a[80], b[80];
            int active;
            if (sscanf(line, "id %79s", a) == 1 && is_id(a)) strcpy(v->id, a);
            else if (sscanf(line, "role %31s", a) == 1) continue;
            else if (sscanf(line, "peer %79s %79s %d", a, b, &active) == 3 && is_id(a) && strlen(b) == 64 && v->count < MAX_PEERS) {
                strcpy(v->peers[v->count].id, a);
                strcpy(v->peers[v->count].secret, b);
                v->peers[v->count++].active = active != 0;
            } else ok = false;
        }
        ok = ok && v->id[0];
    } else if (size == 0) {
        ok = random_hex(v->id, 32) && vault_store(v);
    }
    free(buffer);
    if (!ok) { pthread_mutex_destroy(&v->lock); free(v); return NULL; }
    snprintf(process_role, sizeof process_role, "%s", v->role);
    return v;
}

void ci_vault_free(vault *v) { if (v) { pthread_mutex_destroy(&v->lock); free(v); } }

intptr_t ci_vault_device_id(vault *v, char *out, size_t cap) {
    if (cap < 64) return -1;
    memcpy(out, v->id, 64);
    return 64;
}

intptr_t ci_vault_peers(vault *v, char *out, size_t cap) {
    pthread_mutex_lock(&v->lock);
    size_t size = 1;
    char entry[128];
    if (cap < 2) { pthread_mutex_unlock(&v->lock); return -1; }
    out[0] = '[';
    for (int i = 0; i < v->count; i++) {
        int n = snprintf(entry, sizeof entry, "%s{\"device_id\":\"%s\",\"active\":%s}", i ? "," : "", v->peers[i].id, v->peers[i].active ? "true" : "false");
        if (size + (size_t)n + 1 > cap) { pthread_mutex_unlock(&v->lock); return -1; }
        memcpy(out + size, entry, (size_t)n);
        size += (size_t)n;
    }
    out[size++] = ']';
    pthread_mutex_unlock(&v->lock);
    return (intptr_t)size;
}

static vault_peer *find_peer(vault *v, const char *id) {
    for (int i = 0; i < v->count; i++) if (strcmp(v->peers[i].id, id) == 0) return &v->peers[i];
    return NULL;
}

bool ci_vault_revoke(vault *v, const char *peer) {
    pthread_mutex_lock(&v->lock);
    vault_peer *entry = find_peer(v, peer);
    bool ok = false;
    if (entry) {
        bool was = entry->active;
        entry->active = false;
        ok = vault_store(v);
        if (!ok) entry->active = was;
    }
    pthread_mutex_unlock(&v->lock);
    return ok;
}

static bool vault_trust(vault *v, const char *peer, const char *secret) {
    pthread_mutex_lock(&v->lock);
    vault_peer *entry = find_peer(v, peer), saved;
    bool added = false;
    if (!entry && v->count < MAX_PEERS) { entry = &v->peers[v->count++]; added = true; memset(entry, 0, sizeof *entry); }
    bool ok = false;
    if (entry) {
        saved = *entry;
        snprintf(entry->id, sizeof entry->id, "%s", peer);
        snprintf(entry->secret, sizeof entry->secret, "%s", secret);
        entry->active = true;
        ok = vault_store(v);
        if (!ok) { if (added) v->count--; else *entry = saved; }
    }
    pthread_mutex_unlock(&v->lock);
    return ok;
}

/* ---- Sockets ---- */

typedef struct { volatile int cancelled; } pair_control;

void *ci_pair_control_new(void) { return calloc(1, sizeof(pair_control)); }
bool ci_pair_control_cancel(pair_control *control) { if (!control) return false; control->cancelled = 1; return true; }
void ci_pair_control_free(pair_control *control) { free(control); }

static bool parse_address(const char *address, struct sockaddr_in *out) {
    char host[64];
    const char *colon = strrchr(address, ':');
    if (!colon || colon - address >= (long)sizeof host) return false;
    memcpy(host, address, (size_t)(colon - address));
    host[colon - address] = 0;
    memset(out, 0, sizeof *out);
    out->sin_family = AF_INET;
    out->sin_port = htons((uint16_t)atoi(colon + 1));
    return inet_pton(AF_INET, host, &out->sin_addr) == 1 && out->sin_port != 0;
}

/* Binds "auto:P" on 127.0.0.1 from port P upward and listens. */
static int listen_auto(const char *bind_address, int *port) {
    if (strncmp(bind_address, "auto:", 5) != 0) return -1;
    int first = atoi(bind_address + 5);
    for (int candidate = first; candidate < first + 200 && candidate < 65536; candidate++) {
        int fd = socket(AF_INET, SOCK_STREAM | SOCK_CLOEXEC, 0);
        int one = 1;
        setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
        struct sockaddr_in address = {.sin_family = AF_INET, .sin_port = htons((uint16_t)candidate)};
        address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
        if (bind(fd, (struct sockaddr *)&address, sizeof address) == 0 && listen(fd, 4) == 0) {
            *port = candidate;
            return fd;
        }
        close(fd);
    }
    return -1;
}

static int connect_to(const char *text) {
    struct sockaddr_in address;
    if (!parse_address(text, &address)) return -1;
    int fd = socket(AF_INET, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (fd >= 0 && connect(fd, (struct sockaddr *)&address, sizeof address) != 0) { close(fd); return -1; }
    return fd;
}

/* Waits for readability until the deadline or a cancel; 1 ready, 0 timed out or cancelled. */
static int wait_readable(int fd, uint64_t deadline, pair_control *control) {
    for (;;) {
        if (control && control->cancelled) return 0;
        uint64_t now = now_ms();
        if (now >= deadline) return 0;
        struct pollfd p = {.fd = fd, .events = POLLIN};
        uint64_t slice = deadline - now < 100 ? deadline - now : 100;
        int r = poll(&p, 1, (int)slice);
        if (r > 0) return 1;
        if (r < 0 && errno != EINTR) return 0;
    }
}

static bool send_all(int fd, const void *data, size_t size) {
    const char *p = data;
    while (size > 0) {
        ssize_t n = send(fd, p, size, MSG_NOSIGNAL);
        if (n <= 0) { if (n < 0 && errno == EINTR) continue; return false; }
        p += n; size -= (size_t)n;
    }
    return true;
}

static bool read_all(int fd, void *data, size_t size, uint64_t deadline, pair_control *control) {
    char *p = data;
    while (size > 0) {
        if (!wait_readable(fd, deadline, control)) return false;
        ssize_t n = recv(fd, p, size, 0);
        if (n <= 0) return false;
        p += n; size -= (size_t)n;
    }
    return true;
}

/* Reads one line of at most cap - 1 bytes, without its newline. */
static bool read_line(int fd, char *out, size_t cap, uint64_t deadline, pair_control *control) {
    size_t size = 0;
    while (size + 1 < cap) {
        char c;
        if (!read_all(fd, &c, 1, deadline, control)) return false;
        if (c == '\n') { out[size] = 0; return true; }
        out[size++] = c;
    }
    return false;
}

/* ---- Pairing ---- */

typedef bool (*pair_prompt)(intptr_t context, uint8_t kind, const char *value, char *output, size_t capacity);

static void pair_code(const char *id_a, const char *nonce_a, const char *id_b, const char *nonce_b, char out[7]) {
    char text[200];
    if (strcmp(id_a, id_b) > 0) { const char *t = id_a; id_a = id_b; id_b = t; t = nonce_a; nonce_a = nonce_b; nonce_b = t; }
    int n = snprintf(text, sizeof text, "%s%s%s%s", id_a, nonce_a, id_b, nonce_b);
    uint8_t digest[32];
    SHA256((const uint8_t *)text, (size_t)n, digest);
    uint64_t value = 0;
    for (int i = 0; i < 8; i++) value = value << 8 | digest[i];
    snprintf(out, 7, "%06u", (unsigned)(value % 1000000));
}

intptr_t ci_pair_compare(vault *v, const char *address, const char *expected, bool server, intptr_t context,
                         pair_prompt prompt, char *out, size_t cap, pair_control *control) {
    uint64_t deadline = now_ms() + 120000;
    int fd = -1;
    intptr_t result = -1;
    if (cap < 64) return -1;
    if (server) {
        int port = 0, listener = listen_auto(address, &port);
        if (listener < 0) return -1;
        char endpoint[32];
        snprintf(endpoint, sizeof endpoint, "127.0.0.1:%d", port);
        if (prompt(context, 4, endpoint, NULL, 0) && wait_readable(listener, deadline, control))
            fd = accept4(listener, NULL, NULL, SOCK_CLOEXEC);
        close(listener);
    } else {
        fd = connect_to(address);
    }
    if (fd < 0) return -1;
    char nonce[17], share[33], line[256], peer[80], peer_nonce[80], peer_share[80];
    int version = 0;
    if (!random_hex(nonce, 8) || !random_hex(share, 16)) goto done;
    snprintf(line, sizeof line, "GCM-PAIR 1 %s %s %s\n", v->id, nonce, share);
    if (!send_all(fd, line, strlen(line)) || !read_line(fd, line, sizeof line, deadline, control)) goto done;
    if (sscanf(line, "GCM-PAIR %d %79s %79s %79s", &version, peer, peer_nonce, peer_share) != 4 || version != 1 ||
        !is_id(peer) || strlen(peer_nonce) != 16 || strlen(peer_share) != 32 || strcmp(peer, v->id) == 0) goto done;
    if (!server && expected && strcmp(expected, peer) != 0) goto done;
    char code[7], comparison[128];
    pair_code(v->id, nonce, peer, peer_nonce, code);
    snprintf(comparison, sizeof comparison, "{\"peer\":\"%s\",\"code\":\"%s\"}", peer, code);
    bool approved = prompt(context, 5, comparison, NULL, 0) && !(control && control->cancelled);
    if (!send_all(fd, approved ? "OK\n" : "NO\n", 3) || !approved) goto done;
    if (!read_line(fd, line, sizeof line, deadline, control) || strcmp(line, "OK") != 0) goto done;
    char secret[65];
    if (strcmp(share, peer_share) < 0) snprintf(secret, sizeof secret, "%s%s", share, peer_share);
    else snprintf(secret, sizeof secret, "%s%s", peer_share, share);
    if (!vault_trust(v, peer, secret)) goto done;
    memcpy(out, peer, 64);
    result = 64;
done:
    close(fd);
    return result;
}

/* ---- Sessions ---- */

typedef struct { int fd; pthread_mutex_t send_lock; } connection;
typedef struct { int fd, port; vault *v; char peer[65]; } stored_server;

static connection *connection_new(int fd) {
    connection *c = calloc(1, sizeof *c);
    if (!c) { close(fd); return NULL; }
    c->fd = fd;
    pthread_mutex_init(&c->send_lock, NULL);
    return c;
}

void *ci_stored_server_new(vault *v, const char *bind_address, const char *peer) {
    stored_server *s = calloc(1, sizeof *s);
    if (!s || !is_id(peer)) { free(s); return NULL; }
    s->fd = listen_auto(bind_address, &s->port);
    if (s->fd < 0) { free(s); return NULL; }
    s->v = v;
    strcpy(s->peer, peer);
    return s;
}

int ci_server_port(stored_server *s) { return s->port; }
void ci_server_free(stored_server *s) { if (s) { close(s->fd); free(s); } }

intptr_t ci_server_accept(stored_server *s, int timeout_ms) {
    if (!wait_readable(s->fd, now_ms() + (uint64_t)timeout_ms, NULL)) return 0;
    int fd = accept4(s->fd, NULL, NULL, SOCK_CLOEXEC);
    if (fd < 0) return 0;
    char line[256], peer[80], secret[80], answer[96];
    int version = 0;
    bool ok = read_line(fd, line, sizeof line, now_ms() + 3000, NULL) &&
              sscanf(line, "GCM-SESSION %d %79s %79s", &version, peer, secret) == 3 && version == 1 &&
              strcmp(peer, s->peer) == 0;
    if (ok) {
        pthread_mutex_lock(&s->v->lock);
        vault_peer *entry = find_peer(s->v, peer);
        ok = entry && entry->active && strcmp(entry->secret, secret) == 0;
        pthread_mutex_unlock(&s->v->lock);
    }
    snprintf(answer, sizeof answer, "OK %s\n", s->v->id);
    if (!ok || !send_all(fd, answer, strlen(answer))) { close(fd); return 0; }
    return (intptr_t)connection_new(fd);
}

intptr_t ci_stored_client_new(vault *v, const char *address, const char *peer) {
    char secret[65] = "", line[256];
    pthread_mutex_lock(&v->lock);
    vault_peer *entry = find_peer(v, peer);
    if (entry && entry->active) strcpy(secret, entry->secret);
    pthread_mutex_unlock(&v->lock);
    if (!secret[0]) return 0;
    int fd = connect_to(address);
    if (fd < 0) return 0;
    snprintf(line, sizeof line, "GCM-SESSION 1 %s %s\n", v->id, secret);
    char expected[80];
    snprintf(expected, sizeof expected, "OK %s", peer);
    if (!send_all(fd, line, strlen(line)) || !read_line(fd, line, sizeof line, now_ms() + 3000, NULL) || strcmp(line, expected) != 0) {
        close(fd);
        return 0;
    }
    return (intptr_t)connection_new(fd);
}

int ci_connection_send(connection *c, const uint8_t *data, size_t size) {
    if (size == 0 || size > MAX_FRAME) return -1;
    uint8_t header[4] = {(uint8_t)(size >> 24), (uint8_t)(size >> 16), (uint8_t)(size >> 8), (uint8_t)size};
    pthread_mutex_lock(&c->send_lock);
    bool ok = send_all(c->fd, header, 4) && send_all(c->fd, data, size);
    pthread_mutex_unlock(&c->send_lock);
    return ok ? 0 : -1;
}

intptr_t ci_connection_receive(connection *c, uint8_t *out, size_t cap, int timeout_ms) {
    struct pollfd p = {.fd = c->fd, .events = POLLIN};
    int r = poll(&p, 1, timeout_ms);
    if (r == 0 || (r < 0 && errno == EINTR)) return 0;
    if (r < 0) return -1;
    uint8_t header[4];
    uint64_t deadline = now_ms() + 10000;
    if (!read_all(c->fd, header, 4, deadline, NULL)) return -1;
    size_t size = (size_t)header[0] << 24 | (size_t)header[1] << 16 | (size_t)header[2] << 8 | header[3];
    if (size == 0 || size > cap || !read_all(c->fd, out, size, deadline, NULL)) return -1;
    return (intptr_t)size;
}

void ci_connection_free(connection *c) {
    if (!c) return;
    shutdown(c->fd, SHUT_RDWR);
    close(c->fd);
    pthread_mutex_destroy(&c->send_lock);
    free(c);
}

/* ---- Clipboard frames: [2][type][session u64][sequence u64][data] ---- */

typedef struct frame { struct frame *next; size_t size; uint8_t type; uint8_t data[]; } frame;
typedef struct {
    pthread_mutex_t lock;
    bool enabled;
    int64_t peer_caps;  /* -1 unknown */
    int peer_state;     /* -1 no state frame yet */
    frame *head, *tail;
    uint8_t *partial; size_t partial_size;
    uint8_t *text; size_t text_size; bool has_text;
    uint8_t *applied; size_t applied_size; bool has_applied;
} clipboard;

static void queue_frame(clipboard *s, uint8_t type, const uint8_t *data, size_t size) {
    frame *f = malloc(sizeof *f + size);
    if (!f) return;
    f->next = NULL; f->size = size; f->type = type;
    if (size) memcpy(f->data, data, size);
    if (s->tail) s->tail->next = f; else s->head = f;
    s->tail = f;
}

/* This side's state frame: 1 while sync is enabled here. */
static void queue_state(clipboard *s) {
    uint8_t state = s->enabled ? 1 : 0;
    queue_frame(s, 1, &state, 1);
}

void *ci_clipboard_new(connection *c, uint8_t version, bool enabled) {
    if (!c || version != 1) return NULL;
    clipboard *s = calloc(1, sizeof *s);
    if (!s) return NULL;
    pthread_mutex_init(&s->lock, NULL);
    s->enabled = enabled;
    s->peer_caps = -1;
    s->peer_state = -1;
    queue_state(s);
    return s;
}

void ci_clipboard_peer(clipboard *s, uint32_t caps) { pthread_mutex_lock(&s->lock); s->peer_caps = caps; pthread_mutex_unlock(&s->lock); }

static int status_locked(clipboard *s) {
    if (!s->enabled) return 0;
    if (s->peer_caps < 0) return 1;
    if (!(s->peer_caps & 2)) return 2;
    if (s->peer_state < 0) return 3;
    if (!s->peer_state) return 4;
    return 5;
}

int ci_clipboard_status(clipboard *s) { pthread_mutex_lock(&s->lock); int status = status_locked(s); pthread_mutex_unlock(&s->lock); return status; }
bool ci_clipboard_ready(clipboard *s) { return ci_clipboard_status(s) == 5; }

intptr_t ci_clipboard_next(clipboard *s, uint64_t session, uint64_t sequence, uint8_t *out, size_t cap) {
    pthread_mutex_lock(&s->lock);
    frame *f = s->head;
    intptr_t result = 0;
    if (f && f->size + 18 > cap) result = -1;
    else if (f) {
        out[0] = 2; out[1] = f->type;
        for (int i = 0; i < 8; i++) { out[2 + i] = (uint8_t)(session >> (56 - 8 * i)); out[10 + i] = (uint8_t)(sequence >> (56 - 8 * i)); }
        memcpy(out + 18, f->data, f->size);
        result = (intptr_t)(f->size + 18);
        s->head = f->next;
        if (!s->head) s->tail = NULL;
        free(f);
    }
    pthread_mutex_unlock(&s->lock);
    return result;
}

/* Type 3 carries a leading part of a text too long for one frame; type 2 ends it. */
bool ci_clipboard_receive(clipboard *s, const uint8_t *data, size_t size) {
    if (size < 18 || data[0] != 2 || data[1] < 1 || data[1] > 3) return false;
    const uint8_t *body = data + 18;
    size_t length = size - 18;
    bool ok = true;
    pthread_mutex_lock(&s->lock);
    if (data[1] == 1) {
        /* A side whose known peer state changes answers once with its own, so a session opened
           again during a connection learns the peer's state. */
        if (length != 1) ok = false;
        else if ((body[0] != 0) != s->peer_state) { s->peer_state = body[0] != 0; queue_state(s); }
    } else if (s->partial_size + length > CLIP_MAX) {
        free(s->partial); s->partial = NULL; s->partial_size = 0;
    } else {
        uint8_t *grown = realloc(s->partial, s->partial_size + length + 1);
        if (!grown) ok = false;
        else {
            s->partial = grown;
            if (length) memcpy(s->partial + s->partial_size, body, length);
            s->partial_size += length;
            if (data[1] == 2) {
                if (s->enabled) {
                    free(s->text);
                    s->text = s->partial; s->text_size = s->partial_size; s->has_text = true;
                } else free(s->partial);
                s->partial = NULL; s->partial_size = 0;
            }
        }
    }
    pthread_mutex_unlock(&s->lock);
    return ok;
}

bool ci_clipboard_observe(clipboard *s, const uint8_t *text, size_t size) {
    pthread_mutex_lock(&s->lock);
    bool ready = status_locked(s) == 5 && size <= CLIP_MAX;
    if (ready && !(s->has_applied && s->applied_size == size && memcmp(s->applied, text, size) == 0)) {
        size_t offset = 0;
        while (size - offset > CLIP_CHUNK) { queue_frame(s, 3, text + offset, CLIP_CHUNK); offset += CLIP_CHUNK; }
        queue_frame(s, 2, text + offset, size - offset);
    }
    pthread_mutex_unlock(&s->lock);
    return ready;
}

void ci_clipboard_local_changed(clipboard *s) { (void)s; }

intptr_t ci_clipboard_text(clipboard *s, uint8_t *out, size_t cap) {
    pthread_mutex_lock(&s->lock);
    intptr_t size = -1;
    if (s->has_text && s->text_size <= cap) { if (s->text_size) memcpy(out, s->text, s->text_size); size = (intptr_t)s->text_size; }
    pthread_mutex_unlock(&s->lock);
    return size;
}

void ci_clipboard_applied(clipboard *s) {
    pthread_mutex_lock(&s->lock);
    if (s->has_text) {
        free(s->applied);
        s->applied = s->text; s->applied_size = s->text_size; s->has_applied = true;
        s->text = NULL; s->text_size = 0; s->has_text = false;
    }
    pthread_mutex_unlock(&s->lock);
}

void ci_clipboard_free(clipboard *s) {
    if (!s) return;
    while (s->head) { frame *f = s->head; s->head = f->next; free(f); }
    free(s->partial); free(s->text); free(s->applied);
    pthread_mutex_destroy(&s->lock);
    free(s);
}

/* ---- Discovery: "GCM1 <id> <role> <purpose> <port> <ipv6> 1 1" to 127.255.255.255:49055 ---- */

typedef struct { pthread_t thread; pthread_mutex_t lock; pthread_cond_t wake; bool stop; int fd; char datagram[160]; } advertiser;

static void *advertise(void *argument) {
    advertiser *a = argument;
    struct sockaddr_in target = {.sin_family = AF_INET, .sin_port = htons(DISCOVERY_PORT)};
    inet_pton(AF_INET, "127.255.255.255", &target.sin_addr);
    pthread_mutex_lock(&a->lock);
    while (!a->stop) {
        sendto(a->fd, a->datagram, strlen(a->datagram), 0, (struct sockaddr *)&target, sizeof target);
        struct timespec until;
        clock_gettime(CLOCK_REALTIME, &until);
        until.tv_sec += 1;
        while (!a->stop && pthread_cond_timedwait(&a->wake, &a->lock, &until) != ETIMEDOUT) {}
    }
    pthread_mutex_unlock(&a->lock);
    return NULL;
}

void *ci_discovery_new(const char *device_id, uint8_t purpose, uint16_t port, bool ipv6) {
    if (!is_id(device_id) || (purpose != 1 && purpose != 2 && purpose != 4)) return NULL;
    advertiser *a = calloc(1, sizeof *a);
    if (!a) return NULL;
    a->fd = socket(AF_INET, SOCK_DGRAM | SOCK_CLOEXEC, 0);
    int one = 1;
    setsockopt(a->fd, SOL_SOCKET, SO_BROADCAST, &one, sizeof one);
    snprintf(a->datagram, sizeof a->datagram, "GCM1 %s %s %u %u %d 1 1", device_id, process_role, purpose, port, ipv6 ? 1 : 0);
    pthread_mutex_init(&a->lock, NULL);
    pthread_cond_init(&a->wake, NULL);
    if (a->fd < 0 || pthread_create(&a->thread, NULL, advertise, a) != 0) { if (a->fd >= 0) close(a->fd); free(a); return NULL; }
    return a;
}

void ci_discovery_free(advertiser *a) {
    if (!a) return;
    pthread_mutex_lock(&a->lock);
    a->stop = true;
    pthread_cond_signal(&a->wake);
    pthread_mutex_unlock(&a->lock);
    pthread_join(a->thread, NULL);
    close(a->fd);
    pthread_cond_destroy(&a->wake);
    pthread_mutex_destroy(&a->lock);
    free(a);
}

typedef struct { char id[65], role[32], host[INET_ADDRSTRLEN]; unsigned purpose, port; int ipv6, pairing, input; uint64_t seen; } heard;
typedef struct { int fd; char own[65]; heard entries[128]; int count; pthread_mutex_t lock; } browser;

void *ci_discovery_browser_new(const char *own_id) {
    browser *b = calloc(1, sizeof *b);
    if (!b) return NULL;
    b->fd = socket(AF_INET, SOCK_DGRAM | SOCK_CLOEXEC | SOCK_NONBLOCK, 0);
    int one = 1;
    setsockopt(b->fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    setsockopt(b->fd, SOL_SOCKET, SO_REUSEPORT, &one, sizeof one);
    setsockopt(b->fd, SOL_SOCKET, SO_BROADCAST, &one, sizeof one);
    struct sockaddr_in address = {.sin_family = AF_INET, .sin_port = htons(DISCOVERY_PORT)};
    address.sin_addr.s_addr = htonl(INADDR_ANY);
    if (b->fd < 0 || bind(b->fd, (struct sockaddr *)&address, sizeof address) != 0) { if (b->fd >= 0) close(b->fd); free(b); return NULL; }
    snprintf(b->own, sizeof b->own, "%s", own_id ? own_id : "");
    pthread_mutex_init(&b->lock, NULL);
    return b;
}

intptr_t ci_discovery_browser_list(browser *b, char *out, size_t cap) {
    static const char *purposes[] = {"", "presence", "input", "", "pairing"};
    char datagram[256];
    struct sockaddr_in from;
    socklen_t length = sizeof from;
    ssize_t n;
    uint64_t now = now_ms();
    pthread_mutex_lock(&b->lock);
    while ((n = recvfrom(b->fd, datagram, sizeof datagram - 1, 0, (struct sockaddr *)&from, &length)) > 0) {
        datagram[n] = 0;
        length = sizeof from;
        heard h = {0};
        if (sscanf(datagram, "GCM1 %64s %31s %u %u %d %d %d", h.id, h.role, &h.purpose, &h.port, &h.ipv6, &h.pairing, &h.input) != 7 ||
            !is_id(h.id) || strcmp(h.id, b->own) == 0 || (h.purpose != 1 && h.purpose != 2 && h.purpose != 4) || h.port > 65535) continue;
        inet_ntop(AF_INET, &from.sin_addr, h.host, sizeof h.host);
        h.seen = now;
        int slot = -1;
        for (int i = 0; i < b->count; i++) if (strcmp(b->entries[i].id, h.id) == 0 && b->entries[i].purpose == h.purpose) slot = i;
        if (slot < 0) {
            if (b->count < 128) slot = b->count++;
            else for (int i = slot = 0; i < b->count; i++) if (b->entries[i].seen < b->entries[slot].seen) slot = i;
        }
        b->entries[slot] = h;
    }
    size_t size = 0;
    intptr_t result = -1;
    if (cap < 2) goto done;
    out[size++] = '[';
    bool first = true;
    for (int i = 0; i < b->count; i++) {
        heard *h = &b->entries[i];
        if (now - h->seen > 5000) continue;
        char entry[512], addresses[64] = "";
        if (h->port) snprintf(addresses, sizeof addresses, "\"%s:%u\"", h->host, h->port);
        int w = snprintf(entry, sizeof entry,
                         "%s{\"device_id\":\"%s\",\"role\":\"%s\",\"purpose\":\"%s\",\"addresses\":[%s],\"ipv6\":%s,\"comparison_compatible\":%s,\"input_compatible\":%s}",
                         first ? "" : ",", h->id, h->role, purposes[h->purpose], addresses, h->ipv6 ? "true" : "false",
                         h->pairing == 1 ? "true" : "false", h->input == 1 ? "true" : "false");
        if (size + (size_t)w + 1 > cap) goto done;
        memcpy(out + size, entry, (size_t)w);
        size += (size_t)w;
        first = false;
    }
    out[size++] = ']';
    result = (intptr_t)size;
done:
    pthread_mutex_unlock(&b->lock);
    return result;
}

void ci_discovery_browser_free(browser *b) {
    if (!b) return;
    close(b->fd);
    pthread_mutex_destroy(&b->lock);
    free(b);
}
