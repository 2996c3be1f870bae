/*
 * Stand-in code shared by the two native stand-ins (libmbusmaster and libmbusslave):
 * Modbus framing, socket and serial I/O, error texts. See mbcommon.h.
 */
#define _GNU_SOURCE
#include "mbcommon.h"

#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <poll.h>
#include <stdio.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

const char *mb_error_text(int code)
{
    if (code < 0)
        code = -code;
    switch (code) {
    case MB_SUCCESS: return "Operation was successful";
    case MB_ILLEGAL_ARGUMENT_ERROR: return "Illegal argument error";
    case MB_ILLEGAL_STATE_ERROR: return "Illegal state error";
    case MB_EVALUATION_EXPIRED: return "Evaluation expired";
    case MB_NO_DATA_TABLE_ERROR: return "No data table configured";
    case MB_ILLEGAL_SLAVE_ADDRESS: return "Slave address 0 illegal for serial protocols";
    case MB_INSUFFICIENT_BUFFER: return "Insufficient buffer";
    case MB_IO_ERROR_CLASS: return "I/O error class";
    case MB_IO_ERROR: return "I/O error";
    case MB_OPEN_ERR: return "Port or socket open error";
    case MB_PORT_ALREADY_OPEN: return "Port or socket already open";
    case MB_TCPIP_CONNECT_ERR: return "TCP/IP connection error";
    case MB_CONNECTION_WAS_CLOSED: return "Remote peer closed TCP/IP connection";
    case MB_SOCKET_LIB_ERROR: return "Socket library error";
    case MB_PORT_ALREADY_BOUND: return "TCP port already bound";
    case MB_LISTEN_FAILED: return "Listen failed";
    case MB_FILEDES_EXCEEDED: return "File descriptors exceeded";
    case MB_PORT_NO_ACCESS: return "No permission to access serial port or TCP port";
    case MB_PORT_NOT_AVAIL: return "TCP port not available";
    case MB_LINE_BUSY_ERROR: return "Serial line busy";
    case MB_BUS_PROTOCOL_ERROR_CLASS: return "Fieldbus protocol error class";
    case MB_CHECKSUM_ERROR: return "Checksum error";
    case MB_INVALID_FRAME_ERROR: return "Invalid frame error";
    case MB_INVALID_REPLY_ERROR: return "Invalid reply error";
    case MB_REPLY_TIMEOUT_ERROR: return "Reply time-out";
    case MB_SEND_TIMEOUT_ERROR: return "Send time-out";
    case MB_INVALID_MBAP_ID: return "Invalid MBAP identifier";
    case MB_LINE_ERROR: return "Serial line error";
    case MB_OVERRUN_ERROR: return "Serial overrun error";
    case MB_MBUS_EXCEPTION_RESPONSE: return "Modbus exception response";
    case MB_MBUS_EXCEPTION_RESPONSE + 1: return "Illegal Function exception response";
    case MB_MBUS_EXCEPTION_RESPONSE + 2: return "Illegal Data Address exception response";
    case MB_MBUS_EXCEPTION_RESPONSE + 3: return "Illegal Data Value exception response";
    case MB_MBUS_EXCEPTION_RESPONSE + 4: return "Slave Device Failure exception response";
    case MB_MBUS_EXCEPTION_RESPONSE + 10: return "Gateway Path Unavailable exception response";
    case MB_MBUS_EXCEPTION_RESPONSE + 11: return "Gateway Target Device Failed exception response";
    default: return "Unknown error code";
    }
}

static uint16_t mb_crc16(const uint8_t *p, int n)
{
    uint16_t crc = 0xFFFF;
    for (int i = 0; i < n; i++) {
        crc ^= p[i];
        for (int b = 0; b < 8; b++)
            crc = (crc & 1) ? (uint16_t)((crc >> 1) ^ 0xA001) : (uint16_t)(crc >> 1);
    }
    return crc;
}

static uint8_t mb_lrc(const uint8_t *p, int n)
{
    uint8_t sum = 0;
    for (int i = 0; i < n; i++)
        sum = (uint8_t)(sum + p[i]);
    return (uint8_t)(-sum);
}

int64_t mb_now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

void mb_sleep_ms(int ms)
{
    if (ms <= 0)
        return;
    struct timespec ts = { ms / 1000, (long)(ms % 1000) * 1000000L };
    while (nanosleep(&ts, &ts) != 0 && errno == EINTR)
        ;
}

