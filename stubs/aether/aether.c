/*
 * Stand-in for the native P2P/XMPP library "aether". It speaks the line protocol of
 * stubs/talkserver.py (the stand-in for the XMPP talk server): one TCP connection, lines split by
 * one space, payloads in Base64. A reader thread turns the server's lines into the callbacks.
 */
#include <netdb.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef void (*connproc_t)(int instance, int event, int connid, int status, const char *name, const char *key);
typedef void (*presenceproc_t)(int instance, const char *jid, const char *status);
typedef void (*messageproc_t)(int instance, const char *jid, const unsigned char *data, int length);
typedef int (*verifyaccess_t)(int instance, const char *jid);
typedef void (*recvproc_t)(int instance, int connid, const unsigned char *data, int length);
typedef void (*debugproc_t)(const char *message);

#define MAX_CONNECTIONS 1024

static char server[256];
static int server_port;
static int vnc_port = 5900;
static int sock = -1;
static pthread_t reader;
static pthread_mutex_t write_lock = PTHREAD_MUTEX_INITIALIZER;
static char open_connections[MAX_CONNECTIONS];

static connproc_t connproc;
static presenceproc_t presenceproc;
static messageproc_t messageproc;
static verifyaccess_t verifyaccess;
static recvproc_t recvproc;
static debugproc_t debugproc;

