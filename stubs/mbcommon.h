/*
 * Stand-in code shared by the two native stand-ins (libmbusmaster and libmbusslave):
 * Modbus framing (MBAP, RTU CRC-16, ASCII LRC), socket and serial I/O, error texts.
 * Both libraries compile this file in; everything here stays hidden (-fvisibility=hidden).
 */
#ifndef MBCOMMON_H
#define MBCOMMON_H

#include <stdint.h>

#define MB_EXPORT __attribute__((visibility("default")))

/* BusProtocolErrors codes (positive) */
enum {
    MB_SUCCESS = 0,
    MB_ILLEGAL_ARGUMENT_ERROR = 1,
    MB_ILLEGAL_STATE_ERROR = 2,
    MB_EVALUATION_EXPIRED = 3,
    MB_NO_DATA_TABLE_ERROR = 4,
    MB_ILLEGAL_SLAVE_ADDRESS = 5,
    MB_INSUFFICIENT_BUFFER = 6,
    MB_IO_ERROR_CLASS = 64,
    MB_IO_ERROR = 65,
    MB_OPEN_ERR = 66,
    MB_PORT_ALREADY_OPEN = 67,
    MB_TCPIP_CONNECT_ERR = 68,
    MB_CONNECTION_WAS_CLOSED = 69,
    MB_SOCKET_LIB_ERROR = 70,
    MB_PORT_ALREADY_BOUND = 71,
    MB_LISTEN_FAILED = 72,
    MB_FILEDES_EXCEEDED = 73,
    MB_PORT_NO_ACCESS = 74,
    MB_PORT_NOT_AVAIL = 75,
    MB_LINE_BUSY_ERROR = 76,
    MB_BUS_PROTOCOL_ERROR_CLASS = 128,
    MB_CHECKSUM_ERROR = 129,
    MB_INVALID_FRAME_ERROR = 130,
    MB_INVALID_REPLY_ERROR = 131,
    MB_REPLY_TIMEOUT_ERROR = 132,
    MB_SEND_TIMEOUT_ERROR = 133,
    MB_INVALID_MBAP_ID = 134,
    MB_LINE_ERROR = 135,
    MB_OVERRUN_ERROR = 136,
    MB_MBUS_EXCEPTION_RESPONSE = 160
};

/* Framing of an ADU */
enum { MB_FRAME_TCP, MB_FRAME_RTU, MB_FRAME_ASCII };

#define MB_MAX_PDU 253
#define MB_MAX_ADU 520

/* Fixed text for a code of either sign; a general text for others. */
const char *mb_error_text(int code);

int64_t mb_now_ms(void);
void mb_sleep_ms(int ms);

/* 1 when fd is readable within timeout_ms, 0 on timeout, -1 on error. */
int mb_wait(int fd, int timeout_ms);
/* 0, or -MB_CONNECTION_WAS_CLOSED / -MB_IO_ERROR */
int mb_write_all(int fd, const uint8_t *p, int n);

/* Builds an ADU into out: MBAP header (tid, protocol 0, length, unit) + PDU, or
 * unit + PDU + CRC (low byte first), or ':' hex(unit PDU LRC) CR LF. Returns its length. */
int mb_encode_adu(int framing, uint8_t *out, uint16_t tid, uint8_t unit, const uint8_t *pdu, int pdulen);

/* Reads one ADU from a stream (socket or serial line).
 * timeout_ms: how long to wait for its first byte; gap_ms: RTU only, the silence that ends the frame.
 * TCP reads the 7-byte MBAP header and then its length; ASCII skips to ':' and reads up to LF.
 * Returns the byte count, 0 when nothing came within timeout_ms, or a negative code:
 * -MB_CONNECTION_WAS_CLOSED (peer closed), -MB_IO_ERROR, -MB_INVALID_FRAME_ERROR (too long,
 * or a frame cut off for longer than timeout_ms). */
int mb_read_adu(int fd, int framing, uint8_t *buf, int max, int timeout_ms, int gap_ms);

/* Checks and unwraps an ADU in buf (ASCII is decoded from hex in place).
 * Sets unit, tid (0 unless MBAP), pdu (points into buf) and pdulen.
 * Returns 0, MB_CHECKSUM_ERROR (CRC / LRC), MB_INVALID_MBAP_ID (protocol id not 0)
 * or MB_INVALID_FRAME_ERROR (too short, bad hex, MBAP length mismatch). */
int mb_decode_adu(int framing, uint8_t *buf, int len, uint8_t *unit, uint16_t *tid, uint8_t **pdu, int *pdulen);

/* TCP connect with a time limit; UDP socket connected to host:port. fd, or -MB_TCPIP_CONNECT_ERR. */
int mb_tcp_connect(const char *host, int port, int timeout_ms);
int mb_udp_connect(const char *host, int port);

/* Opens and sets up a serial line (device path; baud from the standard rates; 7/8 data bits;
 * 1/2 stop bits; parity 0 none, 1 odd, 2 even). fd, or -MB_ILLEGAL_ARGUMENT_ERROR for a bad
 * setting, -MB_PORT_NOT_AVAIL when the path doesn't exist, -MB_OPEN_ERR otherwise. */
int mb_serial_open(const char *port, int baud, int dataBits, int stopBits, int parity);
/* End-of-frame silence for RTU framing over a TCP stream, in ms. */
#define MB_TCP_RTU_GAP_MS 10
/* Silence of 3.5 characters at this baud rate in ms, at least 5 ms (pty and scheduler jitter). */
int mb_serial_gap_ms(int baud);
/* RS485 send: raise RTS, wait rtsDelayUs, write, drain, drop RTS. Same returns as mb_write_all. */
int mb_write_rs485(int fd, const uint8_t *p, int n, int rtsDelayUs);

#endif
