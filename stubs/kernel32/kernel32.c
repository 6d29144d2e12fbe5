/*
 * Stand-in for Windows' kernel32.dll, for Mono on Linux: only the calls that
 * WindowsAPIFunctions declares. App.config maps kernel32.dll to this libkernel32.so.
 *
 * A named pipe \\server\pipe\NAME is a Unix-domain stream socket /tmp/kernel32-pipes/NAME.
 * Every WriteFile sends one message with its length in front, so the reader sees messages as
 * a message-mode pipe gives them (a client's handle reads a long message in parts, as byte mode
 * does). Failures set errno to the Win32 error code, which Mono hands
 * to Marshal.GetLastWin32Error.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_BROKEN_PIPE 109
#define ERROR_SEM_TIMEOUT 121
#define ERROR_PIPE_BUSY 231
#define ERROR_NO_DATA 232
#define ERROR_PIPE_NOT_CONNECTED 233
#define ERROR_MORE_DATA 234
#define ERROR_PIPE_CONNECTED 535
#define ERROR_OPERATION_ABORTED 995

#define PIPE_DIR "/tmp/kernel32-pipes"
#define MAX_HANDLES 1024
#define HANDLE_BASE 100

typedef struct {
    int used;
    int server;             /* an instance made by CreateNamedPipe */
    int listen_fd;          /* the name's listening socket, shared by its instances */
    int fd;                 /* the connected socket, -1 when not connected */
    int eof;                /* the other end has closed */
    unsigned char *buf;     /* received bytes not read yet: [4-byte length][message]... */
    size_t len, cap;
    char path[sizeof(((struct sockaddr_un *)0)->sun_path)];
} pipe_handle;

static pipe_handle handles[MAX_HANDLES];
static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;

static pipe_handle *get(intptr_t h)
{
    intptr_t i = h - HANDLE_BASE;
    if (i < 0 || i >= MAX_HANDLES || !handles[i].used) return NULL;
    return &handles[i];
}

static intptr_t new_handle(int server, int listen_fd, int fd, const char *path)
{
    intptr_t i;
    pthread_mutex_lock(&table_lock);
    for (i = 0; i < MAX_HANDLES && handles[i].used; i++) ;
    if (i < MAX_HANDLES) {
        memset(&handles[i], 0, sizeof(handles[i]));
        handles[i].used = 1;
        handles[i].server = server;
        handles[i].listen_fd = listen_fd;
        handles[i].fd = fd;
        strncpy(handles[i].path, path, sizeof(handles[i].path) - 1);
    }
    pthread_mutex_unlock(&table_lock);
    return i < MAX_HANDLES ? i + HANDLE_BASE : -1;
}

/* \\.\pipe\NAME (or a bare NAME) gives PIPE_DIR/NAME. */
static void pipe_path(const char *name, char *path, size_t size)
{
    const char *p;
    for (p = name; *p; p++) {
        if ((*p == '\\' || *p == '/') && strncasecmp(p + 1, "pipe", 4) == 0 && (p[5] == '\\' || p[5] == '/')) {
            name = p + 6;
            break;
        }
    }
    snprintf(path, size, "%s/%s", PIPE_DIR, name);
}

static void make_address(struct sockaddr_un *addr, const char *path)
{
    memset(addr, 0, sizeof(*addr));
    addr->sun_family = AF_UNIX;
    strncpy(addr->sun_path, path, sizeof(addr->sun_path) - 1);
}

