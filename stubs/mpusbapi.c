/*
 * Stand-in for Microchip's mpusbapi.dll together with one shift light unit plugged in behind it.
 * The real unit and its USB driver are hardware this project can't have; this plain stand-in
 * lets ShiftLightEngine run. It exports the seven _MPUSB... functions that MPUSBDriver imports
 * and answers the packets of ../shared/PROTOCOL.md from its own memory: it stores what it is
 * sent, answers reads with it and switches between unplugged, normal and boot mode.
 * The stub_... functions let a test plug and unplug the unit, set its mode and tick counts, and
 * read back what it was sent. The build compiles it with gcc as mpusbapi.dll.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define UNPLUGGED 0
#define NORMAL 1
#define BOOT 2

#define INVALID_HANDLE 0xFFFFFFFFu
#define PIPES 16
#define PROGRAM_SIZE 0x6000
#define ROW 64
#define BOOT_FLAG 0xFF
#define RESTART_MS 300

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int mode = NORMAL;
/* Counts mode changes: a pipe works only while the mode it was opened in lasts. */
static uint32_t epoch;
/* A restarting unit is off the bus until then (ms). */
static int64_t ready;
static struct {
	uint32_t handle;
	uint32_t epoch;
	int open;
} pipes[PIPES];
static uint32_t next_handle = 1;
static uint8_t reply[64];
static uint32_t reply_len;

/* Normal mode: the six blocks, by (read code - 0x20) / 2, the tick counts and what was sent. */
static const uint32_t block_size[6] = { 50, 30, 43, 43, 43, 25 };
static uint8_t blocks[6][64];
static uint16_t rpm_ticks = 0xFFFF, ws_ticks = 0xFFFF;
static uint8_t last[256][64];
static const uint8_t info[8] = { 1, 2, 0x18, 0x01, 0x01, 0xA0, 0xFF, 0x3C };

/* Boot mode: program memory, ID locations and EEPROM. */
static uint8_t program[PROGRAM_SIZE];
static uint8_t idlocs[8];
static uint8_t eeprom[256];

