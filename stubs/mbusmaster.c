/*
 * Stand-in for the native libmbusmaster library: not the real driver, but a small Modbus master
 * written for what the C# wrapper in 001_ZenveTroModbusMaster calls. It does real Modbus framing
 * (MBAP, RTU, ASCII) on real sockets and serial lines, through the shared code in mbcommon.c.
 * Calls return 0 or a positive BusProtocolErrors code.
 */
#define _GNU_SOURCE
#include "mbcommon.h"

#include <errno.h>
#include <limits.h>
#include <stddef.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <termios.h>
#include <unistd.h>

#define ILLEGAL MB_ILLEGAL_ARGUMENT_ERROR
#define FR_RAW (-1) /* ADAM ASCII command: no Modbus framing */

/* Protocol kinds; the serial ones come last. */
enum { K_TCP, K_UDP, K_RTU_TCP, K_ASCII_TCP, K_ELAM_TCP, K_RTU, K_ASCII, K_ELAM };
static const int FRAMING[] = { MB_FRAME_TCP, MB_FRAME_TCP, MB_FRAME_RTU, MB_FRAME_ASCII,
                               MB_FRAME_RTU, MB_FRAME_RTU, MB_FRAME_ASCII, MB_FRAME_RTU };
#define SERIAL(m) ((m)->kind >= K_RTU)

/* Number-format settings, global and per slave address. */
enum { OPT_ZERO, OPT_ENRON, OPT_BEINT, OPT_SWAPF, OPT_N };

typedef struct {
    int kind, fd, baud;
    char host[256];
    uint16_t port, tid;
    int timeout, retryCnt, pollDelay, closingTimeout, totalCnt, successCnt, rs485, rtsDelay;
    int64_t lastUse;
    uint8_t glob[OPT_N], slaveSet[256][OPT_N], slaveVal[256][OPT_N];
} Master;

/* The wrapper's _FileSubRequest and _DeviceIdObjectList. */
typedef struct {
    int refType, fileNo, recordNo;
    int16_t *recordArr;
    int recordCnt;
} FileSubReq;

typedef struct {
    int cnt;
    char buf[369];
    int moreFollows, nextObjId;
    unsigned index;
} DevIdList;

/* Value types of the block transfers: registers a value and the setting that swaps their order. */
enum { V_BIT, V_REG, V_INT, V_FLT, V_I64, V_F64, V_MOD };
static const struct { uint8_t words, size, swapOpt; } VT[] = {
    [V_BIT] = { 0, 4, OPT_BEINT }, [V_REG] = { 1, 2, OPT_BEINT }, [V_INT] = { 2, 4, OPT_BEINT },
    [V_FLT] = { 2, 4, OPT_SWAPF }, [V_I64] = { 4, 8, OPT_BEINT }, [V_F64] = { 4, 8, OPT_SWAPF },
    [V_MOD] = { 2, 4, OPT_BEINT },
};

static void put16(uint8_t *p, int v)
{
    p[0] = (uint8_t)(v >> 8);
    p[1] = (uint8_t)v;
}

static int opt(const Master *m, int unit, int o)
{
    return m->slaveSet[unit][o] ? m->slaveVal[unit][o] : m->glob[o];
}

static int bad(const Master *m, int unit)
{
    return m == NULL || unit < 0 || unit > 255;
}

/* Wire address of a reference for this slave, or -1 when the arguments don't allow one. */
static int wire(const Master *m, int unit, int ref)
{
    if (bad(m, unit))
        return -1;
    int a = opt(m, unit, OPT_ZERO) ? ref : ref - 1;
    return a < 0 || a > 0xFFFF ? -1 : a;
}

static void close_link(Master *m)
{
    if (m->fd >= 0)
        close(m->fd);
    m->fd = -1;
}

static int open_ip(Master *m)
{
    int fd = m->kind == K_UDP ? mb_udp_connect(m->host, m->port) : mb_tcp_connect(m->host, m->port, m->timeout);
    if (fd < 0)
        return -fd;
    m->fd = fd;
    m->lastUse = mb_now_ms();
    return 0;
}

static int fin(Master *m, int rc)
{
    if (rc == 0)
        m->successCnt++;
    return rc;
}

/* Starts a transaction: needs an open link, counts it, reopens a TCP link idle for longer than
 * the closing timeout, waits the poll delay. */