int mb_wait(int fd, int timeout_ms)
{
    struct pollfd pfd = { fd, POLLIN, 0 };
    int64_t end = mb_now_ms() + (timeout_ms < 0 ? 0 : timeout_ms);
    for (;;) {
        int left = (int)(end - mb_now_ms());
        int r = poll(&pfd, 1, left < 0 ? 0 : left);
        if (r > 0)
            return 1;
        if (r == 0)
            return 0;
        if (errno != EINTR)
            return -1;
    }
}

int mb_write_all(int fd, const uint8_t *p, int n)
{
    while (n > 0) {
        ssize_t w = send(fd, p, (size_t)n, MSG_NOSIGNAL);
        if (w < 0 && errno == ENOTSOCK)
            w = write(fd, p, (size_t)n);
        if (w < 0) {
            if (errno == EINTR)
                continue;
            if (errno == EAGAIN) {
                struct pollfd pfd = { fd, POLLOUT, 0 };
                poll(&pfd, 1, 100);
                continue;
            }
            return (errno == EPIPE || errno == ECONNRESET) ? -MB_CONNECTION_WAS_CLOSED : -MB_IO_ERROR;
        }
        p += w;
        n -= (int)w;
    }
    return 0;
}

static const char HEX[] = "0123456789ABCDEF";

int mb_encode_adu(int framing, uint8_t *out, uint16_t tid, uint8_t unit, const uint8_t *pdu, int pdulen)
{
    int n = 0;
    if (framing == MB_FRAME_TCP) {
        out[0] = (uint8_t)(tid >> 8);
        out[1] = (uint8_t)tid;
        out[2] = 0;
        out[3] = 0;
        out[4] = (uint8_t)((pdulen + 1) >> 8);
        out[5] = (uint8_t)(pdulen + 1);
        out[6] = unit;
        memcpy(out + 7, pdu, (size_t)pdulen);
        return pdulen + 7;
    }
    if (framing == MB_FRAME_RTU) {
        out[0] = unit;
        memcpy(out + 1, pdu, (size_t)pdulen);
        uint16_t crc = mb_crc16(out, pdulen + 1);
        out[pdulen + 1] = (uint8_t)(crc & 0xFF);
        out[pdulen + 2] = (uint8_t)(crc >> 8);
        return pdulen + 3;
    }
    /* ASCII */
    uint8_t bin[MB_MAX_PDU + 2];
    bin[0] = unit;
    memcpy(bin + 1, pdu, (size_t)pdulen);
    bin[pdulen + 1] = mb_lrc(bin, pdulen + 1);
    out[n++] = ':';
    for (int i = 0; i < pdulen + 2; i++) {
        out[n++] = (uint8_t)HEX[bin[i] >> 4];
        out[n++] = (uint8_t)HEX[bin[i] & 0x0F];
    }
    out[n++] = '\r';
    out[n++] = '\n';
    return n;
}

/* Reads one byte with a time limit: 1, 0 on timeout, or a negative code. */
static int read_byte(int fd, uint8_t *b, int timeout_ms)
{
    int w = mb_wait(fd, timeout_ms);
    if (w == 0)
        return 0;
    if (w < 0)
        return -MB_IO_ERROR;
    for (;;) {
        ssize_t r = read(fd, b, 1);
        if (r == 1)
            return 1;
        if (r == 0)
            return -MB_CONNECTION_WAS_CLOSED;
        if (errno == EINTR)
            continue;
        if (errno == EAGAIN)
            return 0;
        return (errno == ECONNRESET || errno == EIO) ? -MB_CONNECTION_WAS_CLOSED : -MB_IO_ERROR;
    }
}

/* Reads exactly n bytes, each within timeout_ms of the last. */
static int read_exact(int fd, uint8_t *p, int n, int timeout_ms)
{
    for (int i = 0; i < n;) {
        if (mb_wait(fd, timeout_ms) <= 0)
            return -MB_INVALID_FRAME_ERROR;
        ssize_t r = read(fd, p + i, (size_t)(n - i));
        if (r == 0)
            return -MB_CONNECTION_WAS_CLOSED;
        if (r < 0) {
            if (errno == EINTR || errno == EAGAIN)
                continue;
            return (errno == ECONNRESET) ? -MB_CONNECTION_WAS_CLOSED : -MB_IO_ERROR;
        }
        i += (int)r;
    }
    return n;
}

