/*
 * Stand-in for the native libmbusslave library (the Modbus slave / server driver that the C#
 * wrapper in 002_ZenveTroModbusSlave loads by P/Invoke). It is not the real driver: it exports
 * the mbusSlave_* calls that the wrapper declares and does real Modbus framing on real sockets
 * (TCP, RTU over TCP, UDP) and serial lines (RTU, ASCII). Calls return 0 or the negative of a
 * BusProtocolErrors code. Framing, checksums and serial I/O come from mbcommon.c.
 */
#define _GNU_SOURCE
#include "mbcommon.h"

#include <netdb.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <poll.h>
#include <pthread.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>
#include <errno.h>

/* Passed to every table callback; mirrors the C# MasterInfo struct (sequential layout). */
typedef struct {
    int protocol;            /* RTU 0, ASCII 1, TCP 2, RTU_OVER_TCP 3, UDP 4 */
    int slaveAddr;
    const char *connection;  /* the master's IP address, or the serial port's name */
    int16_t transactionId;   /* MBAP id, 0 on serial lines */
} MasterInfo;

/* Table callbacks (cdecl). The array ones take int16_t* (registers), int32_t* (Enron) or
 * uint8_t* (one byte per bit, 0 or 1); they return 1 when done, 0 when refused. */
typedef int (*ArrayFn)(int startRef, void *arr, int refCnt, MasterInfo *mi);
typedef uint8_t (*ExcStatusFn)(MasterInfo *mi);
typedef void (*TimeOutFn)(void);
typedef int (*FileFn)(int refType, int fileNo, int startRef, int16_t *regArr, int refCnt, MasterInfo *mi);
typedef int (*SlaveIdFn)(uint8_t *buf, int maxBufSize, MasterInfo *mi);
typedef int (*RunFn)(MasterInfo *mi);
typedef int (*DevIdFn)(int objId, uint8_t *buf, int maxBufSize, MasterInfo *mi);
typedef int (*ConnectFn)(const char *ip);
typedef void (*IpFn)(const char *ip);

/* Array callbacks, in the order configureCallbacks takes them. */
enum { RD_HOLD, WR_HOLD, RD_INPUT, RD_COILS, WR_COILS, RD_DISC, RD_ENRON, WR_ENRON, N_ARRAY };
static const uint8_t ELEM_SIZE[N_ARRAY] = { 2, 2, 2, 0, 0, 0, 4, 4 }; /* 0: bits */

typedef struct {
    int used;
    ArrayFn arr[N_ARRAY];
    ExcStatusFn excStatus;
    TimeOutFn timeOut;
    FileFn file[2]; /* read, write */
    SlaveIdFn slaveId;
    RunFn run;
    DevIdFn devId;
} Table;

enum { K_TCP, K_RTU_TCP, K_UDP, K_RTU, K_ASCII };
static const int KIND_PROTOCOL[] = { 2, 3, 4, 0, 1 };
static const int KIND_FRAMING[] = { MB_FRAME_TCP, MB_FRAME_RTU, MB_FRAME_TCP, MB_FRAME_RTU, MB_FRAME_ASCII };
#define IS_SERIAL(k) ((k) >= K_RTU)
#define IS_STREAM(k) ((k) <= K_RTU_TCP)

#define MAX_CONN 32
#define READ_TIMEOUT_MS 1000 /* rest of a frame whose first byte is there */

typedef struct {
    int fd;
    char ip[INET6_ADDRSTRLEN];
    int64_t last;
} Conn;

typedef struct {
    pthread_mutex_t mu; /* recursive: callbacks may call back into the handle */
    int kind, started, gen;
    int fd; /* listener, UDP socket or serial line */
    uint16_t port;
    Conn conn[MAX_CONN];
    char *portName;
    int baud, frameTol, rs485, rtsDelay;
    int timeout, connTimeout, connOk;
    int64_t lastReq;
    int total, success, resetCounters;
    ConnectFn onConnect;
    IpFn onDisconnect, onPoll;
    Table table[256];
} Slave;