static int begin(Master *m)
{
    if (m->fd < 0)
        return MB_ILLEGAL_STATE_ERROR;
    m->totalCnt++;
    if (!SERIAL(m) && m->kind != K_UDP && m->closingTimeout > 0
        && mb_now_ms() - m->lastUse > m->closingTimeout) {
        close_link(m);
        int rc = open_ip(m);
        if (rc)
            return rc;
    }
    mb_sleep_ms(m->pollDelay);
    return 0;
}

/* One try: drops stale input, sends out, reads one reply into in (UDP: one datagram; FR_RAW:
 * up to CR). Byte count, or a negative code (-MB_REPLY_TIMEOUT_ERROR when nothing came). */
static int io(Master *m, int fr, const uint8_t *out, int n, uint8_t *in, int max)
{
    uint8_t junk[256];
    int r;
    if (SERIAL(m))
        tcflush(m->fd, TCIFLUSH);
    else
        while (recv(m->fd, junk, sizeof junk, MSG_DONTWAIT) > 0)
            ;
    r = SERIAL(m) && m->rs485 ? mb_write_rs485(m->fd, out, n, m->rtsDelay) : mb_write_all(m->fd, out, n);
    if (r == 0 && m->kind == K_UDP) {
        r = mb_wait(m->fd, m->timeout) < 0 ? -MB_IO_ERROR : (int)recv(m->fd, in, (size_t)max, MSG_DONTWAIT);
        if (r == -1)
            r = errno == ECONNREFUSED || errno == EAGAIN ? 0 : -MB_IO_ERROR;
    } else if (r == 0 && fr == FR_RAW) {
        for (n = 0; r >= 0 && n < max && (n == 0 || in[n - 1] != '\r'); n++)
            r = mb_wait(m->fd, m->timeout) <= 0 ? -MB_REPLY_TIMEOUT_ERROR
                : read(m->fd, in + n, 1) == 1 ? 0 : -MB_CONNECTION_WAS_CLOSED;
        r = r < 0 ? r : n;
    } else if (r == 0) {
        r = mb_read_adu(m->fd, fr, in, max, m->timeout, SERIAL(m) ? mb_serial_gap_ms(m->baud) : MB_TCP_RTU_GAP_MS);
    }
    m->lastUse = mb_now_ms();
    if (r == -MB_CONNECTION_WAS_CLOSED)
        close_link(m);
    return r == 0 ? -MB_REPLY_TIMEOUT_ERROR : r;
}

/* One Modbus transaction: sends the request PDU req to unit (with retries) and returns the
 * reply PDU in rep (function code first), its length in *rl. The reply must repeat the first
 * echo bytes of the request and, when len > 0, be len bytes long. Counts the transaction in the
 * total; the caller ends with fin() once it has checked the data. */
static int xfer(Master *m, int unit, const uint8_t *req, int n, uint8_t *rep, int *rl, int echo, int len)
{
    uint8_t out[MB_MAX_ADU], in[MB_MAX_ADU], *pdu = NULL, u = 0;
    uint16_t tid;
    int fr = FRAMING[m->kind], rc = begin(m), pl = 0, k;
    for (int t = 0; rc == 0 && t <= m->retryCnt; t++) {
        k = mb_encode_adu(fr, out, ++m->tid, (uint8_t)unit, req, n);
        k = io(m, fr, out, k, in, sizeof in);
        rc = k < 0 ? -k : mb_decode_adu(fr, in, k, &u, &tid, &pdu, &pl);
        if (rc == 0 && fr == MB_FRAME_TCP && tid != m->tid)
            rc = MB_INVALID_MBAP_ID;
        if (rc != MB_REPLY_TIMEOUT_ERROR && rc != MB_CHECKSUM_ERROR && rc != MB_INVALID_FRAME_ERROR
            && rc != MB_INVALID_MBAP_ID)
            break;
        if (t < m->retryCnt)
            rc = 0;
    }
    if (rc)
        return rc;
    if (u == unit && pl >= 2 && pdu[0] == (req[0] | 0x80))
        return MB_MBUS_EXCEPTION_RESPONSE + pdu[1];
    if (u != unit || pdu[0] != req[0] || (len && pl != len) || pl < echo || memcmp(pdu, req, (size_t)echo))
        return MB_INVALID_REPLY_ERROR;
    memcpy(rep, pdu, (size_t)pl);
    *rl = pl;
    return 0;
}

