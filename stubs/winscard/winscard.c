/*
 * Stand-in for the card readers and cards, and for the native libraries that reach them:
 * WINSCARD.DLL (PC/SC) and scardsyn.dll (the readers' synchronous memory-card API). Built as
 * libWINSCARD.DLL.so, with libscardsyn.dll.so a link to the same file, so that a card handle
 * from SCardConnect is valid in the memory-card calls. Only the calls the library makes.
 *
 * Each subfolder of $SCARD_READERS is a reader of that (ASCII) name, and its file "card" is the
 * inserted card's memory, kept across runs; without the file the reader is empty. A reader
 * whose name has "-RF" or "-CL" holds a MIFARE Classic card: 1024 bytes (1K), or 4096 (4K) when
 * the file is longer than 1024. Other readers hold a memory card: 256 bytes of memory, the
 * 3-byte PIN at 256 and the 32 KB I2C data card at 259. Bytes past the end of the file are
 * factory-blank: FF on a memory card (so the PIN is FF FF FF), and on a MIFARE card 00 in data
 * blocks and FF FF FF FF FF FF FF 07 80 69 FF FF FF FF FF FF in sector trailers. An empty file is
 * a blank card.
 */
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define SCARD_E_INVALID_HANDLE 0x80100003u
#define SCARD_E_INVALID_PARAMETER 0x80100004u
#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008u
#define SCARD_E_UNKNOWN_READER 0x80100009u
#define SCARD_E_TIMEOUT 0x8010000Au
#define SCARD_E_NO_SMARTCARD 0x8010000Cu
#define SCARD_E_CARD_UNSUPPORTED 0x8010001Cu
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002Eu
#define SCARD_W_REMOVED_CARD 0x80100069u
#define SCARD_W_SECURITY_VIOLATION 0x8010006Au
#define SCARD_W_WRONG_CHV 0x8010006Bu

#define STATE_CHANGED 0x02u
#define STATE_UNKNOWN 0x04u
#define STATE_EMPTY 0x10u
#define STATE_PRESENT 0x20u

#define MEMORY_SIZE 256
#define PIN_AT 256
#define DATA_AT 259
#define DATA_SIZE 32768
#define CARD_SIZE (DATA_AT + DATA_SIZE)

#define MAX_NAME 256
#define MAX_READERS 64
#define MAX_CONNECTIONS 1024

typedef struct {
    const uint16_t *reader;
    void *user_data;
    uint32_t current_state;
    uint32_t event_state;
    uint32_t atr_length;
    uint8_t atr[36];
} reader_state;

/* Key slots belong to the reader, so they outlive a connection. */
typedef struct {
    char name[MAX_NAME];
    uint8_t keys[256][6];
    uint8_t loaded[256];
} reader_keys;

typedef struct {
    int used;
    char reader[MAX_NAME];
    int pin_ok;
    int auth_sector;
} connection;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static reader_keys readers[MAX_READERS];
static connection connections[MAX_CONNECTIONS];
static intptr_t last_context;
static uint8_t *released;

static void utf16_name(const uint16_t *in, char *out)
{
    int i = 0;
    while (in && in[i] && i < MAX_NAME - 1) {
        out[i] = in[i] < 128 ? (char)in[i] : '?';
        i++;
    }
    out[i] = 0;
}

static void path_of(const char *reader, const char *file, char *out)
{
    const char *root = getenv("SCARD_READERS");
    snprintf(out, 1024, "%s/%s%s%s", root ? root : ".", reader, file ? "/" : "", file ? file : "");
}