/* Moves what the socket holds into the handle's buffer; waits for something first if asked. */
static int pump(pipe_handle *p, int wait)
{
    unsigned char chunk[65536];
    ssize_t n = -1;
    if (p->fd < 0) return 0;
    if (wait && !p->eof) {
        struct pollfd pfd = { p->fd, POLLIN, 0 };
        if (poll(&pfd, 1, -1) < 0 && errno == EINTR) return -1;
    }
    while (!p->eof && (n = recv(p->fd, chunk, sizeof(chunk), MSG_DONTWAIT)) != 0) {
        if (n < 0) {
            if (errno == EINTR) continue;
            if (errno != EAGAIN && errno != EWOULDBLOCK) p->eof = 1;
            break;
        }
        if (p->len + n > p->cap) {
            p->cap = (p->len + n) * 2;
            p->buf = realloc(p->buf, p->cap);
        }
        memcpy(p->buf + p->len, chunk, n);
        p->len += n;
    }
    if (n == 0) p->eof = 1;
    return 0;
}

/* Length of the first message, or -1 while its length has not arrived. */
static long first_length(pipe_handle *p)
{
    uint32_t l;
    if (p->len < 4) return -1;
    memcpy(&l, p->buf, 4);
    return l;
}

/* Bytes of the first message that have arrived. */
static size_t first_arrived(pipe_handle *p)
{
    long l = first_length(p);
    if (l < 0) return 0;
    return p->len - 4 < (size_t)l ? p->len - 4 : (size_t)l;
}

/* Whether a read of size bytes can be answered now. */
static int ready(pipe_handle *p, uint32_t size)
{
    if (size == 0) return p->len > 0;
    return first_length(p) >= 0 && (first_arrived(p) == (size_t)first_length(p) || first_arrived(p) >= size);
}

/* Removes n bytes from the front of the first message. */
static void consume(pipe_handle *p, size_t n)
{
    uint32_t left = (uint32_t)first_length(p) - (uint32_t)n;
    size_t drop = left == 0 ? n + 4 : n;
    memmove(p->buf, p->buf + drop, p->len - drop);
    p->len -= drop;
    if (left != 0) memcpy(p->buf, &left, 4);
}

static void disconnect(pipe_handle *p)
{
    if (p->fd >= 0) close(p->fd);
    p->fd = -1;
    p->eof = 0;
    p->len = 0;
}

intptr_t CreateNamedPipe(const char *name, uint32_t open_mode, uint32_t pipe_mode, uint32_t max_instances,
                         uint32_t out_size, uint32_t in_size, uint32_t timeout, uint32_t security)
{
    char path[sizeof(((struct sockaddr_un *)0)->sun_path)];
    struct sockaddr_un addr;
    int listen_fd = -1, i;
    uint32_t instances = 0;
    intptr_t h;
    pipe_path(name, path, sizeof(path));
    /* A further instance of a name this process serves shares its listening socket; there are at
       most max_instances of them open (255 is unlimited). */
    pthread_mutex_lock(&table_lock);
    for (i = 0; i < MAX_HANDLES; i++)
        if (handles[i].used && handles[i].server && strcmp(handles[i].path, path) == 0) {
            listen_fd = handles[i].listen_fd;
            instances++;
        }
    pthread_mutex_unlock(&table_lock);
    if (max_instances != 255 && instances >= max_instances) {
        errno = ERROR_PIPE_BUSY;
        return -1;
    }
    if (listen_fd < 0) {
        mkdir(PIPE_DIR, 0777);
        listen_fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
        make_address(&addr, path);
        /* A socket left behind by a server that was killed is replaced. */
        unlink(path);
        if (listen_fd < 0 || bind(listen_fd, (struct sockaddr *)&addr, sizeof(addr)) < 0 || listen(listen_fd, 64) < 0) {
            if (listen_fd >= 0) close(listen_fd);
            errno = ERROR_PIPE_BUSY;
            return -1;
        }
    }
    h = new_handle(1, listen_fd, -1, path);
    if (h < 0) errno = ERROR_PIPE_BUSY;
    return h;
}