/* ---------- wire <-> callback arrays ---------- */

static void to_wire(int size, const void *a, uint8_t *w, int cnt)
{
    if (size == 0)
        memset(w, 0, (size_t)(cnt + 7) / 8);
    for (int i = 0; i < cnt; i++) {
        if (size == 0) {
            if (((const uint8_t *)a)[i])
                w[i / 8] |= (uint8_t)(1 << (i % 8));
            continue;
        }
        uint32_t v = size == 2 ? (uint16_t)((const int16_t *)a)[i] : (uint32_t)((const int32_t *)a)[i];
        for (int b = 0; b < size; b++)
            w[i * size + b] = (uint8_t)(v >> (8 * (size - 1 - b)));
    }
}

static void from_wire(int size, void *a, const uint8_t *w, int cnt)
{
    for (int i = 0; i < cnt; i++) {
        uint32_t v = 0;
        for (int b = 0; b < size; b++)
            v = v << 8 | w[i * size + b];
        if (size == 0)
            ((uint8_t *)a)[i] = (uint8_t)(w[i / 8] >> (i % 8) & 1);
        else if (size == 2)
            ((int16_t *)a)[i] = (int16_t)v;
        else
            ((int32_t *)a)[i] = (int32_t)v;
    }
}

static int wire_bytes(int size, int cnt)
{
    return size ? size * cnt : (cnt + 7) / 8;
}

/* Calls an array callback and packs its values into w: byte count, or -1 (no callback)
 * or -2 (refused) as exception codes. */
static int table_read(Table *t, int cb, int ref, int cnt, uint8_t *w, MasterInfo *mi)
{
    int32_t a[500];
    memset(a, 0, sizeof a);
    if (!t->arr[cb])
        return -1;
    if (!t->arr[cb](ref, a, cnt, mi))
        return -2;
    to_wire(ELEM_SIZE[cb], a, w, cnt);
    return wire_bytes(ELEM_SIZE[cb], cnt);
}

static int table_write(Table *t, int cb, int ref, int cnt, const uint8_t *w, MasterInfo *mi)
{
    int32_t a[500];
    if (!t->arr[cb])
        return -1;
    from_wire(ELEM_SIZE[cb], a, w, cnt);
    return t->arr[cb](ref, a, cnt, mi) ? 0 : -2;
}

/* ---------- dispatch ---------- */

/* Read and multiple-write function codes: callback, Enron callback, count limits. */
static const struct {
    uint8_t fc, cb, enronCb;
    uint16_t max, enronMax;
} ARRAY_FC[] = {
    { 0x01, RD_COILS, 0, 2000, 0 },     { 0x02, RD_DISC, 0, 2000, 0 },
    { 0x03, RD_HOLD, RD_ENRON, 125, 62 }, { 0x04, RD_INPUT, 0, 125, 0 },
    { 0x0F, WR_COILS, 0, 1968, 0 },     { 0x10, WR_HOLD, WR_ENRON, 123, 61 },
};

#define U16(p) ((int)((p)[0] << 8 | (p)[1]))

static int is_enron(int ref)
{
    return (ref >= 5001 && ref <= 5999) || (ref >= 7001 && ref <= 7999);
}

static int array_fc(Table *t, MasterInfo *mi, const uint8_t *q, int qn, uint8_t *r)
{
    for (size_t i = 0; i < sizeof ARRAY_FC / sizeof ARRAY_FC[0]; i++) {
        if (ARRAY_FC[i].fc != q[0])
            continue;
        int write = q[0] >= 0x0F;
        if (write ? qn < 6 || qn != 6 + q[5] : qn != 5)
            return 0;
        int ref = U16(q + 1) + 1, cnt = U16(q + 3), enron = ARRAY_FC[i].enronMax && is_enron(ref);
        int cb = enron ? ARRAY_FC[i].enronCb : ARRAY_FC[i].cb;
        int max = enron ? ARRAY_FC[i].enronMax : ARRAY_FC[i].max;
        if (cnt < 1 || cnt > max || (write && q[5] != wire_bytes(ELEM_SIZE[cb], cnt)))
            return -3;
        if (write) {
            int e = table_write(t, cb, ref, cnt, q + 6, mi);
            memcpy(r, q, 5);
            return e ? e : 5;
        }
        int n = table_read(t, cb, ref, cnt, r + 2, mi);
        r[1] = (uint8_t)n;
        return n < 0 ? n : n + 2;
    }
    return -1;
}

