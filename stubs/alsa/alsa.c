/*
 * Stand-in for libasound.so.2 (the ALSA sequencer) where the machine has no /dev/snd/seq.
 *
 * It implements only the calls BoucleEnScene.Midi.Alsa.AlsaNative makes, over an in-process
 * sequencer: clients, ports, subscriptions, direct event delivery and the system announce port
 * (client 0, port 1: CLIENT_START/EXIT, PORT_START/EXIT). Every snd_seq_open is one client (ids
 * from 128). The snd_midi_event_* encoder/decoder is handed on to the real libasound.so.2, which
 * needs no sequencer for it.
 *
 * One virtual device client (id 20) stands for a MIDI interface:
 *   port 0, READ|SUBS_READ: plays the raw MIDI bytes written to a FIFO (what the program reads);
 *   port 1, WRITE|SUBS_WRITE: appends the raw MIDI bytes of every event it receives to a file.
 *
 * Environment (read at snd_seq_open; names at the first one):
 *   ALSA_STUB_CLIENT     name of the device client          (default "Stand-in Device")
 *   ALSA_STUB_IN_PORT    name of its READ port              (default "Stand-in Keys")
 *   ALSA_STUB_OUT_PORT   name of its WRITE port             (default "Stand-in Synth")
 *   ALSA_STUB_IN_FIFO    FIFO whose bytes the READ port plays; created if missing (default: none)
 *   ALSA_STUB_OUT_FILE   file the WRITE port appends to     (default: none, bytes dropped)
 *   ALSA_STUB_REAL_LIB   the real libasound.so.2 for the codec (default: /usr/lib/STAR/libasound.so.2)
 *
 * Build: stubs/alsa/build.sh; use: LD_LIBRARY_PATH=stubs/alsa <program>.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <glob.h>
#include <limits.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/eventfd.h>
#include <sys/stat.h>
#include <unistd.h>

/* ---- the ABI the callers see ---- */

typedef struct { unsigned char client, port; } snd_seq_addr_t;

typedef struct __attribute__((packed)) { unsigned int len; void *ptr; } snd_seq_ev_ext_t;

typedef struct {
    unsigned char type, flags, tag, queue;
    unsigned int time[2];
    snd_seq_addr_t source, dest;
    union {
        unsigned char raw8[12];
        snd_seq_ev_ext_t ext;
        snd_seq_addr_t addr;
    } data;
} snd_seq_event_t;

_Static_assert(sizeof(snd_seq_event_t) == 28, "snd_seq_event_t is 28 bytes");

typedef struct snd_midi_event snd_midi_event_t;

#define SND_SEQ_NONBLOCK 1
#define CAP_READ 0x01
#define CAP_WRITE 0x02
#define CAP_SUBS_READ 0x20
#define CAP_SUBS_WRITE 0x40
#define TYPE_MIDI_GENERIC (1u << 1)
#define TYPE_HARDWARE (1u << 16)
#define TYPE_PORT (1u << 19)
#define QUEUE_DIRECT 253
#define ADDRESS_UNKNOWN 253
#define ADDRESS_SUBSCRIBERS 254
#define LENGTH_MASK (3 << 2)
#define LENGTH_VARIABLE (1 << 2)
#define EVENT_CLIENT_START 60
#define EVENT_CLIENT_EXIT 61
#define EVENT_PORT_START 63
#define EVENT_PORT_EXIT 64

/* ---- the simulated sequencer; one mutex guards all of it ---- */

#define MAX_CLIENTS 256
#define MAX_PORTS 64
#define MAX_SUBS 1024
#define SYSTEM 0
#define ANNOUNCE 1
#define DEVICE 20
#define DEVICE_IN 0
#define DEVICE_OUT 1
#define FIRST_APP 128

typedef struct node { snd_seq_event_t ev; unsigned char *data; struct node *next; } node_t;

typedef struct { int used; char name[64]; unsigned int caps, type; } port_t;