/* A request whose reply is its exact echo. */
static int echoed(Master *m, int unit, const uint8_t *req, int n)
{
    uint8_t rep[MB_MAX_PDU];
    int rl;
    return fin(m, xfer(m, unit, req, n, rep, &rl, n, n));
}

/* Raw bits of element i (Mod10000: high word, low word). */
static uint64_t get_raw(const void *arr, int i, int vt)
{
    const char *p = (const char *)arr + (size_t)i * VT[vt].size;
    uint16_t s;
    uint32_t l;
    uint64_t q;
    if (vt == V_MOD) {
        memcpy(&l, p, 4);
        return (uint64_t)(uint16_t)((int32_t)l / 10000) << 16 | (uint16_t)((int32_t)l % 10000);
    }
    memcpy(VT[vt].size == 2 ? (void *)&s : VT[vt].size == 4 ? (void *)&l : (void *)&q, p, VT[vt].size);
    return VT[vt].size == 2 ? s : VT[vt].size == 4 ? l : q;
}

static void set_raw(void *arr, int i, int vt, uint64_t raw)
{
    char *p = (char *)arr + (size_t)i * VT[vt].size;
    uint16_t s = (uint16_t)raw;
    uint32_t l = vt == V_MOD ? (uint32_t)((raw >> 16 & 0xFFFF) * 10000 + (raw & 0xFFFF)) : (uint32_t)raw;
    memcpy(p, VT[vt].size == 2 ? (void *)&s : VT[vt].size == 4 ? (void *)&l : (void *)&raw, VT[vt].size);
}

/* Packs cnt values into wire bytes d (toWire) or unpacks them; words registers a value,
 * least significant word first unless swap. Bits: one int 0/1 each, LSB first. */
static void convert(uint8_t *d, void *arr, int cnt, int vt, int words, int swap, int toWire)
{
    if (vt == V_BIT && toWire)
        memset(d, 0, (size_t)(cnt + 7) / 8);
    for (int i = 0; i < cnt; i++) {
        if (vt == V_BIT) {
            if (toWire && ((int *)arr)[i])
                d[i / 8] |= (uint8_t)(1 << i % 8);
            if (!toWire)
                ((int *)arr)[i] = d[i / 8] >> i % 8 & 1;
            continue;
        }
        uint64_t raw = toWire ? get_raw(arr, i, vt) : 0;
        for (int w = 0; w < words; w++) {
            uint8_t *p = d + 2 * (i * words + (swap ? words - 1 - w : w));
            if (toWire)
                put16(p, (int)(raw >> 16 * w & 0xFFFF));
            else
                raw |= (uint64_t)(p[0] << 8 | p[1]) << 16 * w;
        }
        if (!toWire)
            set_raw(arr, i, vt, raw);
    }
}

/* Checks a read reply's byte count and unpacks its data into arr. */
static int take(int rc, const uint8_t *rep, int nb, void *arr, int cnt, int vt, int words, int swap)
{
    if (rc == 0 && rep[1] != nb)
        rc = MB_INVALID_REPLY_ERROR;
    if (rc == 0)
        convert((uint8_t *)rep + 2, arr, cnt, vt, words, swap, 0);
    return rc;
}

/* Reads (fc 1-4) or writes (fc 15, 16) cnt values of one type from startRef on. */
static int block(Master *m, int unit, int fc, int ref, void *arr, int cnt, int vt)
{
    uint8_t req[MB_MAX_PDU], rep[MB_MAX_PDU];
    int wr = fc > 4, a = wire(m, unit, ref), rl = 0, rc;
    if (a < 0 || arr == NULL || cnt < 1 || cnt > 2000)
        return ILLEGAL;
    int enron = (vt == V_INT || vt == V_FLT) && opt(m, unit, OPT_ENRON);
    int words = enron ? 2 : VT[vt].words, swap = enron || opt(m, unit, VT[vt].swapOpt);
    int nb = vt == V_BIT ? (cnt + 7) / 8 : cnt * words * 2;
    if (nb > (wr ? 246 : 250))
        return ILLEGAL;
    req[0] = (uint8_t)fc;
    put16(req + 1, a);
    put16(req + 3, vt == V_BIT || enron ? cnt : cnt * words);
    req[5] = (uint8_t)nb;
    if (wr)
        convert(req + 6, arr, cnt, vt, words, swap, 1);
    rc = xfer(m, unit, req, wr ? 6 + nb : 5, rep, &rl, wr ? 5 : 0, wr ? 5 : 2 + nb);
    return fin(m, wr ? rc : take(rc, rep, nb, arr, cnt, vt, words, swap));
}