/* 0x14 / 0x15: sub-requests of reference type 6, each calling the table once. */
static int file_fc(Table *t, MasterInfo *mi, const uint8_t *q, int qn, uint8_t *r)
{
    int write = q[0] == 0x15, pos = 2;
    int16_t a[125];
    if (qn < 2 || qn != 2 + q[1])
        return 0;
    if (q[1] < 7 || q[1] > 0xF5 || (!write && q[1] % 7))
        return -3;
    if (!t->file[write])
        return -1;
    for (int i = 2; i < qn;) {
        if (i + 7 > qn)
            return -3;
        int file = U16(q + i + 1), rec = U16(q + i + 3), len = U16(q + i + 5);
        if (len < 1 || len > 125 || (write && i + 7 + 2 * len > qn) || (!write && pos + 2 + 2 * len > MB_MAX_PDU))
            return -3;
        if (q[i] != 6)
            return -2;
        if (write)
            from_wire(2, a, q + i + 7, len);
        if (!t->file[write](6, file, rec, a, len, mi))
            return -2;
        if (!write) {
            r[pos] = (uint8_t)(1 + 2 * len);
            r[pos + 1] = 6;
            to_wire(2, a, r + pos + 2, len);
            pos += 2 + 2 * len;
        }
        i += 7 + (write ? 2 * len : 0);
    }
    if (write) {
        memcpy(r, q, (size_t)qn);
        return qn;
    }
    r[1] = (uint8_t)(pos - 2);
    return pos;
}

/* 0x2B / 0x0E read device identification. */
static int devid_fc(Table *t, MasterInfo *mi, const uint8_t *q, int qn, uint8_t *r)
{
    static const int LAST[] = { 0, 2, 6, 0xFF, 0 };
    uint8_t buf[244];
    if (qn >= 2 && q[1] != 0x0E)
        return -1;
    if (qn != 4)
        return 0;
    int code = q[2], id = q[3], pos = 7, cnt = 0;
    if (code < 1 || code > 4)
        return -3;
    if (!t->devId)
        return -1;
    int last = code == 4 ? id : LAST[code];
    if (code < 3 && id > last)
        id = 0;
    memcpy(r, q, 3);
    r[3] = 0x83;
    r[4] = r[5] = 0;
    for (; id <= last; id++) {
        int n = t->devId(id, buf, (int)sizeof buf, mi);
        if (n <= 0)
            continue;
        if (n > (int)sizeof buf)
            n = (int)sizeof buf;
        if (pos + 2 + n > MB_MAX_PDU) {
            r[4] = 0xFF;
            r[5] = (uint8_t)id;
            break;
        }
        r[pos] = (uint8_t)id;
        r[pos + 1] = (uint8_t)n;
        memcpy(r + pos + 2, buf, (size_t)n);
        pos += 2 + n;
        cnt++;
    }
    r[6] = (uint8_t)cnt;
    return cnt ? pos : -2;
}

/* Answers one request PDU q (qn bytes) into r: reply length, 0 for no reply (malformed),
 * or -N for exception N. */