typedef struct _snd_seq {
    int used, id, nonblock, efd;  /* efd < 0: the client takes no events (system, device) */
    char name[64];
    port_t ports[MAX_PORTS];
    node_t *head, *tail, *current;
    int pending;
} snd_seq_t;

typedef struct { snd_seq_addr_t sender, dest; } sub_t;

typedef struct _snd_seq_client_info { int client; char name[64]; } snd_seq_client_info_t;
typedef struct _snd_seq_port_info { int client, port; char name[64]; unsigned int caps, type; } snd_seq_port_info_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t arrived = PTHREAD_COND_INITIALIZER;
static snd_seq_t clients[MAX_CLIENTS];
static sub_t subs[MAX_SUBS];
static int nsubs;
static int device_ready, fifo_fd = -1;
static char out_file[PATH_MAX];
static snd_midi_event_t *device_encoder, *device_decoder;

/* ---- the codec, handed on to the real library ---- */

static void *real;
static int (*real_new)(size_t, snd_midi_event_t **);
static void (*real_free)(snd_midi_event_t *);
static void (*real_no_status)(snd_midi_event_t *, int);
static int (*real_encode_byte)(snd_midi_event_t *, int, snd_seq_event_t *);
static long (*real_decode)(snd_midi_event_t *, unsigned char *, long, const snd_seq_event_t *);
static void (*real_reset_encode)(snd_midi_event_t *);
static pthread_once_t real_once = PTHREAD_ONCE_INIT;

static void load_real(void)
{
    const char *path = getenv("ALSA_STUB_REAL_LIB");
    if (path) real = dlopen(path, RTLD_NOW | RTLD_LOCAL | RTLD_DEEPBIND);
    else {
        Dl_info self;
        char mine[PATH_MAX] = "", found[PATH_MAX];
        if (dladdr((void *)load_real, &self) && self.dli_fname) realpath(self.dli_fname, mine);
        glob_t g;
        if (glob("/usr/lib/*/libasound.so.2", 0, NULL, &g) == 0) {
            for (size_t i = 0; i < g.gl_pathc && !real; i++)
                if (realpath(g.gl_pathv[i], found) && strcmp(found, mine) != 0)
                    real = dlopen(found, RTLD_NOW | RTLD_LOCAL | RTLD_DEEPBIND);
            globfree(&g);
        }
    }
    if (!real) { fprintf(stderr, "alsa stand-in: no real libasound.so.2 for the MIDI codec\n"); return; }
    real_new = dlsym(real, "snd_midi_event_new");
    real_free = dlsym(real, "snd_midi_event_free");
    real_no_status = dlsym(real, "snd_midi_event_no_status");
    real_encode_byte = dlsym(real, "snd_midi_event_encode_byte");
    real_decode = dlsym(real, "snd_midi_event_decode");
    real_reset_encode = dlsym(real, "snd_midi_event_reset_encode");
}

int snd_midi_event_new(size_t bufsize, snd_midi_event_t **rdev)
{
    pthread_once(&real_once, load_real);
    return real_new ? real_new(bufsize, rdev) : -ENOSYS;
}

void snd_midi_event_free(snd_midi_event_t *dev) { real_free(dev); }
void snd_midi_event_no_status(snd_midi_event_t *dev, int on) { real_no_status(dev, on); }
int snd_midi_event_encode_byte(snd_midi_event_t *dev, int c, snd_seq_event_t *ev) { return real_encode_byte(dev, c, ev); }
long snd_midi_event_decode(snd_midi_event_t *dev, unsigned char *buf, long count, const snd_seq_event_t *ev) { return real_decode(dev, buf, count, ev); }
void snd_midi_event_reset_encode(snd_midi_event_t *dev) { real_reset_encode(dev); }

const char *snd_strerror(int errnum) { return strerror(errnum < 0 ? -errnum : errnum); }

/* ---- routing ---- */

static port_t *find_port(int client, int port)
{
    if (client < 0 || client >= MAX_CLIENTS || port < 0 || port >= MAX_PORTS) return NULL;
    if (!clients[client].used || !clients[client].ports[port].used) return NULL;
    return &clients[client].ports[port];
}