int mb_read_adu(int fd, int framing, uint8_t *buf, int max, int timeout_ms, int gap_ms)
{
    int r, n = 0;
    if (framing == MB_FRAME_TCP) {
        r = read_byte(fd, buf, timeout_ms);
        if (r <= 0)
            return r;
        r = read_exact(fd, buf + 1, 6, timeout_ms);
        if (r < 0)
            return r;
        int len = (buf[4] << 8) | buf[5];
        if (len < 1 || len + 6 > max)
            return -MB_INVALID_FRAME_ERROR;
        r = read_exact(fd, buf + 7, len - 1, timeout_ms);
        return r < 0 ? r : len + 6;
    }
    if (framing == MB_FRAME_RTU) {
        r = read_byte(fd, buf, timeout_ms);
        if (r <= 0)
            return r;
        n = 1;
        for (;;) {
            r = read_byte(fd, buf + n, gap_ms);
            if (r == 0)
                return n;
            if (r < 0)
                return r;
            if (++n >= max)
                return -MB_INVALID_FRAME_ERROR;
        }
    }
    /* ASCII: skip to ':' then read to LF */
    int64_t end = mb_now_ms() + timeout_ms;
    do {
        int left = (int)(end - mb_now_ms());
        r = read_byte(fd, buf, left < 0 ? 0 : left);
        if (r <= 0)
            return r;
    } while (buf[0] != ':');
    n = 1;
    for (;;) {
        r = read_byte(fd, buf + n, timeout_ms);
        if (r == 0)
            return -MB_INVALID_FRAME_ERROR;
        if (r < 0)
            return r;
        if (buf[n++] == '\n')
            return n;
        if (n >= max)
            return -MB_INVALID_FRAME_ERROR;
    }
}

static int hexval(uint8_t c)
{
    if (c >= '0' && c <= '9')
        return c - '0';
    if (c >= 'A' && c <= 'F')
        return c - 'A' + 10;
    if (c >= 'a' && c <= 'f')
        return c - 'a' + 10;
    return -1;
}

int mb_decode_adu(int framing, uint8_t *buf, int len, uint8_t *unit, uint16_t *tid, uint8_t **pdu, int *pdulen)
{
    *tid = 0;
    if (framing == MB_FRAME_TCP) {
        if (len < 8 || ((buf[4] << 8) | buf[5]) != len - 6)
            return MB_INVALID_FRAME_ERROR;
        if (buf[2] != 0 || buf[3] != 0)
            return MB_INVALID_MBAP_ID;
        *tid = (uint16_t)((buf[0] << 8) | buf[1]);
        *unit = buf[6];
        *pdu = buf + 7;
        *pdulen = len - 7;
        return 0;
    }
    if (framing == MB_FRAME_ASCII) {
        /* ':' + even hex count + CR LF */
        if (len < 9 || buf[0] != ':' || buf[len - 2] != '\r' || buf[len - 1] != '\n' || (len - 3) % 2)
            return MB_INVALID_FRAME_ERROR;
        int nb = (len - 3) / 2;
        for (int i = 0; i < nb; i++) {
            int hi = hexval(buf[1 + 2 * i]), lo = hexval(buf[2 + 2 * i]);
            if (hi < 0 || lo < 0)
                return MB_INVALID_FRAME_ERROR;
            buf[i] = (uint8_t)(hi << 4 | lo);
        }
        if (mb_lrc(buf, nb - 1) != buf[nb - 1])
            return MB_CHECKSUM_ERROR;
        *unit = buf[0];
        *pdu = buf + 1;
        *pdulen = nb - 2;
        return 0;
    }
    if (len < 4)
        return MB_INVALID_FRAME_ERROR;
    uint16_t crc = mb_crc16(buf, len - 2);
    if (buf[len - 2] != (crc & 0xFF) || buf[len - 1] != (crc >> 8))
        return MB_CHECKSUM_ERROR;
    *unit = buf[0];
    *pdu = buf + 1;
    *pdulen = len - 3;
    return 0;
}

static struct addrinfo *resolve(const char *host, int port, int socktype)
{
    struct addrinfo hints, *res = NULL;
    char portstr[16];
    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = socktype;
    snprintf(portstr, sizeof portstr, "%d", port);
    if (getaddrinfo(host, portstr, &hints, &res) != 0)
        return NULL;
    return res;
}