static int dispatch(Slave *s, Table *t, MasterInfo *mi, const uint8_t *q, int qn, uint8_t *r)
{
    int e, n;
    uint8_t one[2];
    r[0] = q[0];
    switch (q[0]) {
    case 0x05:
    case 0x06:
        if (qn != 5)
            return 0;
        if (q[0] == 0x05 && U16(q + 3) != 0xFF00 && U16(q + 3) != 0)
            return -3;
        one[0] = q[3] ? 1 : 0;
        e = table_write(t, q[0] == 0x05 ? WR_COILS : WR_HOLD, U16(q + 1) + 1, 1, q[0] == 0x05 ? one : q + 3, mi);
        memcpy(r, q, 5);
        return e ? e : 5;
    case 0x07:
        if (qn != 1)
            return 0;
        if (!t->excStatus)
            return -1;
        r[1] = t->excStatus(mi);
        return 2;
    case 0x08:
        if (qn < 3)
            return 0;
        if (U16(q + 1) > 1)
            return -1;
        if (U16(q + 1) == 1 && qn == 5 && U16(q + 3) == 0xFF00)
            s->resetCounters = 1;
        memcpy(r, q, (size_t)qn);
        return qn;
    case 0x11:
        if (qn != 1)
            return 0;
        if (!t->slaveId)
            return -1;
        n = t->slaveId(r + 2, MB_MAX_PDU - 3, mi);
        if (n <= 0)
            return -2;
        if (n > MB_MAX_PDU - 3)
            n = MB_MAX_PDU - 3;
        r[2 + n] = (t->run && t->run(mi)) ? 0xFF : 0x00;
        r[1] = (uint8_t)(n + 1);
        return n + 3;
    case 0x14:
    case 0x15:
        return file_fc(t, mi, q, qn, r);
    case 0x16:
        if (qn != 7)
            return 0;
        if ((e = table_read(t, RD_HOLD, U16(q + 1) + 1, 1, one, mi)) < 0)
            return e;
        n = (U16(one) & U16(q + 3)) | (U16(q + 5) & ~U16(q + 3));
        one[0] = (uint8_t)(n >> 8);
        one[1] = (uint8_t)n;
        if ((e = table_write(t, WR_HOLD, U16(q + 1) + 1, 1, one, mi)) < 0)
            return e;
        memcpy(r, q, 7);
        return 7;
    case 0x17:
        if (qn < 10 || qn != 10 + q[9])
            return 0;
        if (U16(q + 3) < 1 || U16(q + 3) > 125 || U16(q + 7) < 1 || U16(q + 7) > 121 || q[9] != 2 * U16(q + 7))
            return -3;
        if ((e = table_write(t, WR_HOLD, U16(q + 5) + 1, U16(q + 7), q + 10, mi)) < 0)
            return e;
        if ((n = table_read(t, RD_HOLD, U16(q + 1) + 1, U16(q + 3), r + 2, mi)) < 0)
            return n;
        r[1] = (uint8_t)n;
        return n + 2;
    case 0x2B:
        return devid_fc(t, mi, q, qn, r);
    default:
        return array_fc(t, mi, q, qn, r);
    }
}

/* Decodes one ADU from buf and builds the reply ADU into out. Returns the reply's length,
 * 0 for a request that gets no reply, -1 for a frame that is no request at all. */
static int serve_adu(Slave *s, uint8_t *buf, int len, const char *peer, uint8_t *out)
{
    int framing = KIND_FRAMING[s->kind];
    uint8_t unit, *pdu, r[MB_MAX_PDU];
    uint16_t tid;
    int pn;
    if (mb_decode_adu(framing, buf, len, &unit, &tid, &pdu, &pn) != 0 || pn < 1)
        return -1;
    s->total++;
    Table *t = &s->table[unit];
    if (!t->used)
        return 0;
    MasterInfo mi = { KIND_PROTOCOL[s->kind], unit, peer, (int16_t)tid };
    int rn = dispatch(s, t, &mi, pdu, pn, r);
    if (rn == 0 || !s->started)
        return 0;
    s->lastReq = mb_now_ms();
    s->connOk = 1;
    if (rn < 0) {
        r[0] = (uint8_t)(pdu[0] | 0x80);
        r[1] = (uint8_t)-rn;
        rn = 2;
    } else {
        s->success++;
    }
    if (s->resetCounters)
        s->total = s->success = s->resetCounters = 0;
    return mb_encode_adu(framing, out, tid, unit, r, rn);
}

/* ---------- server ---------- */