static void device_write(const snd_seq_event_t *ev)
{
    unsigned char bytes[4096];
    long n = real_decode(device_decoder, bytes, sizeof bytes, ev);
    if (n <= 0 || !out_file[0]) return;
    int fd = open(out_file, O_WRONLY | O_APPEND | O_CREAT, 0644);
    if (fd < 0) return;
    if (write(fd, bytes, n) < 0) perror("alsa stand-in: device output");
    close(fd);
}

/* Delivers one event to its destination address; the caller holds the lock. */
static int deliver(const snd_seq_event_t *ev)
{
    if (!find_port(ev->dest.client, ev->dest.port)) return -ENOENT;
    if (ev->dest.client == DEVICE && ev->dest.port == DEVICE_OUT) { device_write(ev); return 0; }
    snd_seq_t *c = &clients[ev->dest.client];
    if (c->efd < 0) return 0;
    node_t *n = calloc(1, sizeof *n);
    if (!n) return -ENOMEM;
    n->ev = *ev;
    if ((ev->flags & LENGTH_MASK) == LENGTH_VARIABLE) {
        /* The sender's buffer is reused at once: the queued event keeps its own copy. */
        n->data = malloc(ev->data.ext.len ? ev->data.ext.len : 1);
        if (!n->data) { free(n); return -ENOMEM; }
        memcpy(n->data, ev->data.ext.ptr, ev->data.ext.len);
        n->ev.data.ext.ptr = n->data;
    }
    if (c->tail) c->tail->next = n; else c->head = n;
    c->tail = n;
    if (c->pending++ == 0) { uint64_t one = 1; if (write(c->efd, &one, sizeof one) < 0) perror("alsa stand-in: eventfd"); }
    pthread_cond_broadcast(&arrived);
    return 0;
}

/* Sends an event from ev->source, to its subscribers or its one destination. */
static int dispatch(snd_seq_event_t *ev)
{
    if (ev->dest.client != ADDRESS_SUBSCRIBERS) return deliver(ev);
    for (int i = 0; i < nsubs; i++)
        if (subs[i].sender.client == ev->source.client && subs[i].sender.port == ev->source.port) {
            snd_seq_event_t copy = *ev;
            copy.dest = subs[i].dest;
            deliver(&copy);
        }
    return 0;
}

static void announce(unsigned char type, int client, int port)
{
    snd_seq_event_t ev;
    memset(&ev, 0, sizeof ev);
    ev.type = type;
    ev.queue = QUEUE_DIRECT;
    ev.source.client = SYSTEM;
    ev.source.port = ANNOUNCE;
    ev.dest.client = ADDRESS_SUBSCRIBERS;
    ev.dest.port = ADDRESS_UNKNOWN;
    ev.data.addr.client = client;
    ev.data.addr.port = port;
    dispatch(&ev);
}

static void drop_subscriptions(int client, int port)
{
    for (int i = 0; i < nsubs;)
        if ((subs[i].sender.client == client && subs[i].sender.port == port) ||
            (subs[i].dest.client == client && subs[i].dest.port == port))
            subs[i] = subs[--nsubs];
        else
            i++;
}

static void add_port(int client, int port, const char *name, unsigned int caps, unsigned int type)
{
    port_t *p = &clients[client].ports[port];
    p->used = 1;
    snprintf(p->name, sizeof p->name, "%s", name ? name : "");
    p->caps = caps;
    p->type = type;
}

static const char *env_or(const char *name, const char *fallback)
{
    const char *value = getenv(name);
    return value && value[0] ? value : fallback;
}

static void *fifo_thread(void *arg)
{
    (void)arg;
    unsigned char buf[256];
    snd_seq_event_t ev;
    memset(&ev, 0, sizeof ev);
    for (;;) {
        ssize_t n = read(fifo_fd, buf, sizeof buf);
        if (n < 0 && errno == EINTR) continue;
        if (n <= 0) break;
        pthread_mutex_lock(&lock);
        for (ssize_t i = 0; i < n; i++)
            if (real_encode_byte(device_encoder, buf[i], &ev) == 1) {
                ev.queue = QUEUE_DIRECT;
                ev.source.client = DEVICE;
                ev.source.port = DEVICE_IN;
                ev.dest.client = ADDRESS_SUBSCRIBERS;
                ev.dest.port = ADDRESS_UNKNOWN;
                dispatch(&ev);
                memset(&ev, 0, sizeof ev);
            }
        pthread_mutex_unlock(&lock);
    }
    return NULL;
}