/* fc 5, 6, 0x16: reference and one or two values, echoed. */
static int single(Master *m, int unit, int fc, int ref, int v1, int v2, int nv)
{
    uint8_t req[7];
    int a = wire(m, unit, ref);
    if (a < 0)
        return ILLEGAL;
    req[0] = (uint8_t)fc;
    put16(req + 1, a);
    put16(req + 3, v1);
    put16(req + 5, v2);
    return echoed(m, unit, req, 3 + 2 * nv);
}

/* fc 0x14 / 0x15 with cnt sub-requests. */
static int file_record(Master *m, int unit, int fc, FileSubReq *s, int cnt)
{
    uint8_t req[MB_MAX_PDU], rep[MB_MAX_PDU];
    int wr = fc == 0x15, n = 2, replen = 2, rl = 0, rc, i, p, k;
    if (bad(m, unit) || s == NULL || cnt < 1)
        return ILLEGAL;
    for (i = 0; i < cnt; i++) {
        k = s[i].recordCnt;
        if (k < 1 || k > 124 || s[i].recordArr == NULL || n + 7 + wr * 2 * k > MB_MAX_PDU)
            return ILLEGAL;
        req[n] = (uint8_t)s[i].refType;
        put16(req + n + 1, s[i].fileNo);
        put16(req + n + 3, s[i].recordNo);
        put16(req + n + 5, k);
        n += 7;
        if (wr)
            convert(req + n, s[i].recordArr, k, V_REG, 1, 0, 1);
        n += wr * 2 * k;
        replen += 2 + 2 * k;
    }
    if (!wr && replen > MB_MAX_PDU)
        return ILLEGAL;
    req[0] = (uint8_t)fc;
    req[1] = (uint8_t)(n - 2);
    if (wr)
        return echoed(m, unit, req, n);
    rc = xfer(m, unit, req, n, rep, &rl, 0, replen);
    for (i = 0, p = 2; rc == 0 && i < cnt; p += 2 + 2 * s[i].recordCnt, i++) {
        if (rep[1] != rl - 2 || rep[p] != 1 + 2 * s[i].recordCnt)
            rc = MB_INVALID_REPLY_ERROR;
        else
            convert(rep + p + 2, s[i].recordArr, s[i].recordCnt, V_REG, 1, 0, 0);
    }
    return fin(m, rc);
}

static Master *create(int kind)
{
    Master *m = calloc(1, sizeof *m);
    if (m) {
        m->kind = kind;
        m->fd = -1;
        m->port = 502;
        m->timeout = 1000;
    }
    return m;
}

static int set_int(Master *m, size_t off, int v, int lo, int hi)
{
    if (m == NULL || v < lo || v > hi)
        return ILLEGAL;
    *(int *)((char *)m + off) = v;
    return 0;
}

static int config_slave(Master *m, int unit, int o, int v)
{
    if (bad(m, unit))
        return ILLEGAL;
    m->slaveSet[unit][o] = 1;
    m->slaveVal[unit][o] = (uint8_t)v;
    return 0;
}

/* ---- exported functions ---- */

#define CREATE(name, kind) \
    MB_EXPORT Master *mbusMaster_create##name##Protocol(void) { return create(kind); }
CREATE(Tcp, K_TCP) CREATE(Udp, K_UDP) CREATE(RtuOverTcp, K_RTU_TCP) CREATE(AsciiOverTcp, K_ASCII_TCP)
CREATE(ElamOverTcp, K_ELAM_TCP) CREATE(Rtu, K_RTU) CREATE(Ascii, K_ASCII) CREATE(Elam, K_ELAM)

MB_EXPORT int mbusMaster_openIpProtocol(Master *m, const char *hostName)
{
    if (m == NULL || SERIAL(m) || hostName == NULL || strlen(hostName) >= sizeof m->host)
        return ILLEGAL;
    close_link(m);
    strcpy(m->host, hostName);
    return open_ip(m);
}