static int is_dir(const char *reader)
{
    char path[1024];
    struct stat st;
    path_of(reader, NULL, path);
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

static long card_file_size(const char *reader)
{
    char path[1024];
    struct stat st;
    path_of(reader, "card", path);
    return stat(path, &st) == 0 ? (long)st.st_size : -1;
}

static int is_mifare(const char *reader)
{
    return strstr(reader, "-RF") != NULL || strstr(reader, "-CL") != NULL;
}

static int context_valid(intptr_t context)
{
    return context > 0 && context <= last_context && !released[context];
}

static int mifare_blocks(long size)
{
    return size > 1024 ? 256 : 64;
}

static int sector_of(int block)
{
    return block < 128 ? block / 4 : 32 + (block - 128) / 16;
}

static int trailer_of(int block)
{
    return block < 128 ? block | 3 : block | 15;
}

/* Reads the card into image (size bytes), blank past the end of the file. */
static int load_card(const char *reader, uint8_t *image, int size)
{
    char path[1024];
    FILE *file;
    int got, block;
    path_of(reader, "card", path);
    file = fopen(path, "rb");
    if (!file)
        return -1;
    got = (int)fread(image, 1, size, file);
    fclose(file);
    if (!is_mifare(reader)) {
        memset(image + got, 0xFF, size - got);
        return 0;
    }
    memset(image + got, 0x00, size - got);
    for (block = 0; block < size / 16; block++) {
        static const uint8_t blank[16] = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x07, 0x80, 0x69,
                                           0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        if (trailer_of(block) == block && block * 16 >= got)
            memcpy(image + block * 16, blank, 16);
    }
    return 0;
}

static int store_card(const char *reader, const uint8_t *image, int size)
{
    char path[1024];
    FILE *file;
    int ok;
    path_of(reader, "card", path);
    file = fopen(path, "wb");
    if (!file)
        return -1;
    ok = fwrite(image, 1, size, file) == (size_t)size;
    return fclose(file) == 0 && ok ? 0 : -1;
}

static reader_keys *keys_of(const char *reader)
{
    int i;
    for (i = 0; i < MAX_READERS; i++) {
        if (readers[i].name[0] == 0)
            strcpy(readers[i].name, reader);
        if (strcmp(readers[i].name, reader) == 0)
            return &readers[i];
    }
    return NULL;
}

static connection *connection_of(int32_t card)
{
    if (card < 1 || card > MAX_CONNECTIONS || !connections[card - 1].used)
        return NULL;
    return &connections[card - 1];
}

/* ---- PC/SC ---- */

uint32_t SCardEstablishContext(uint32_t scope, void *reserved1, void *reserved2, intptr_t *context)
{
    pthread_mutex_lock(&lock);
    released = realloc(released, last_context + 2);
    released[++last_context] = 0;
    *context = last_context;
    pthread_mutex_unlock(&lock);
    return 0;
}

uint32_t SCardReleaseContext(intptr_t context)
{
    uint32_t result = SCARD_E_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    if (context_valid(context)) {
        released[context] = 1;
        result = 0;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

static int compare_names(const void *a, const void *b)
{
    return strcmp((const char *)a, (const char *)b);
}

/* A UTF-16 multi-string of the reader names; with readers NULL, size gets the length needed. */
uint32_t SCardListReaders(intptr_t context, const uint16_t *groups, uint16_t *list, int32_t *size)
{
    static char names[MAX_READERS][MAX_NAME];
    const char *root = getenv("SCARD_READERS");
    DIR *dir;
    struct dirent *entry;
    int count = 0, needed = 1, i, at = 0;
    uint32_t result = 0;

    pthread_mutex_lock(&lock);
    if (!context_valid(context)) {
        pthread_mutex_unlock(&lock);
        return SCARD_E_INVALID_HANDLE;
    }
    dir = root ? opendir(root) : NULL;
    while (dir && (entry = readdir(dir)) != NULL && count < MAX_READERS) {
        if (entry->d_name[0] != '.' && strlen(entry->d_name) < MAX_NAME && is_dir(entry->d_name)) {
            strcpy(names[count], entry->d_name);
            needed += (int)strlen(names[count++]) + 1;
        }
    }
    if (dir)
        closedir(dir);
    qsort(names, count, MAX_NAME, compare_names);
    if (count == 0)
        result = SCARD_E_NO_READERS_AVAILABLE;
    else if (list != NULL && *size < needed)
        result = SCARD_E_INSUFFICIENT_BUFFER;
    else if (list != NULL) {
        for (i = 0; i < count; i++) {
            const char *c = names[i];
            while (*c)
                list[at++] = (uint8_t)*c++;
            list[at++] = 0;
        }
        list[at] = 0;
    }
    *size = count ? needed : 0;
    pthread_mutex_unlock(&lock);
    return result;
}

/* Reports each reader as Present or Empty, with Changed where that differs from its current
 * state; waits up to timeout milliseconds for a change. */
uint32_t SCardGetStatusChange(intptr_t context, int32_t timeout, reader_state *states, int32_t count)
{
    struct timespec start, now;
    clock_gettime(CLOCK_MONOTONIC, &start);
    for (;;) {
        int changed = 0, i, valid;
        pthread_mutex_lock(&lock);
        valid = context_valid(context);
        pthread_mutex_unlock(&lock);
        if (!valid)
            return SCARD_E_INVALID_HANDLE;
        for (i = 0; i < count; i++) {
            char name[MAX_NAME];
            uint32_t state;
            utf16_name(states[i].reader, name);
            state = !is_dir(name) ? STATE_UNKNOWN : card_file_size(name) >= 0 ? STATE_PRESENT : STATE_EMPTY;
            states[i].event_state = state;
            if ((states[i].current_state & (STATE_UNKNOWN | STATE_EMPTY | STATE_PRESENT)) != state) {
                states[i].event_state |= STATE_CHANGED;
                changed = 1;
            }
        }
        if (changed)
            return 0;
        clock_gettime(CLOCK_MONOTONIC, &now);
        if (timeout >= 0 && (now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000 >= timeout)
            return SCARD_E_TIMEOUT;
        usleep(50000);
    }
}

uint32_t SCardConnect(intptr_t context, const uint16_t *reader, uint32_t share_mode, uint32_t protocols,
                      int32_t *card, uint32_t *active_protocol)
{
    char name[MAX_NAME];
    int i;
    uint32_t result = 0;
    utf16_name(reader, name);
    pthread_mutex_lock(&lock);
    if (!context_valid(context))
        result = SCARD_E_INVALID_HANDLE;
    else if (!is_dir(name))
        result = SCARD_E_UNKNOWN_READER;
    else if (card_file_size(name) < 0)
        result = SCARD_E_NO_SMARTCARD;
    for (i = 0; result == 0 && i < MAX_CONNECTIONS && connections[i].used; i++)
        ;
    if (result == 0 && i == MAX_CONNECTIONS)
        result = SCARD_E_INSUFFICIENT_BUFFER;
    if (result == 0) {
        memset(&connections[i], 0, sizeof(connection));
        connections[i].used = 1;
        connections[i].auth_sector = -1;
        strcpy(connections[i].reader, name);
        *card = i + 1;
        *active_protocol = protocols & 1 ? 1 : protocols;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t SCardDisconnect(int32_t card, int32_t disposition)
{
    connection *c;
    pthread_mutex_lock(&lock);
    c = connection_of(card);
    if (c)
        c->used = 0;
    pthread_mutex_unlock(&lock);
    return c ? 0 : SCARD_E_INVALID_HANDLE;
}

/* The MIFARE Classic storage-card commands: FF 82 load key, FF 86 general authenticate,
 * FF B0 read binary, FF D6 update binary. Access bits are not enforced. */
static int mifare_apdu(connection *c, const uint8_t *in, uint32_t length, uint8_t *out)
{
    uint8_t image[4096];
    reader_keys *slots = keys_of(c->reader);
    long size = card_file_size(c->reader);
    int blocks = mifare_blocks(size), block, trailer, sw;
    int bytes = blocks * 16;

    if (length < 5 || in[0] != 0xFF)
        return 0x6E00;
    if (load_card(c->reader, image, bytes) != 0)
        return -1;
    switch (in[1]) {
    case 0x82:
        if (in[4] != 6 || length != 11 || !slots)
            return 0x6700;
        memcpy(slots->keys[in[3]], in + 5, 6);
        slots->loaded[in[3]] = 1;
        return 0x9000;
    case 0x86:
        if (in[4] != 5 || length != 10 || in[5] != 1)
            return 0x6700;
        block = in[6] << 8 | in[7];
        if (block >= blocks)
            return 0x6A82;
        trailer = trailer_of(block) * 16;
        c->auth_sector = -1;
        if ((in[8] != 0x60 && in[8] != 0x61) || !slots || !slots->loaded[in[9]]
            || memcmp(slots->keys[in[9]], image + trailer + (in[8] == 0x60 ? 0 : 10), 6) != 0)
            return 0x6300;
        c->auth_sector = sector_of(block);
        return 0x9000;
    case 0xB0:
    case 0xD6:
        block = in[2] << 8 | in[3];
        if (in[4] != 16 || length != (in[1] == 0xB0 ? 5u : 21u))
            return 0x6700;
        if (block >= blocks)
            return 0x6A82;
        if (c->auth_sector != sector_of(block))
            return 0x6982;
        if (in[1] == 0xB0) {
            memcpy(out, image + block * 16, 16);
            return 0x10000 | 0x9000;
        }
        memcpy(image + block * 16, in + 5, 16);
        sw = store_card(c->reader, image, bytes) == 0 ? 0x9000 : 0x6581;
        return sw;
    default:
        return 0x6D00;
    }
}

uint32_t SCardTransmit(int32_t card, const void *send_pci, const uint8_t *send, uint32_t send_length,
                       void *receive_pci, uint8_t *receive, uint32_t *receive_length)
{
    connection *c;
    int sw, data = 0;
    uint8_t out[16];
    uint32_t result = 0;
    pthread_mutex_lock(&lock);
    c = connection_of(card);
    if (!c)
        result = SCARD_E_INVALID_HANDLE;
    else if (card_file_size(c->reader) < 0)
        result = SCARD_W_REMOVED_CARD;
    else {
        sw = is_mifare(c->reader) ? mifare_apdu(c, send, send_length, out) : 0x6D00;
        if (sw < 0)
            result = SCARD_W_REMOVED_CARD;
        else {
            data = sw & 0x10000 ? 16 : 0;
            if (*receive_length < (uint32_t)data + 2)
                result = SCARD_E_INSUFFICIENT_BUFFER;
            else {
                memcpy(receive, out, data);
                receive[data] = (uint8_t)(sw >> 8);
                receive[data + 1] = (uint8_t)sw;
                *receive_length = data + 2;
            }
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* ---- synchronous memory-card API (scardsyn.dll) ---- */

/* Checks the connection and the area, and loads the memory card into image. */
static uint32_t memory_card(int32_t card, int at, int length, int area, uint8_t *image, connection **c)
{
    *c = connection_of(card);
    if (!*c)
        return SCARD_E_INVALID_HANDLE;
    if (is_mifare((*c)->reader))
        return SCARD_E_CARD_UNSUPPORTED;
    if (at < 0 || length < 0 || at + length > area)
        return SCARD_E_INVALID_PARAMETER;
    return load_card((*c)->reader, image, CARD_SIZE) == 0 ? 0 : SCARD_W_REMOVED_CARD;
}

static uint32_t card_io(int32_t card, uint8_t *data, int at, int length, int area, int offset, int write)
{
    static uint8_t image[CARD_SIZE];
    connection *c;
    uint32_t result;
    pthread_mutex_lock(&lock);
    result = memory_card(card, at, length, area, image, &c);
    if (result == 0 && write && offset == 0 && !c->pin_ok)
        result = SCARD_W_SECURITY_VIOLATION;
    if (result == 0 && !write)
        memcpy(data, image + offset + at, length);
    if (result == 0 && write) {
        memcpy(image + offset + at, data, length);
        result = store_card(c->reader, image, CARD_SIZE) == 0 ? 0 : SCARD_W_REMOVED_CARD;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t SCard2WBPReadData(int32_t card, int32_t length, uint8_t *data, int32_t address)
{
    return card_io(card, data, address, length, MEMORY_SIZE, 0, 0);
}

/* Writes need the card's PIN presented on this connection. */
uint32_t SCard2WBPWriteData(int32_t card, int32_t length, uint8_t *data, int32_t address)
{
    return card_io(card, data, address, length, MEMORY_SIZE, 0, 1);
}

uint32_t SCard2WBPPresentPIN(int32_t card, int32_t length, const uint8_t *pin)
{
    static uint8_t image[CARD_SIZE];
    connection *c;
    uint32_t result;
    pthread_mutex_lock(&lock);
    result = memory_card(card, 0, 0, MEMORY_SIZE, image, &c);
    if (result == 0) {
        c->pin_ok = length == 3 && memcmp(pin, image + PIN_AT, 3) == 0;
        result = c->pin_ok ? 0 : SCARD_W_WRONG_CHV;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t SCardI2CInit(int32_t card, int32_t *speed, int32_t card_type)
{
    static uint8_t image[CARD_SIZE];
    connection *c;
    uint32_t result;
    pthread_mutex_lock(&lock);
    result = memory_card(card, 0, 0, DATA_SIZE, image, &c);
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t SCardI2CReadData(int32_t card, uint8_t *data, int32_t buffer_length, int32_t address, int32_t length)
{
    return length > buffer_length ? SCARD_E_INSUFFICIENT_BUFFER : card_io(card, data, address, length, DATA_SIZE, DATA_AT, 0);
}

uint32_t SCardI2CWriteData(int32_t card, uint8_t *data, int32_t buffer_length, int32_t address, int32_t length)
{
    return length > buffer_length ? SCARD_E_INVALID_PARAMETER : card_io(card, data, address, length, DATA_SIZE, DATA_AT, 1);
}
