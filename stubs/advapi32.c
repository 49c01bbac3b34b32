/* Stands in for the credential functions of advapi32.dll (Windows Credential Manager) on Linux, for tests and local runs only.
 * It exports the four functions CredentialStore imports and keeps credentials in process memory by type and target name
 * (compared without regard to ASCII case, as Windows does): CredWriteW replaces, CredReadW returns one allocation that
 * CredFree frees, CredDeleteW removes. Failures return FALSE and set the last error, which .NET reads from errno on Linux
 * for SetLastError = true imports, so ERROR_NOT_FOUND reaches Marshal.GetLastWin32Error. Nothing is written to disk.
 * CREDENTIALW follows the layout the C# NativeCredential marshals (80 bytes); strings are UTF-16. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_FLAGS 1004
#define ERROR_NOT_FOUND 1168
#define CRED_TYPE_MAXIMUM 7
#define CRED_PERSIST_ENTERPRISE 3

typedef struct { uint32_t low, high; } filetime;
typedef struct {
    uint32_t flags, type; uint16_t *target_name, *comment; filetime last_written; uint32_t credential_blob_size;
    uint8_t *credential_blob; uint32_t persist, attribute_count; void *attributes; uint16_t *target_alias, *user_name;
} credential;
_Static_assert(sizeof(credential) == 80, "NativeCredential layout");

typedef struct entry { credential value; struct entry *next; } entry; /* strings and blob live in the same allocation */

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static entry *entries;

static size_t units(const uint16_t *s)
{
    size_t n = 0;
    if (s) while (s[n]) n++;
    return n;
}

static uint16_t fold(uint16_t c) { return c >= 'a' && c <= 'z' ? c - ('a' - 'A') : c; }

static int same_target(const uint16_t *a, const uint16_t *b)
{
    for (; *a && fold(*a) == fold(*b); a++, b++) {}
    return fold(*a) == fold(*b);
}

static entry **find(const uint16_t *target, uint32_t type)
{
    for (entry **e = &entries; *e; e = &(*e)->next)
        if ((*e)->value.type == type && same_target((*e)->value.target_name, target)) return e;
    return NULL;
}

static int fail(int error)
{
    errno = error;
    return 0;
}

/* Lays a credential, its strings and its blob out in one allocation that starts with the credential and whose fixed part is header bytes. */
static void *pack(const credential *source, size_t header, credential **copy)
{
    const uint16_t *strings[] = { source->target_name, source->comment, source->target_alias, source->user_name };
    size_t size = header + source->credential_blob_size;
    for (int i = 0; i < 4; i++) if (strings[i]) size += (units(strings[i]) + 1) * sizeof(uint16_t);
    uint8_t *block = malloc(size);
    if (!block) return NULL;
    credential *c = (credential *)block;
    *c = *source;
    uint8_t *next = block + header;
    uint16_t **fields[] = { &c->target_name, &c->comment, &c->target_alias, &c->user_name };
    for (int i = 0; i < 4; i++) {
        if (!strings[i]) { *fields[i] = NULL; continue; }
        size_t bytes = (units(strings[i]) + 1) * sizeof(uint16_t);
        memcpy(next, strings[i], bytes);
        *fields[i] = (uint16_t *)next;
        next += bytes;
    }
    c->credential_blob = source->credential_blob_size ? next : NULL;
    if (source->credential_blob_size) memcpy(next, source->credential_blob, source->credential_blob_size);
    c->attribute_count = 0;
    c->attributes = NULL;
    *copy = c;
    return block;
}

int CredWriteW(const credential *value, uint32_t flags)
{
    if (flags > 1) return fail(ERROR_INVALID_FLAGS);
    if (!value || !value->target_name || !value->target_name[0] || value->type == 0 || value->type > CRED_TYPE_MAXIMUM
        || value->persist == 0 || value->persist > CRED_PERSIST_ENTERPRISE || (value->credential_blob_size && !value->credential_blob))
        return fail(ERROR_INVALID_PARAMETER);
    credential source = *value;
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    /* FILETIME counts 100 ns intervals since 1601-01-01. */
    uint64_t ticks = ((uint64_t)now.tv_sec + 11644473600ull) * 10000000ull + (uint64_t)now.tv_nsec / 100;
    source.last_written = (filetime){ (uint32_t)ticks, (uint32_t)(ticks >> 32) };
    credential *copy;
    entry *created = pack(&source, sizeof(entry), &copy);
    if (!created) return fail(ERROR_NOT_ENOUGH_MEMORY);
    entry *replaced = NULL;
    pthread_mutex_lock(&lock);
    entry **old = find(value->target_name, value->type);
    if (old) {
        replaced = *old;
        created->next = replaced->next;
        *old = created;
    } else {
        created->next = entries;
        entries = created;
    }
    pthread_mutex_unlock(&lock);
    free(replaced);
    return 1;
}

int CredReadW(const uint16_t *target, uint32_t type, uint32_t flags, credential **value)
{
    (void)flags;
    if (!target || !value || type == 0 || type > CRED_TYPE_MAXIMUM) return fail(ERROR_INVALID_PARAMETER);
    pthread_mutex_lock(&lock);
    entry **found = find(target, type);
    credential *copy = NULL;
    void *block = found ? pack(&(*found)->value, sizeof(credential), &copy) : NULL;
    pthread_mutex_unlock(&lock);
    if (!found) return fail(ERROR_NOT_FOUND);
    if (!block) return fail(ERROR_NOT_ENOUGH_MEMORY);
    *value = copy;
    return 1;
}

int CredDeleteW(const uint16_t *target, uint32_t type, uint32_t flags)
{
    if (flags) return fail(ERROR_INVALID_FLAGS);
    if (!target || type == 0 || type > CRED_TYPE_MAXIMUM) return fail(ERROR_INVALID_PARAMETER);
    pthread_mutex_lock(&lock);
    entry **found = find(target, type);
    entry *removed = found ? *found : NULL;
    if (found) *found = removed->next;
    pthread_mutex_unlock(&lock);
    if (!removed) return fail(ERROR_NOT_FOUND);
    free(removed);
    return 1;
}

void CredFree(void *buffer) { free(buffer); }