/* Connects a socket of this type to host:port, trying each address within timeout_ms. */
static int ip_connect(const char *host, int port, int socktype, int timeout_ms)
{
    struct addrinfo *res = resolve(host, port, socktype), *ai;
    int fd = -1;
    for (ai = res; ai != NULL; ai = ai->ai_next) {
        fd = socket(ai->ai_family, ai->ai_socktype | SOCK_CLOEXEC, ai->ai_protocol);
        if (fd < 0)
            continue;
        int fl = fcntl(fd, F_GETFL);
        fcntl(fd, F_SETFL, fl | O_NONBLOCK);
        int r = connect(fd, ai->ai_addr, ai->ai_addrlen);
        if (r < 0 && errno == EINPROGRESS) {
            struct pollfd pfd = { fd, POLLOUT, 0 };
            int err = 0;
            socklen_t el = sizeof err;
            if (poll(&pfd, 1, timeout_ms) == 1 && getsockopt(fd, SOL_SOCKET, SO_ERROR, &err, &el) == 0 && err == 0)
                r = 0;
        }
        if (r == 0) {
            int one = 1;
            fcntl(fd, F_SETFL, fl);
            if (socktype == SOCK_STREAM)
                setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
            break;
        }
        close(fd);
        fd = -1;
    }
    if (res)
        freeaddrinfo(res);
    return fd >= 0 ? fd : -MB_TCPIP_CONNECT_ERR;
}

int mb_tcp_connect(const char *host, int port, int timeout_ms)
{
    return ip_connect(host, port, SOCK_STREAM, timeout_ms);
}

int mb_udp_connect(const char *host, int port)
{
    return ip_connect(host, port, SOCK_DGRAM, 0);
}

static speed_t baud_const(int baud)
{
    switch (baud) {
    case 50: return B50; case 75: return B75; case 110: return B110; case 134: return B134;
    case 150: return B150; case 200: return B200; case 300: return B300; case 600: return B600;
    case 1200: return B1200; case 1800: return B1800; case 2400: return B2400; case 4800: return B4800;
    case 9600: return B9600; case 19200: return B19200; case 38400: return B38400;
    case 57600: return B57600; case 115200: return B115200; case 230400: return B230400;
    case 460800: return B460800; case 921600: return B921600;
    default: return 0;
    }
}

int mb_serial_open(const char *port, int baud, int dataBits, int stopBits, int parity)
{
    speed_t speed = baud_const(baud);
    struct termios tio;
    struct stat st;
    if (port == NULL || speed == 0 || (dataBits != 7 && dataBits != 8) || (stopBits != 1 && stopBits != 2)
        || parity < 0 || parity > 2)
        return -MB_ILLEGAL_ARGUMENT_ERROR;
    if (stat(port, &st) != 0)
        return -MB_PORT_NOT_AVAIL;
    int fd = open(port, O_RDWR | O_NOCTTY | O_CLOEXEC);
    if (fd < 0)
        return errno == EACCES ? -MB_PORT_NO_ACCESS : -MB_OPEN_ERR;
    if (tcgetattr(fd, &tio) != 0) {
        close(fd);
        return -MB_OPEN_ERR;
    }
    cfmakeraw(&tio);
    cfsetispeed(&tio, speed);
    cfsetospeed(&tio, speed);
    tio.c_cflag &= (tcflag_t)~(CSIZE | CSTOPB | PARENB | PARODD | CRTSCTS);
    tio.c_cflag |= CLOCAL | CREAD | (dataBits == 7 ? CS7 : CS8);
    if (stopBits == 2)
        tio.c_cflag |= CSTOPB;
    if (parity == 1)
        tio.c_cflag |= PARENB | PARODD;
    else if (parity == 2)
        tio.c_cflag |= PARENB;
    tio.c_cc[VMIN] = 1;
    tio.c_cc[VTIME] = 0;
    if (tcsetattr(fd, TCSANOW, &tio) != 0) {
        close(fd);
        return -MB_OPEN_ERR;
    }
    tcflush(fd, TCIOFLUSH);
    return fd;
}

int mb_serial_gap_ms(int baud)
{
    int ms = baud > 0 ? (int)((35L * 11 * 1000 / 10 + baud - 1) / baud) : 5;
    return ms < 5 ? 5 : ms;
}

/* Raises or drops RTS; errors from lines without modem control are ignored. */
static void mb_set_rts(int fd, int on)
{
    int bit = TIOCM_RTS;
    (void)ioctl(fd, on ? TIOCMBIS : TIOCMBIC, &bit);
}

int mb_write_rs485(int fd, const uint8_t *p, int n, int rtsDelayUs)
{
    mb_set_rts(fd, 1);
    if (rtsDelayUs > 0)
        usleep((useconds_t)rtsDelayUs);
    int r = mb_write_all(fd, p, n);
    tcdrain(fd);
    mb_set_rts(fd, 0);
    return r;
}