static void peer_text(const struct sockaddr *sa, socklen_t len, char *ip)
{
    if (getnameinfo(sa, len, ip, INET6_ADDRSTRLEN, NULL, 0, NI_NUMERICHOST) != 0)
        strcpy(ip, "?");
    if (strncmp(ip, "::ffff:", 7) == 0 && strchr(ip, '.'))
        memmove(ip, ip + 7, strlen(ip + 7) + 1);
}

static void drop_conn(Slave *s, Conn *c, int notify)
{
    close(c->fd);
    c->fd = -1;
    if (notify && s->onDisconnect)
        s->onDisconnect(c->ip);
}

static void stop_server(Slave *s)
{
    if (!s->started)
        return;
    for (int i = 0; i < MAX_CONN; i++)
        if (s->conn[i].fd >= 0)
            drop_conn(s, &s->conn[i], 0);
    close(s->fd);
    s->fd = -1;
    s->started = 0;
    s->gen++;
}

static void start_server(Slave *s, int fd)
{
    s->fd = fd;
    s->started = 1;
    s->gen++;
    s->connOk = 1;
    s->lastReq = mb_now_ms();
}

static int errno_code(int err)
{
    return err == EADDRINUSE ? -MB_PORT_ALREADY_BOUND : err == EACCES ? -MB_PORT_NO_ACCESS : -MB_OPEN_ERR;
}

/* Binds (and for TCP listens) on host:port; all interfaces (IPv6 dual-stack, else IPv4) when
 * host is empty. fd, or a negative code. */
static int open_listener(int udp, const char *host, uint16_t port)
{
    int any = host == NULL || *host == '\0', code = -MB_OPEN_ERR, one = 1, zero = 0;
    char ps[8];
    struct addrinfo hints, *res, *ai;
    snprintf(ps, sizeof ps, "%u", port);
    memset(&hints, 0, sizeof hints);
    hints.ai_flags = AI_PASSIVE;
    hints.ai_socktype = udp ? SOCK_DGRAM : SOCK_STREAM;
    for (int pass = 0; pass < (any ? 2 : 1); pass++) {
        hints.ai_family = any ? (pass ? AF_INET : AF_INET6) : AF_UNSPEC;
        if (getaddrinfo(any ? NULL : host, ps, &hints, &res) != 0)
            continue;
        for (ai = res; ai != NULL; ai = ai->ai_next) {
            int fd = socket(ai->ai_family, ai->ai_socktype | SOCK_CLOEXEC | SOCK_NONBLOCK, ai->ai_protocol);
            if (fd < 0)
                continue;
            if (!udp)
                setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
            if (ai->ai_family == AF_INET6)
                setsockopt(fd, IPPROTO_IPV6, IPV6_V6ONLY, &zero, sizeof zero);
            if (bind(fd, ai->ai_addr, ai->ai_addrlen) == 0 && (udp || listen(fd, 16) == 0)) {
                freeaddrinfo(res);
                return fd;
            }
            code = errno_code(errno);
            close(fd);
        }
        freeaddrinfo(res);
    }
    return code;
}

static void accept_conn(Slave *s)
{
    struct sockaddr_storage sa;
    socklen_t len = sizeof sa;
    char ip[INET6_ADDRSTRLEN];
    int one = 1, fd = accept4(s->fd, (struct sockaddr *)&sa, &len, SOCK_CLOEXEC);
    if (fd < 0)
        return;
    peer_text((struct sockaddr *)&sa, len, ip);
    if (s->onConnect && s->onConnect(ip) == 0) {
        close(fd);
        return;
    }
    for (int i = 0; i < MAX_CONN; i++) {
        if (s->conn[i].fd < 0) {
            setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
            s->conn[i].fd = fd;
            strcpy(s->conn[i].ip, ip);
            s->conn[i].last = mb_now_ms();
            return;
        }
    }
    close(fd);
}

static void notify_poll(Slave *s, const char *ip)
{
    if (!IS_SERIAL(s->kind) && s->onPoll)
        s->onPoll(ip);
}

/* Reads one request from a stream (TCP connection or serial line), answers it. 0, or -1 when
 * the stream is to be closed. */