/* The system client and the device appear at the first open; the FIFO and file whenever named. */
static void setup_device(void)
{
    if (!device_ready) {
        device_ready = 1;
        snd_seq_t *sys = &clients[SYSTEM];
        sys->used = 1;
        sys->efd = -1;
        snprintf(sys->name, sizeof sys->name, "System");
        add_port(SYSTEM, 0, "Timer", CAP_READ | CAP_WRITE | CAP_SUBS_READ | CAP_SUBS_WRITE, 0);
        add_port(SYSTEM, ANNOUNCE, "Announce", CAP_READ | CAP_SUBS_READ, 0);

        snd_seq_t *dev = &clients[DEVICE];
        dev->used = 1;
        dev->id = DEVICE;
        dev->efd = -1;
        snprintf(dev->name, sizeof dev->name, "%s", env_or("ALSA_STUB_CLIENT", "Stand-in Device"));
        unsigned int type = TYPE_MIDI_GENERIC | TYPE_HARDWARE | TYPE_PORT;
        add_port(DEVICE, DEVICE_IN, env_or("ALSA_STUB_IN_PORT", "Stand-in Keys"), CAP_READ | CAP_SUBS_READ, type);
        add_port(DEVICE, DEVICE_OUT, env_or("ALSA_STUB_OUT_PORT", "Stand-in Synth"), CAP_WRITE | CAP_SUBS_WRITE, type);
        if (real_new(4096, &device_encoder) < 0 || real_new(4096, &device_decoder) < 0)
            fprintf(stderr, "alsa stand-in: no codec for the device\n");
        else
            real_no_status(device_decoder, 1);
    }
    const char *file = getenv("ALSA_STUB_OUT_FILE");
    if (file) snprintf(out_file, sizeof out_file, "%s", file);
    const char *fifo = getenv("ALSA_STUB_IN_FIFO");
    if (fifo && fifo[0] && fifo_fd < 0 && device_encoder) {
        if (mkfifo(fifo, 0644) < 0 && errno != EEXIST) { perror("alsa stand-in: mkfifo"); return; }
        /* Held open for writing too, so the FIFO never reads end-of-file between writers. */
        fifo_fd = open(fifo, O_RDWR);
        if (fifo_fd < 0) { perror("alsa stand-in: FIFO"); return; }
        pthread_t thread;
        pthread_create(&thread, NULL, fifo_thread, NULL);
        pthread_detach(thread);
    }
}

/* ---- clients ---- */

int snd_seq_open(snd_seq_t **handle, const char *name, int streams, int mode)
{
    (void)name; (void)streams;
    pthread_once(&real_once, load_real);
    if (!real_new) return -ENOSYS;
    pthread_mutex_lock(&lock);
    setup_device();
    int id = FIRST_APP;
    while (id < MAX_CLIENTS && clients[id].used) id++;
    if (id == MAX_CLIENTS) { pthread_mutex_unlock(&lock); return -ENOMEM; }
    int efd = eventfd(0, EFD_NONBLOCK | EFD_CLOEXEC);
    if (efd < 0) { pthread_mutex_unlock(&lock); return -errno; }
    snd_seq_t *c = &clients[id];
    memset(c, 0, sizeof *c);
    c->used = 1;
    c->id = id;
    c->efd = efd;
    c->nonblock = mode & SND_SEQ_NONBLOCK;
    snprintf(c->name, sizeof c->name, "Client-%d", id);
    announce(EVENT_CLIENT_START, id, 0);
    *handle = c;
    pthread_mutex_unlock(&lock);
    return 0;
}