static int64_t now_ms(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return (int64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

static int present(void)
{
	return mode != UNPLUGGED && now_ms() >= ready;
}

static void set_mode(int new_mode, int restart_ms)
{
	if (new_mode != mode)
		epoch++;
	mode = new_mode;
	reply_len = 0;
	ready = now_ms() + restart_ms;
}

static void clear(void)
{
	memset(blocks, 0xFF, sizeof blocks);
	memset(last, 0, sizeof last);
	memset(program, 0xFF, sizeof program);
	memset(idlocs, 0xFF, sizeof idlocs);
	memset(eeprom, 0xFF, sizeof eeprom);
	/* A unit that runs its firmware has its boot flag cleared. */
	eeprom[BOOT_FLAG] = 0x00;
}

__attribute__((constructor)) static void start(void)
{
	const char *rpm = getenv("MPUSB_STUB_RPM_TICKS");
	const char *ws = getenv("MPUSB_STUB_WS_TICKS");
	clear();
	if (rpm)
		rpm_ticks = (uint16_t)atoi(rpm);
	if (ws)
		ws_ticks = (uint16_t)atoi(ws);
}

static const char *vid_pid(int m, int old)
{
	if (m == NORMAL)
		return old ? "vid_04d8&pid_000c" : "vid_1e49&pid_0002";
	return old ? "vid_04d8&pid_000b" : "vid_1e49&pid_0001";
}

static uint32_t device_count(const char *id)
{
	if (!present() || id == NULL)
		return 0;
	return strcasecmp(id, vid_pid(mode, 0)) == 0 || strcasecmp(id, vid_pid(mode, 1)) == 0;
}

static int pipe_index(uint32_t handle)
{
	int i = handle % PIPES;
	return pipes[i].open && pipes[i].handle == handle ? i : -1;
}

static int pipe_works(uint32_t handle)
{
	int i = pipe_index(handle);
	return i >= 0 && pipes[i].epoch == epoch && present();
}

static void answer(uint8_t code, const uint8_t *data, uint32_t len)
{
	reply[0] = code;
	if (len > 0)
		memcpy(reply + 1, data, len);
	reply_len = len + 1;
}

static void normal_packet(const uint8_t *p, uint32_t len)
{
	uint8_t code = p[0];
	memcpy(last[code], p + 1, len - 1 < 64 ? len - 1 : 64);
	if (code == 0x10) {
		answer(code, info, sizeof info);
	} else if (code == 0x11) {
		uint8_t ticks[4] = { rpm_ticks & 0xFF, rpm_ticks >> 8, ws_ticks & 0xFF, ws_ticks >> 8 };
		answer(code, ticks, 4);
	} else if (code == 0x12) {
		eeprom[BOOT_FLAG] = 0xFF;
		set_mode(BOOT, RESTART_MS);
	} else if (code >= 0x20 && code <= 0x2B) {
		int block = (code - 0x20) / 2;
		if (code % 2 == 0)
			answer(code, blocks[block], block_size[block]);
		else if (len - 1 >= block_size[block])
			memcpy(blocks[block], p + 1, block_size[block]);
	}
}

/* The memory a boot packet addresses, or NULL where [offset, offset + n) lies outside it. */
static uint8_t *boot_memory(uint8_t code, uint8_t upper, uint32_t offset, uint32_t *n)
{
	uint8_t *memory = program;
	uint32_t size = PROGRAM_SIZE;
	if (code == 0x05) {
		memory = eeprom;
		size = sizeof eeprom;
	} else if (upper == 0x20) {
		memory = idlocs;
		size = sizeof idlocs;
	} else if (upper != 0x00) {
		return NULL;
	}
	if (offset >= size)
		return NULL;
	/* An erase row reaches past the 8 ID locations: it erases what there is. */
	if (code == 0x03 && offset + *n > size)
		*n = size - offset;
	return offset + *n <= size ? memory + offset : NULL;
}

static void boot_packet(const uint8_t *p, uint32_t len)
{
	uint8_t code = p[0];
	if (code == 0xFF) {
		set_mode(eeprom[BOOT_FLAG] == 0x00 ? NORMAL : BOOT, RESTART_MS);
		return;
	}
	if (len < 5)
		return;
	uint32_t n = code == 0x03 ? p[1] * ROW : p[1];
	uint32_t offset = p[2] | p[3] << 8;
	uint8_t *memory = boot_memory(code, p[4], offset, &n);
	if (memory == NULL)
		return;
	if (code == 0x01 && n <= sizeof reply - 5) {
		memcpy(reply, p, 5);
		memcpy(reply + 5, memory, n);
		reply_len = 5 + n;
	} else if (code == 0x02 || code == 0x05) {
		if (len < 5 + n)
			return;
		memcpy(memory, p + 5, n);
		answer(code, NULL, 0);
	} else if (code == 0x03) {
		memset(memory, 0xFF, n);
		answer(code, NULL, 0);
	}
}

uint32_t _MPUSBGetDLLVersion(void)
{
	return 0x01000000;
}

uint32_t _MPUSBGetDeviceCount(const char *id)
{
	pthread_mutex_lock(&lock);
	uint32_t count = device_count(id);
	pthread_mutex_unlock(&lock);
	return count;
}

uint32_t _MPUSBOpen(uint32_t instance, const char *id, const char *endpoint, uint32_t direction,
		uint32_t reserved)
{
	uint32_t handle = INVALID_HANDLE;
	pthread_mutex_lock(&lock);
	if (instance < device_count(id)) {
		handle = next_handle++;
		pipes[handle % PIPES].handle = handle;
		pipes[handle % PIPES].epoch = epoch;
		pipes[handle % PIPES].open = 1;
	}
	pthread_mutex_unlock(&lock);
	return handle;
}

uint32_t _MPUSBWrite(uint32_t handle, const void *data, uint32_t len, uint32_t *written,
		uint32_t milliseconds)
{
	pthread_mutex_lock(&lock);
	int works = pipe_works(handle) && len > 0;
	if (works) {
		reply_len = 0;
		if (mode == NORMAL)
			normal_packet(data, len);
		else
			boot_packet(data, len);
		*written = len;
	}
	pthread_mutex_unlock(&lock);
	return works;
}

/* Gives the reply to the last packet written; with none waiting it times out. */
uint32_t _MPUSBRead(uint32_t handle, void *data, uint32_t len, uint32_t *length,
		uint32_t milliseconds)
{
	pthread_mutex_lock(&lock);
	int works = pipe_works(handle) && reply_len > 0;
	if (works) {
		*length = len < reply_len ? len : reply_len;
		memcpy(data, reply, *length);
		reply_len = 0;
	}
	pthread_mutex_unlock(&lock);
	return works;
}

uint32_t _MPUSBReadInt(uint32_t handle, void *data, uint32_t len, uint32_t *length,
		uint32_t milliseconds)
{
	return _MPUSBRead(handle, data, len, length, milliseconds);
}

int _MPUSBClose(uint32_t handle)
{
	pthread_mutex_lock(&lock);
	int i = pipe_index(handle);
	if (i >= 0)
		pipes[i].open = 0;
	pthread_mutex_unlock(&lock);
	return i >= 0;
}

/* Plugs the unit in (NORMAL or BOOT) or unplugs it (UNPLUGGED) at once. */
void stub_set_mode(int new_mode)
{
	pthread_mutex_lock(&lock);
	set_mode(new_mode, 0);
	pthread_mutex_unlock(&lock);
}

void stub_set_ticks(uint16_t rpm, uint16_t ws)
{
	pthread_mutex_lock(&lock);
	rpm_ticks = rpm;
	ws_ticks = ws;
	pthread_mutex_unlock(&lock);
}

/* Blanks the unit's memory and forgets what it was sent. */
void stub_clear(void)
{
	pthread_mutex_lock(&lock);
	clear();
	pthread_mutex_unlock(&lock);
}

/* Copies what followed the command code in the last packet sent with that code. */
void stub_last_sent(uint8_t code, uint8_t *data, uint32_t len)
{
	pthread_mutex_lock(&lock);
	memcpy(data, last[code], len < 64 ? len : 64);
	pthread_mutex_unlock(&lock);
}

void stub_read_program(uint32_t offset, uint8_t *data, uint32_t len)
{
	pthread_mutex_lock(&lock);
	if (offset + len <= PROGRAM_SIZE)
		memcpy(data, program + offset, len);
	pthread_mutex_unlock(&lock);
}