static int serve_stream(Slave *s, int fd, const char *peer)
{
    uint8_t buf[MB_MAX_ADU], out[MB_MAX_ADU];
    int gap = s->frameTol ? s->frameTol : s->kind == K_RTU ? mb_serial_gap_ms(s->baud) : MB_TCP_RTU_GAP_MS;
    int gen = s->gen, n = mb_read_adu(fd, KIND_FRAMING[s->kind], buf, sizeof buf, READ_TIMEOUT_MS, gap);
    if (n < 0)
        return (n == -MB_INVALID_FRAME_ERROR && KIND_FRAMING[s->kind] != MB_FRAME_TCP) ? 0 : -1;
    if (n == 0 || (n = serve_adu(s, buf, n, peer, out)) < 0)
        return 0;
    notify_poll(s, peer);
    if (n == 0 || gen != s->gen)
        return 0;
    n = (IS_SERIAL(s->kind) && s->rs485) ? mb_write_rs485(fd, out, n, s->rtsDelay) : mb_write_all(fd, out, n);
    return n < 0 ? -1 : 0;
}

static void serve_udp(Slave *s)
{
    uint8_t buf[MB_MAX_ADU], out[MB_MAX_ADU];
    struct sockaddr_storage sa;
    socklen_t len = sizeof sa;
    char ip[INET6_ADDRSTRLEN];
    int gen = s->gen, n = (int)recvfrom(s->fd, buf, sizeof buf, MSG_DONTWAIT, (struct sockaddr *)&sa, &len);
    if (n <= 0)
        return;
    peer_text((struct sockaddr *)&sa, len, ip);
    if ((n = serve_adu(s, buf, n, ip, out)) < 0)
        return;
    notify_poll(s, ip);
    if (n > 0 && gen == s->gen)
        sendto(s->fd, out, (size_t)n, 0, (struct sockaddr *)&sa, len);
}

/* Connection timeouts and the master timeout. */
static void check_timeouts(Slave *s)
{
    int64_t now = mb_now_ms();
    for (int i = 0; i < MAX_CONN && s->connTimeout > 0; i++)
        if (s->conn[i].fd >= 0 && now - s->conn[i].last >= s->connTimeout)
            drop_conn(s, &s->conn[i], 1);
    if (s->timeout > 0 && s->connOk && now - s->lastReq >= s->timeout) {
        s->connOk = 0;
        for (int i = 0; i < 256; i++)
            if (s->table[i].used && s->table[i].timeOut)
                s->table[i].timeOut();
    }
}

/* ---------- exported calls ---------- */

/* Locks a handle; NULL stays NULL. */
static Slave *lock(void *h)
{
    if (h != NULL)
        pthread_mutex_lock(&((Slave *)h)->mu);
    return h;
}

static void unlock(Slave *s)
{
    pthread_mutex_unlock(&s->mu);
}

static void *create(int kind)
{
    Slave *s = calloc(1, sizeof *s);
    pthread_mutexattr_t a;
    if (s == NULL)
        return NULL;
    pthread_mutexattr_init(&a);
    pthread_mutexattr_settype(&a, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&s->mu, &a);
    pthread_mutexattr_destroy(&a);
    s->kind = kind;
    s->fd = -1;
    s->port = 502;
    for (int i = 0; i < MAX_CONN; i++)
        s->conn[i].fd = -1;
    return s;
}

MB_EXPORT void *mbusSlave_createTcpProtocol(void) { return create(K_TCP); }
MB_EXPORT void *mbusSlave_createRtuOverTcpProtocol(void) { return create(K_RTU_TCP); }
MB_EXPORT void *mbusSlave_createUdpProtocol(void) { return create(K_UDP); }
MB_EXPORT void *mbusSlave_createRtuProtocol(void) { return create(K_RTU); }
MB_EXPORT void *mbusSlave_createAsciiProtocol(void) { return create(K_ASCII); }

MB_EXPORT void mbusSlave_shutdownServer(void *h)
{
    Slave *s = lock(h);
    if (s == NULL)
        return;
    stop_server(s);
    unlock(s);
}