static const char b64chars[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

static char *base64_encode(const unsigned char *data, int length)
{
    char *out = malloc((length + 2) / 3 * 4 + 1), *p = out;
    for (int i = 0; i < length; i += 3) {
        unsigned int v = data[i] << 16 | (i + 1 < length ? data[i + 1] << 8 : 0) | (i + 2 < length ? data[i + 2] : 0);
        *p++ = b64chars[v >> 18 & 63];
        *p++ = b64chars[v >> 12 & 63];
        *p++ = i + 1 < length ? b64chars[v >> 6 & 63] : '=';
        *p++ = i + 2 < length ? b64chars[v & 63] : '=';
    }
    *p = 0;
    return out;
}

static unsigned char *base64_decode(const char *text, int *length)
{
    unsigned char *out = malloc(strlen(text) / 4 * 3 + 3);
    unsigned int v = 0;
    int bits = 0;
    *length = 0;
    for (; *text && *text != '='; text++) {
        const char *c = strchr(b64chars, *text);
        if (!c)
            continue;
        v = v << 6 | (unsigned int)(c - b64chars);
        bits += 6;
        if (bits >= 8) {
            bits -= 8;
            out[(*length)++] = (unsigned char)(v >> bits);
        }
    }
    return out;
}

static void debug(const char *prefix, const char *line)
{
    debugproc_t proc = debugproc;
    if (proc) {
        char message[512];
        snprintf(message, sizeof message, "aether %s %.480s", prefix, line);
        proc(message);
    }
}

static int send_line(const char *line)
{
    int result = -1;
    pthread_mutex_lock(&write_lock);
    if (sock >= 0) {
        size_t length = strlen(line), sent = 0;
        while (sent < length) {
            ssize_t n = send(sock, line + sent, length - sent, MSG_NOSIGNAL);
            if (n <= 0)
                break;
            sent += n;
        }
        if (sent == length && send(sock, "\n", 1, MSG_NOSIGNAL) == 1)
            result = 0;
    }
    pthread_mutex_unlock(&write_lock);
    debug("sent", line);
    return result;
}

static void set_open(int connid, char value)
{
    if (connid >= 0 && connid < MAX_CONNECTIONS)
        open_connections[connid] = value;
}

static int is_open(int connid)
{
    return connid >= 0 && connid < MAX_CONNECTIONS && open_connections[connid];
}

static void handle_line(char *line)
{
    char *fields[5] = { 0 };
    int count = 0;
    char *rest = line;
    debug("received", line);
    while (count < 5 && rest) {
        fields[count++] = rest;
        rest = strchr(rest, ' ');
        if (rest)
            *rest++ = 0;
    }
    if (!strcmp(fields[0], "LOGIN") && count >= 2) {
        connproc(0, 0, 0, atoi(fields[1]), "", "");
    } else if (!strcmp(fields[0], "OPEN") && count >= 5) {
        int connid = atoi(fields[2]);
        if (verifyaccess(0, fields[1])) {
            set_open(connid, 1);
            connproc(0, 1, connid, 0, fields[3], fields[4]);
        } else {
            char reply[64];
            snprintf(reply, sizeof reply, "CLOSE %d", connid);
            send_line(reply);
        }
    } else if (!strcmp(fields[0], "MSG") && count >= 3) {
        if (verifyaccess(0, fields[1])) {
            int length;
            unsigned char *data = base64_decode(fields[2], &length);
            messageproc(0, fields[1], data, length);
            free(data);
        }
    } else if (!strcmp(fields[0], "DATA") && count >= 3) {
        int length;
        unsigned char *data = base64_decode(fields[2], &length);
        if (recvproc)
            recvproc(0, atoi(fields[1]), data, length);
        free(data);
    } else if (!strcmp(fields[0], "CLOSE") && count >= 2) {
        int connid = atoi(fields[1]);
        set_open(connid, 0);
        connproc(0, 2, connid, 0, "", "");
    } else if (!strcmp(fields[0], "PRESENCE") && count >= 3) {
        for (int i = 3; i < count; i++)
            fields[i][-1] = ' ';
        presenceproc(0, fields[1], fields[2]);
    }
}

static void *reader_thread(void *arg)
{
    int fd = (int)(long)arg;
    size_t size = 65536, used = 0;
    char *buffer = malloc(size);
    for (;;) {
        if (used == size)
            buffer = realloc(buffer, size *= 2);
        ssize_t n = recv(fd, buffer + used, size - used, 0);
        if (n <= 0)
            break;
        used += n;
        char *start = buffer, *end;
        while ((end = memchr(start, '\n', used - (start - buffer)))) {
            *end = 0;
            handle_line(start);
            start = end + 1;
        }
        used -= start - buffer;
        memmove(buffer, start, used);
    }
    free(buffer);
    return NULL;
}

static int connect_server(void)
{
    char port[16];
    struct addrinfo hints = { 0 }, *list, *item;
    int fd = -1;
    hints.ai_socktype = SOCK_STREAM;
    snprintf(port, sizeof port, "%d", server_port);
    if (getaddrinfo(server, port, &hints, &list) != 0)
        return -1;
    for (item = list; item && fd < 0; item = item->ai_next) {
        fd = socket(item->ai_family, item->ai_socktype, item->ai_protocol);
        if (fd >= 0 && connect(fd, item->ai_addr, item->ai_addrlen) != 0) {
            close(fd);
            fd = -1;
        }
    }
    freeaddrinfo(list);
    return fd;
}

/* Sends "<head> <Base64 of data>". */
static int send_payload(const char *head, const unsigned char *data, int length)
{
    char *payload = base64_encode(data, length);
    char *line = malloc(strlen(head) + strlen(payload) + 2);
    sprintf(line, "%s %s", head, payload);
    int result = send_line(line);
    free(line);
    free(payload);
    return result;
}

int aether_init(const char *host, int port)
{
    snprintf(server, sizeof server, "%s", host);
    server_port = port;
    return 0;
}

int aether_destroy(int instance, int timeout)
{
    pthread_mutex_lock(&write_lock);
    int fd = sock;
    sock = -1;
    pthread_mutex_unlock(&write_lock);
    if (fd < 0)
        return 0;
    shutdown(fd, SHUT_RDWR);
    if (!pthread_equal(reader, pthread_self()))
        pthread_join(reader, NULL);
    close(fd);
    for (int connid = 0; connid < MAX_CONNECTIONS; connid++) {
        if (is_open(connid)) {
            set_open(connid, 0);
            connproc(0, 2, connid, 0, "", "");
        }
    }
    return 0;
}

int aether_initialize(const char *username, const char *password, const char *reserved, connproc_t conn,
                      presenceproc_t presence, messageproc_t message, verifyaccess_t verify, int *error)
{
    char line[1024];
    aether_destroy(0, 0);
    *error = 0;
    connproc = conn;
    presenceproc = presence;
    messageproc = message;
    verifyaccess = verify;
    int fd = connect_server();
    if (fd < 0)
        return -1;
    sock = fd;
    pthread_create(&reader, NULL, reader_thread, (void *)(long)fd);
    snprintf(line, sizeof line, "LOGIN %s %s agent", username, password);
    return send_line(line);
}

int aether_sendmessage(int instance, const char *jid, const char *data, int length)
{
    char *head = malloc(strlen(jid) + 5);
    sprintf(head, "MSG %s", jid);
    int result = send_payload(head, (const unsigned char *)data, length);
    free(head);
    return result;
}

int aether_connect(int instance, const char *jid, int *connid, int id, const char *name, int reserved1, int reserved2,
                   void *reserved3)
{
    char line[1024];
    *connid = id;
    set_open(id, 1);
    snprintf(line, sizeof line, "OPEN %s %d %s -", jid, id, name);
    return send_line(line);
}

int aether_send(int instance, int connid, const unsigned char *data, int length)
{
    char head[32];
    if (!is_open(connid))
        return -1;
    snprintf(head, sizeof head, "DATA %d", connid);
    return send_payload(head, data, length);
}

int aether_disconnect(int instance, int connid)
{
    char line[64];
    if (!is_open(connid))
        return 0;
    set_open(connid, 0);
    snprintf(line, sizeof line, "CLOSE %d", connid);
    return send_line(line);
}

int aether_registerrecvdata(int instance, int connid, recvproc_t proc)
{
    recvproc = proc;
    return 0;
}

int aether_setvncport(int port)
{
    vnc_port = port;
    return 0;
}

int aether_updatepresence(int instance, const char *status)
{
    char line[512];
    snprintf(line, sizeof line, "PRESENCE %s %d", status, vnc_port);
    return send_line(line);
}

int aether_checkconnectivity(void)
{
    int fd = connect_server();
    if (fd < 0)
        return -1;
    close(fd);
    return 0;
}

int aether_setdebugcallback(int instance, debugproc_t proc)
{
    debugproc = proc;
    return 0;
}

int aether_stopmemoryleakdetection(void)
{
    return 0;
}