int snd_seq_close(snd_seq_t *seq)
{
    pthread_mutex_lock(&lock);
    for (int p = 0; p < MAX_PORTS; p++)
        if (seq->ports[p].used) {
            seq->ports[p].used = 0;
            drop_subscriptions(seq->id, p);
            announce(EVENT_PORT_EXIT, seq->id, p);
        }
    seq->used = 0;
    for (node_t *n = seq->head, *next; n; n = next) { next = n->next; free(n->data); free(n); }
    if (seq->current) { free(seq->current->data); free(seq->current); }
    close(seq->efd);
    int id = seq->id;
    memset(seq, 0, sizeof *seq);
    announce(EVENT_CLIENT_EXIT, id, 0);
    pthread_mutex_unlock(&lock);
    return 0;
}

int snd_seq_set_client_name(snd_seq_t *seq, const char *name)
{
    pthread_mutex_lock(&lock);
    snprintf(seq->name, sizeof seq->name, "%s", name ? name : "");
    pthread_mutex_unlock(&lock);
    return 0;
}

int snd_seq_client_id(snd_seq_t *seq) { return seq->id; }

/* ---- ports and subscriptions ---- */

int snd_seq_create_simple_port(snd_seq_t *seq, const char *name, unsigned int caps, unsigned int type)
{
    pthread_mutex_lock(&lock);
    int port = 0;
    while (port < MAX_PORTS && seq->ports[port].used) port++;
    if (port == MAX_PORTS) { pthread_mutex_unlock(&lock); return -ENOMEM; }
    add_port(seq->id, port, name, caps, type);
    announce(EVENT_PORT_START, seq->id, port);
    pthread_mutex_unlock(&lock);
    return port;
}

int snd_seq_delete_simple_port(snd_seq_t *seq, int port)
{
    pthread_mutex_lock(&lock);
    if (!find_port(seq->id, port)) { pthread_mutex_unlock(&lock); return -ENOENT; }
    seq->ports[port].used = 0;
    drop_subscriptions(seq->id, port);
    announce(EVENT_PORT_EXIT, seq->id, port);
    pthread_mutex_unlock(&lock);
    return 0;
}

/* A client may use its own ports as READ/WRITE allow; another's need SUBS_READ/SUBS_WRITE too. */
static int subscribe(int by, int sc, int sp, int dc, int dp)
{
    port_t *sender = find_port(sc, sp), *dest = find_port(dc, dp);
    if (!sender || !dest) return -EINVAL;
    unsigned int read = CAP_READ | (sc == by ? 0 : CAP_SUBS_READ);
    unsigned int write = CAP_WRITE | (dc == by ? 0 : CAP_SUBS_WRITE);
    if ((sender->caps & read) != read || (dest->caps & write) != write) return -EPERM;
    for (int i = 0; i < nsubs; i++)
        if (subs[i].sender.client == sc && subs[i].sender.port == sp &&
            subs[i].dest.client == dc && subs[i].dest.port == dp)
            return -EBUSY;
    if (nsubs == MAX_SUBS) return -ENOMEM;
    subs[nsubs++] = (sub_t){ { sc, sp }, { dc, dp } };
    return 0;
}

int snd_seq_connect_from(snd_seq_t *seq, int my_port, int src_client, int src_port)
{
    pthread_mutex_lock(&lock);
    int result = subscribe(seq->id, src_client, src_port, seq->id, my_port);
    pthread_mutex_unlock(&lock);
    return result;
}

int snd_seq_connect_to(snd_seq_t *seq, int my_port, int dest_client, int dest_port)
{
    pthread_mutex_lock(&lock);
    int result = subscribe(seq->id, seq->id, my_port, dest_client, dest_port);
    pthread_mutex_unlock(&lock);
    return result;
}

/* ---- events ---- */

int snd_seq_poll_descriptors_count(snd_seq_t *seq, short events)
{
    (void)seq;
    return (events & POLLIN) ? 1 : 0;
}