MB_EXPORT void mbusSlave_destroyProtocol(void *h)
{
    Slave *s = h;
    if (s == NULL)
        return;
    mbusSlave_shutdownServer(s);
    pthread_mutex_destroy(&s->mu);
    free(s->portName);
    free(s);
}

MB_EXPORT int mbusSlave_configureCallbacks(void *h, int slaveAddr, ArrayFn readHolding, ArrayFn writeHolding,
    ArrayFn readInput, ArrayFn readCoils, ArrayFn writeCoils, ArrayFn readInputDiscretes, ArrayFn readEnron,
    ArrayFn writeEnron, ExcStatusFn readExceptionStatus, TimeOutFn timeOutHandler, FileFn readFileRecord,
    FileFn writeFileRecord, SlaveIdFn reportSlaveId, RunFn reportRunIndicatorStatus, DevIdFn readDeviceIdentification)
{
    Table t = { 1, { readHolding, writeHolding, readInput, readCoils, writeCoils, readInputDiscretes, readEnron, writeEnron },
        readExceptionStatus, timeOutHandler, { readFileRecord, writeFileRecord }, reportSlaveId,
        reportRunIndicatorStatus, readDeviceIdentification };
    if (h == NULL || slaveAddr < 0 || slaveAddr > 255)
        return -MB_ILLEGAL_ARGUMENT_ERROR;
    Slave *s = lock(h);
    s->table[slaveAddr] = t;
    unlock(s);
    return 0;
}

MB_EXPORT void mbusSlave_configureTcpNotifications(void *h, ConnectFn connect, IpFn disconnect, IpFn poll)
{
    Slave *s = lock(h);
    if (s == NULL)
        return;
    s->onConnect = connect;
    s->onDisconnect = disconnect;
    s->onPoll = poll;
    unlock(s);
}

MB_EXPORT void mbusSlave_configureUdpNotifications(void *h, IpFn poll)
{
    mbusSlave_configureTcpNotifications(h, NULL, NULL, poll);
}

/* Opens the server's listener (serial 0) or serial line (serial 1): fd or a negative code. */
static int startup(void *h, int serial, const char *name, const int *line)
{
    Slave *s = lock(h);
    int r;
    if (s == NULL)
        return -MB_ILLEGAL_ARGUMENT_ERROR;
    if (IS_SERIAL(s->kind) != serial)
        r = -MB_ILLEGAL_ARGUMENT_ERROR;
    else if (s->started)
        r = -MB_PORT_ALREADY_OPEN;
    else if (!serial)
        r = open_listener(s->kind == K_UDP, name, s->port);
    else if ((r = mb_serial_open(name, line[0], line[1], line[2], line[3])) >= 0) {
        free(s->portName);
        s->portName = strdup(name);
        s->baud = line[0];
    }
    if (r >= 0)
        start_server(s, r);
    unlock(s);
    return r < 0 ? r : 0;
}

MB_EXPORT int mbusSlave_startupIpServer(void *h, const char *hostName)
{
    return startup(h, 0, hostName, NULL);
}

MB_EXPORT int mbusSlave_startupSerialServer(void *h, const char *portName, int baudRate, int dataBits,
    int stopBits, int parity)
{
    const int line[4] = { baudRate, dataBits, stopBits, parity };
    return startup(h, 1, portName, line);
}

/* One pass: waits up to 100 ms (not holding the lock), then accepts, answers requests and
 * checks the timeouts. */