MB_EXPORT int mbusMaster_openSerialProtocol(Master *m, const char *portName, int baudRate, int dataBits,
                                            int stopBits, int parity)
{
    if (m == NULL || !SERIAL(m))
        return ILLEGAL;
    close_link(m);
    int fd = mb_serial_open(portName, baudRate, dataBits, stopBits, parity);
    if (fd < 0)
        return -fd;
    m->fd = fd;
    m->baud = baudRate;
    return 0;
}

MB_EXPORT int mbusMaster_isOpen(Master *m)
{
    return m != NULL && m->fd >= 0;
}

MB_EXPORT void mbusMaster_closeProtocol(Master *m)
{
    if (m)
        close_link(m);
}

MB_EXPORT void mbusMaster_destroyProtocol(Master *m)
{
    if (m)
        close_link(m);
    free(m);
}

#define BLOCK(name, fc, vt, T) \
    MB_EXPORT int mbusMaster_##name(Master *m, int slaveAddr, int startRef, T *arr, int refCnt) \
    { return block(m, slaveAddr, fc, startRef, arr, refCnt, vt); }
/* fc 3 (holding), 4 (input) and 16 (write) for one value type */
#define BLOCKS(rd, in, wr, vt, T) BLOCK(rd, 3, vt, T) BLOCK(in, 4, vt, T) BLOCK(wr, 16, vt, T)
BLOCK(readCoils, 1, V_BIT, int) BLOCK(readInputDiscretes, 2, V_BIT, int) BLOCK(forceMultipleCoils, 15, V_BIT, int)
BLOCKS(readMultipleRegisters, readInputRegisters, writeMultipleRegisters, V_REG, int16_t)
BLOCKS(readMultipleLongInts, readInputLongInts, writeMultipleLongInts, V_INT, int32_t)
BLOCKS(readMultipleFloats, readInputFloats, writeMultipleFloats, V_FLT, float)
BLOCKS(readHoldingRegistersI64, readInputRegistersI64, writeMultipleRegistersI64, V_I64, int64_t)
BLOCKS(readHoldingRegistersF64, readInputRegistersF64, writeMultipleRegistersF64, V_F64, double)
BLOCKS(readMultipleMod10000, readInputMod10000, writeMultipleMod10000, V_MOD, int)

MB_EXPORT int mbusMaster_writeCoil(Master *m, int slaveAddr, int bitAddr, int bitVal)
{
    return single(m, slaveAddr, 5, bitAddr, bitVal ? 0xFF00 : 0, 0, 1);
}

MB_EXPORT int mbusMaster_writeSingleRegister(Master *m, int slaveAddr, int regAddr, int16_t regVal)
{
    return single(m, slaveAddr, 6, regAddr, (uint16_t)regVal, 0, 1);
}

MB_EXPORT int mbusMaster_maskWriteRegister(Master *m, int slaveAddr, int regAddr, int16_t andMask, int16_t orMask)
{
    return single(m, slaveAddr, 0x16, regAddr, (uint16_t)andMask, (uint16_t)orMask, 2);
}

MB_EXPORT int mbusMaster_readWriteRegisters(Master *m, int slaveAddr, int readRef, int16_t *readArr, int readCnt,
                                            int writeRef, int16_t *writeArr, int writeCnt)
{
    uint8_t req[MB_MAX_PDU], rep[MB_MAX_PDU];
    int ra = wire(m, slaveAddr, readRef), wa = wire(m, slaveAddr, writeRef), rl = 0, rc;
    if (ra < 0 || wa < 0 || readArr == NULL || writeArr == NULL || readCnt < 1 || readCnt > 125 || writeCnt < 1
        || writeCnt > 121)
        return ILLEGAL;
    req[0] = 0x17;
    put16(req + 1, ra);
    put16(req + 3, readCnt);
    put16(req + 5, wa);
    put16(req + 7, writeCnt);
    req[9] = (uint8_t)(2 * writeCnt);
    convert(req + 10, writeArr, writeCnt, V_REG, 1, 0, 1);
    rc = xfer(m, slaveAddr, req, 10 + 2 * writeCnt, rep, &rl, 0, 2 + 2 * readCnt);
    return fin(m, take(rc, rep, 2 * readCnt, readArr, readCnt, V_REG, 1, 0));
}