int ConnectNamedPipe(intptr_t h, uint32_t overlapped)
{
    pipe_handle *p = get(h);
    int fd;
    if (p == NULL || !p->server) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (p->fd >= 0) {
        pump(p, 0);
        errno = (p->eof && p->len == 0) ? ERROR_NO_DATA : ERROR_PIPE_CONNECTED;
        return 0;
    }
    fd = accept4(p->listen_fd, NULL, NULL, SOCK_CLOEXEC);
    if (fd < 0) {
        errno = ERROR_OPERATION_ABORTED;
        return 0;
    }
    p->fd = fd;
    return 1;
}

int DisconnectNamedPipe(intptr_t h)
{
    pipe_handle *p = get(h);
    if (p == NULL) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    disconnect(p);
    return 1;
}

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
                    uint32_t flags, void *template_file)
{
    char path[sizeof(((struct sockaddr_un *)0)->sun_path)];
    struct sockaddr_un addr;
    int fd, error;
    intptr_t h;
    pipe_path(name, path, sizeof(path));
    make_address(&addr, path);
    fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (fd < 0 || connect(fd, (struct sockaddr *)&addr, sizeof(addr)) < 0) {
        error = (errno == EAGAIN) ? ERROR_PIPE_BUSY : ERROR_FILE_NOT_FOUND;
        if (fd >= 0) close(fd);
        errno = error;
        return -1;
    }
    h = new_handle(0, -1, fd, path);
    if (h < 0) {
        close(fd);
        errno = ERROR_PIPE_BUSY;
    }
    return h;
}

int WaitNamedPipe(const char *name, uint32_t timeout)
{
    char path[sizeof(((struct sockaddr_un *)0)->sun_path)];
    struct stat st;
    uint32_t waited = 0;
    pipe_path(name, path, sizeof(path));
    while (stat(path, &st) != 0 || !S_ISSOCK(st.st_mode)) {
        if (waited >= timeout) {
            errno = ERROR_SEM_TIMEOUT;
            return 0;
        }
        usleep(20000);
        waited += 20;
    }
    return 1;
}

int PeekNamedPipe(intptr_t h, unsigned char *buffer, uint32_t size, uint32_t *bytes_read, uint32_t *total_available,
                  uint32_t *left_this_message)
{
    pipe_handle *p = get(h);
    size_t arrived, copied, total = 0, at = 0;
    long l;
    if (p == NULL || p->fd < 0) {
        errno = p == NULL ? ERROR_INVALID_HANDLE : ERROR_PIPE_NOT_CONNECTED;
        return 0;
    }
    pump(p, 0);
    if (p->eof && p->len == 0) {
        errno = ERROR_BROKEN_PIPE;
        return 0;
    }
    while (at + 4 <= p->len) {
        uint32_t m;
        memcpy(&m, p->buf + at, 4);
        total += (p->len - at - 4 < m) ? p->len - at - 4 : m;
        at += 4 + (size_t)m;
    }
    arrived = first_arrived(p);
    copied = arrived < size ? arrived : size;
    if (buffer != NULL && copied > 0) memcpy(buffer, p->buf + 4, copied);
    l = first_length(p);
    if (bytes_read != NULL) *bytes_read = (uint32_t)copied;
    if (total_available != NULL) *total_available = (uint32_t)total;
    if (left_this_message != NULL) *left_this_message = l < 0 ? 0 : (uint32_t)(l - copied);
    return 1;
}

int ReadFile(intptr_t h, unsigned char *buffer, uint32_t size, uint32_t *bytes_read, void *overlapped)
{
    pipe_handle *p = get(h);
    size_t n;
    *bytes_read = 0;
    if (p == NULL || p->fd < 0) {
        errno = p == NULL ? ERROR_INVALID_HANDLE : ERROR_PIPE_NOT_CONNECTED;
        return 0;
    }
    /* Waits for the whole message, or for as many bytes as were asked; a zero-byte read waits
       for any data. */
    pump(p, 0);
    while (!p->eof && !ready(p, size)) {
        if (pump(p, 1) < 0) {
            errno = ERROR_OPERATION_ABORTED;
            return 0;
        }
    }
    if (!ready(p, size)) {
        errno = ERROR_BROKEN_PIPE;
        return 0;
    }
    if (size == 0) return 1;
    n = first_arrived(p) < size ? first_arrived(p) : size;
    memcpy(buffer, p->buf + 4, n);
    *bytes_read = (uint32_t)n;
    if (n < (size_t)first_length(p)) {
        consume(p, n);
        /* A handle from CreateFile reads in byte mode: the rest of the message waits. */
        if (!p->server) return 1;
        errno = ERROR_MORE_DATA;
        return 0;
    }
    consume(p, n);
    return 1;
}