MB_EXPORT int mbusSlave_serverLoop(void *h)
{
    struct pollfd pfd[1 + MAX_CONN];
    Conn *pc[1 + MAX_CONN];
    int n = 1;
    Slave *s = lock(h);
    if (s == NULL)
        return -MB_ILLEGAL_ARGUMENT_ERROR;
    if (!s->started) {
        unlock(s);
        return -MB_ILLEGAL_STATE_ERROR;
    }
    int gen = s->gen;
    pfd[0] = (struct pollfd){ s->fd, POLLIN, 0 };
    for (int i = 0; i < MAX_CONN; i++) {
        if (s->conn[i].fd >= 0) {
            pc[n] = &s->conn[i];
            pfd[n++] = (struct pollfd){ s->conn[i].fd, POLLIN, 0 };
        }
    }
    unlock(s);
    int ready = poll(pfd, (nfds_t)n, 100);
    lock(s);
    for (int i = 0; i < n && ready > 0 && gen == s->gen; i++) {
        if (!pfd[i].revents)
            continue;
        if (i > 0) {
            if (serve_stream(s, pc[i]->fd, pc[i]->ip) < 0 && gen == s->gen)
                drop_conn(s, pc[i], 1);
            else if (gen == s->gen)
                pc[i]->last = mb_now_ms();
        } else if (IS_STREAM(s->kind)) {
            accept_conn(s);
        } else if (s->kind == K_UDP) {
            serve_udp(s);
        } else {
            serve_stream(s, s->fd, s->portName);
        }
    }
    if (gen == s->gen)
        check_timeouts(s);
    unlock(s);
    return 0;
}

/* Reads or sets (v >= 0) an int field of the handle. */
static int field(void *h, size_t off, int set, int v)
{
    Slave *s = lock(h);
    int r = 0;
    if (s == NULL)
        return -MB_ILLEGAL_ARGUMENT_ERROR;
    int *f = (int *)((char *)s + off);
    if (!set)
        r = *f;
    else if (v < 0)
        r = -MB_ILLEGAL_ARGUMENT_ERROR;
    else
        *f = v;
    unlock(s);
    return r;
}
#define GET(h, f) field(h, offsetof(Slave, f), 0, 0)
#define SET(h, f, v) field(h, offsetof(Slave, f), 1, v)

MB_EXPORT int mbusSlave_isStarted(void *h) { return h ? GET(h, started) : 0; }
MB_EXPORT int mbusSlave_getConnectionStatus(void *h) { return h ? GET(h, started) && GET(h, connOk) : 0; }
MB_EXPORT int mbusSlave_setTimeout(void *h, int timeOut) { return SET(h, timeout, timeOut); }
MB_EXPORT int mbusSlave_getTimeout(void *h) { return GET(h, timeout); }
MB_EXPORT int mbusSlave_setConnectionTimeOut(void *h, int timeOut) { return SET(h, connTimeout, timeOut); }
MB_EXPORT int mbusSlave_getConnectionTimeOut(void *h) { return GET(h, connTimeout); }
MB_EXPORT int mbusSlave_setFrameTolerance(void *h, int ms) { return SET(h, frameTol, ms); }
MB_EXPORT int mbusSlave_getTotalCounter(void *h) { return GET(h, total); }
MB_EXPORT void mbusSlave_resetTotalCounter(void *h) { SET(h, total, 0); }
MB_EXPORT int mbusSlave_getSuccessCounter(void *h) { return GET(h, success); }
MB_EXPORT void mbusSlave_resetSuccessCounter(void *h) { SET(h, success, 0); }

MB_EXPORT int mbusSlave_enableRs485Mode(void *h, int rtsDelay)
{
    int r = SET(h, rtsDelay, rtsDelay);
    return r ? r : SET(h, rs485, 1);
}

MB_EXPORT int mbusSlave_setPort(void *h, uint16_t portNo)
{
    Slave *s = lock(h);
    int r = 0;
    if (s == NULL)
        return -MB_ILLEGAL_ARGUMENT_ERROR;
    if (s->started)
        r = -MB_ILLEGAL_STATE_ERROR;
    else
        s->port = portNo;
    unlock(s);
    return r;
}

MB_EXPORT uint16_t mbusSlave_getPort(void *h)
{
    Slave *s = lock(h);
    uint16_t r = 0;
    if (s == NULL)
        return 0;
    r = s->port;
    unlock(s);
    return r;
}

MB_EXPORT const char *mbusSlave_getErrorText(int errCode) { return mb_error_text(errCode); }

MB_EXPORT const char *mbusSlave_getPackageVersion(void) { return "libmbusslave stand-in 1.0"; }