/* The eventfd is readable while events wait for snd_seq_event_input. */
int snd_seq_poll_descriptors(snd_seq_t *seq, struct pollfd *pfds, unsigned int space, short events)
{
    if (space < 1 || !(events & POLLIN)) return 0;
    pfds[0].fd = seq->efd;
    pfds[0].events = POLLIN;
    pfds[0].revents = 0;
    return 1;
}

int snd_seq_event_input(snd_seq_t *seq, snd_seq_event_t **ev)
{
    pthread_mutex_lock(&lock);
    while (!seq->head) {
        if (seq->nonblock) { pthread_mutex_unlock(&lock); return -EAGAIN; }
        pthread_cond_wait(&arrived, &lock);
    }
    if (seq->current) { free(seq->current->data); free(seq->current); }
    node_t *n = seq->head;
    seq->head = n->next;
    if (!seq->head) seq->tail = NULL;
    n->next = NULL;
    seq->current = n;
    if (--seq->pending == 0) { uint64_t count; if (read(seq->efd, &count, sizeof count) < 0) perror("alsa stand-in: eventfd"); }
    *ev = &n->ev;
    int left = seq->pending * (int)sizeof(snd_seq_event_t);
    pthread_mutex_unlock(&lock);
    return left;
}

int snd_seq_event_output_direct(snd_seq_t *seq, snd_seq_event_t *ev)
{
    pthread_mutex_lock(&lock);
    if (!find_port(seq->id, ev->source.port)) { pthread_mutex_unlock(&lock); return -EINVAL; }
    ev->source.client = seq->id;
    int result = dispatch(ev);
    pthread_mutex_unlock(&lock);
    return result < 0 ? result : (int)sizeof(snd_seq_event_t);
}

/* ---- queries ---- */

int snd_seq_client_info_malloc(snd_seq_client_info_t **ptr)
{
    *ptr = calloc(1, sizeof **ptr);
    return *ptr ? 0 : -ENOMEM;
}

void snd_seq_client_info_free(snd_seq_client_info_t *obj) { free(obj); }
void snd_seq_client_info_set_client(snd_seq_client_info_t *info, int client) { info->client = client; }
int snd_seq_client_info_get_client(const snd_seq_client_info_t *info) { return info->client; }

int snd_seq_query_next_client(snd_seq_t *seq, snd_seq_client_info_t *info)
{
    (void)seq;
    pthread_mutex_lock(&lock);
    int id = info->client + 1;
    while (id < MAX_CLIENTS && !clients[id].used) id++;
    if (id < MAX_CLIENTS) {
        info->client = id;
        snprintf(info->name, sizeof info->name, "%s", clients[id].name);
    }
    pthread_mutex_unlock(&lock);
    return id < MAX_CLIENTS ? 0 : -ENOENT;
}

int snd_seq_port_info_malloc(snd_seq_port_info_t **ptr)
{
    *ptr = calloc(1, sizeof **ptr);
    return *ptr ? 0 : -ENOMEM;
}

void snd_seq_port_info_free(snd_seq_port_info_t *obj) { free(obj); }
void snd_seq_port_info_set_client(snd_seq_port_info_t *info, int client) { info->client = client; }
void snd_seq_port_info_set_port(snd_seq_port_info_t *info, int port) { info->port = port; }
int snd_seq_port_info_get_port(const snd_seq_port_info_t *info) { return info->port; }
unsigned int snd_seq_port_info_get_capability(const snd_seq_port_info_t *info) { return info->caps; }
const char *snd_seq_port_info_get_name(const snd_seq_port_info_t *info) { return info->name; }

int snd_seq_query_next_port(snd_seq_t *seq, snd_seq_port_info_t *info)
{
    (void)seq;
    pthread_mutex_lock(&lock);
    int port = info->port + 1;
    port_t *p = NULL;
    while (port < MAX_PORTS && !(p = find_port(info->client, port))) port++;
    if (p) {
        info->port = port;
        snprintf(info->name, sizeof info->name, "%s", p->name);
        info->caps = p->caps;
        info->type = p->type;
    }
    pthread_mutex_unlock(&lock);
    return p ? 0 : -ENOENT;
}