int WriteFile(intptr_t h, const unsigned char *buffer, uint32_t size, uint32_t *bytes_written, uint32_t overlapped)
{
    pipe_handle *p = get(h);
    unsigned char *frame;
    size_t sent = 0;
    ssize_t n;
    *bytes_written = 0;
    if (p == NULL || p->fd < 0) {
        errno = p == NULL ? ERROR_INVALID_HANDLE : ERROR_PIPE_NOT_CONNECTED;
        return 0;
    }
    frame = malloc(size + 4);
    memcpy(frame, &size, 4);
    memcpy(frame + 4, buffer, size);
    while (sent < size + 4) {
        n = send(p->fd, frame + sent, size + 4 - sent, MSG_NOSIGNAL);
        if (n < 0 && errno == EINTR) continue;
        if (n < 0) {
            free(frame);
            errno = ERROR_NO_DATA;
            return 0;
        }
        sent += n;
    }
    free(frame);
    *bytes_written = size;
    return 1;
}

int CloseHandle(intptr_t h)
{
    pipe_handle *p = get(h);
    int i, shared = 0;
    if (p == NULL) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    disconnect(p);
    free(p->buf);
    pthread_mutex_lock(&table_lock);
    p->used = 0;
    for (i = 0; i < MAX_HANDLES; i++)
        if (handles[i].used && handles[i].server && handles[i].listen_fd == p->listen_fd) shared = 1;
    pthread_mutex_unlock(&table_lock);
    /* The pipe's name goes with its last instance. */
    if (p->server && !shared) {
        close(p->listen_fd);
        unlink(p->path);
    }
    return 1;
}

void Sleep(uint32_t milliseconds)
{
    usleep((useconds_t)milliseconds * 1000);
}

static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s)) s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

/* Section and key match regardless of case; the value is trimmed and loses surrounding quotes. */
uint32_t GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer,
                                 uint32_t size, const char *file_name)
{
    char path[4096], line[4096], *s, *e, *found = NULL;
    int in_section = 0;
    size_t n;
    FILE *f;
    snprintf(path, sizeof(path), "%s", file_name == NULL ? "" : file_name);
    for (s = path; *s; s++) if (*s == '\\') *s = '/';
    f = fopen(path, "r");
    while (f != NULL && found == NULL && fgets(line, sizeof(line), f) != NULL) {
        s = trim(line);
        if (*s == '[') {
            e = strchr(s, ']');
            if (e != NULL) *e = 0;
            in_section = strcasecmp(trim(s + 1), section) == 0;
        } else if (in_section && (e = strchr(s, '=')) != NULL) {
            *e = 0;
            if (strcasecmp(trim(s), key) == 0) {
                found = trim(e + 1);
                n = strlen(found);
                if (n >= 2 && (found[0] == '"' || found[0] == '\'') && found[n - 1] == found[0]) {
                    found[n - 1] = 0;
                    found++;
                }
            }
        }
    }
    if (f != NULL) fclose(f);
    if (found == NULL) found = (char *)(def == NULL ? "" : def);
    if (size == 0) return 0;
    n = strlen(found);
    if (n > size - 1) n = size - 1;
    memcpy(buffer, found, n);
    buffer[n] = 0;
    return (uint32_t)n;
}