MB_EXPORT int mbusMaster_readFileRecord(Master *m, int slaveAddr, FileSubReq *subReqArr, int subReqCnt)
{
    return file_record(m, slaveAddr, 0x14, subReqArr, subReqCnt);
}

MB_EXPORT int mbusMaster_writeFileRecord(Master *m, int slaveAddr, FileSubReq *subReqArr, int subReqCnt)
{
    return file_record(m, slaveAddr, 0x15, subReqArr, subReqCnt);
}

MB_EXPORT int mbusMaster_readExceptionStatus(Master *m, int slaveAddr, uint8_t *statusByte)
{
    uint8_t req[1] = { 7 }, rep[MB_MAX_PDU];
    int rl = 0, rc;
    if (bad(m, slaveAddr) || statusByte == NULL)
        return ILLEGAL;
    rc = xfer(m, slaveAddr, req, 1, rep, &rl, 0, 2);
    if (rc == 0)
        *statusByte = rep[1];
    return fin(m, rc);
}

MB_EXPORT int mbusMaster_returnQueryData(Master *m, int slaveAddr, const uint8_t *queryArr, uint8_t *echoArr, int len)
{
    uint8_t req[MB_MAX_PDU] = { 8, 0, 0 }, rep[MB_MAX_PDU];
    int rl = 0, rc;
    if (bad(m, slaveAddr) || len < 0 || len > MB_MAX_PDU - 3 || (len && (queryArr == NULL || echoArr == NULL)))
        return ILLEGAL;
    if (len)
        memcpy(req + 3, queryArr, (size_t)len);
    rc = xfer(m, slaveAddr, req, 3 + len, rep, &rl, 3, 3 + len);
    if (rc == 0 && len) {
        memcpy(echoArr, rep + 3, (size_t)len);
        if (memcmp(echoArr, queryArr, (size_t)len))
            rc = MB_INVALID_REPLY_ERROR;
    }
    return fin(m, rc);
}

MB_EXPORT int mbusMaster_restartCommunicationsOption(Master *m, int slaveAddr, int clearEventLog)
{
    uint8_t req[5] = { 8, 0, 1, clearEventLog ? 0xFF : 0, 0 };
    return bad(m, slaveAddr) ? ILLEGAL : echoed(m, slaveAddr, req, 5);
}

MB_EXPORT int mbusMaster_readDeviceIdentification(Master *m, int slaveAddr, int accessType, int objId, DevIdList *list)
{
    uint8_t req[4] = { 0x2B, 0x0E, (uint8_t)accessType, (uint8_t)objId }, rep[MB_MAX_PDU];
    int rl = 0, rc, i, p, o;
    if (list)
        memset(list, 0, sizeof *list);
    if (bad(m, slaveAddr) || list == NULL || accessType < 1 || accessType > 4 || objId < 0 || objId > 255)
        return ILLEGAL;
    rc = xfer(m, slaveAddr, req, 4, rep, &rl, 2, 0);
    if (rc == 0 && rl < 7)
        rc = MB_INVALID_REPLY_ERROR;
    /* objects: id, length, data; packed as id, length, data, 0 (fits: 246 reply bytes + 123 zeros) */
    for (i = 0, p = 7, o = 0; rc == 0 && i < rep[6]; i++) {
        if (p + 2 > rl || p + 2 + rep[p + 1] > rl) {
            rc = MB_INVALID_REPLY_ERROR;
            break;
        }
        memcpy(list->buf + o, rep + p, (size_t)(2 + rep[p + 1]));
        o += 3 + rep[p + 1];
        p += 2 + rep[p + 1];
    }
    if (rc == 0) {
        list->cnt = rep[6];
        list->moreFollows = rep[4] == 0xFF;
        list->nextObjId = rep[5];
    } else {
        memset(list, 0, sizeof *list);
    }
    return fin(m, rc);
}

MB_EXPORT int mbusMaster_customFunction(Master *m, int slaveAddr, int functionCode, const uint8_t *requestData,
                                        int requestLen, uint8_t *responseData, int *responseLen)
{
    uint8_t req[MB_MAX_PDU], rep[MB_MAX_PDU];
    int cap = responseLen ? *responseLen : 0, rl = 0, rc;
    if (responseLen)
        *responseLen = 0;
    if (bad(m, slaveAddr) || responseLen == NULL || cap < 0 || (cap && responseData == NULL) || functionCode < 1
        || functionCode > 127 || requestLen < 0 || requestLen > MB_MAX_PDU - 1 || (requestLen && requestData == NULL))
        return ILLEGAL;
    req[0] = (uint8_t)functionCode;
    if (requestLen)
        memcpy(req + 1, requestData, (size_t)requestLen);
    rc = xfer(m, slaveAddr, req, 1 + requestLen, rep, &rl, 0, 0);
    if (rc == 0) {
        int n = rl - 1 > cap ? cap : rl - 1;
        if (n)
            memcpy(responseData, rep + 1, (size_t)n);
        *responseLen = n;
        rc = n < rl - 1 ? MB_INSUFFICIENT_BUFFER : 0;
    }
    return fin(m, rc);
}

MB_EXPORT int mbusMaster_adamSendReceiveAsciiCmd(Master *m, const char *command, char *responseSz)
{
    uint8_t in[255];
    int rc, n;
    if (m == NULL || (m->kind != K_TCP && m->kind != K_UDP) || command == NULL || responseSz == NULL)
        return ILLEGAL;
    if ((rc = begin(m)) != 0)
        return rc;
    n = io(m, FR_RAW, (const uint8_t *)command, (int)strlen(command), in, sizeof in);
    if (n < 0)
        return -n;
    uint8_t *cr = memchr(in, '\r', (size_t)n);
    n = cr ? (int)(cr - in) + 1 : n;
    memcpy(responseSz, in, (size_t)n);
    responseSz[n] = 0;
    return fin(m, 0);
}

#define SETTING(name, field, lo, hi) \
    MB_EXPORT int mbusMaster_set##name(Master *m, int v) { return set_int(m, offsetof(Master, field), v, lo, hi); } \
    MB_EXPORT int mbusMaster_get##name(Master *m) { return m ? m->field : 0; }
SETTING(Timeout, timeout, 1, 100000)
SETTING(PollDelay, pollDelay, 0, INT_MAX)
SETTING(RetryCnt, retryCnt, 0, 10)

MB_EXPORT int mbusMaster_setClosingTimeout(Master *m, int msTime)
{
    return set_int(m, offsetof(Master, closingTimeout), msTime, 0, INT_MAX);
}

MB_EXPORT int mbusMaster_enableRs485Mode(Master *m, int rtsDelay)
{
    int rc = set_int(m, offsetof(Master, rtsDelay), rtsDelay, 0, INT_MAX);
    if (rc == 0)
        m->rs485 = 1;
    return rc;
}

MB_EXPORT int mbusMaster_setPort(Master *m, int16_t portNo)
{
    if (m == NULL)
        return ILLEGAL;
    m->port = (uint16_t)portNo;
    return 0;
}

MB_EXPORT int16_t mbusMaster_getPort(Master *m)
{
    return m ? (int16_t)m->port : 0;
}

#define COUNTER(name, field) \
    MB_EXPORT int mbusMaster_get##name##Counter(Master *m) { return m ? m->field : 0; } \
    MB_EXPORT void mbusMaster_reset##name##Counter(Master *m) { if (m) m->field = 0; }
COUNTER(Total, totalCnt)
COUNTER(Success, successCnt)

/* configureX sets the global setting, configSlaveX the override for one slave address. */
#define CONFIG(name, o, v) \
    MB_EXPORT void mbusMaster_configure##name(Master *m) { if (m) m->glob[o] = v; } \
    MB_EXPORT int mbusMaster_configSlave##name(Master *m, int slaveAddr) { return config_slave(m, slaveAddr, o, v); }
CONFIG(Standard32BitMode, OPT_ENRON, 0)
CONFIG(Enron32BitMode, OPT_ENRON, 1)
CONFIG(CountFromOne, OPT_ZERO, 0)
CONFIG(CountFromZero, OPT_ZERO, 1)
CONFIG(LittleEndianInts, OPT_BEINT, 0)
CONFIG(BigEndianInts, OPT_BEINT, 1)
CONFIG(IeeeFloats, OPT_SWAPF, 0)
CONFIG(SwappedFloats, OPT_SWAPF, 1)

MB_EXPORT const char *mbusMaster_getErrorText(int errCode)
{
    return mb_error_text(errCode);
}

MB_EXPORT const char *mbusMaster_getPackageVersion(void)
{
    return "libmbusmaster stand-in 1.0";
}
