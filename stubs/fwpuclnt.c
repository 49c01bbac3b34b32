/* Stands in for fwpuclnt.dll, the Windows Filtering Platform user-mode API, on Linux for tests and local runs only.
 * It exports the seven functions WfpFilterManager imports and keeps sublayers and filters by key in process memory:
 * adding a key that exists returns FWP_E_ALREADY_EXISTS, deleting a key that does not returns FWP_E_FILTER_NOT_FOUND,
 * a filter needs its sublayer, and FwpmGetAppIdFromFileName0 allocates a blob that FwpmFreeMemory0 frees.
 * Structs follow the layout the C# declarations marshal (FwpmFilter is 192 bytes there), since that is what is passed.
 * Nothing is filtered: no packet ever meets these filters. */
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0u
#define ERROR_INVALID_HANDLE 6u
#define ERROR_NOT_ENOUGH_MEMORY 8u
#define ERROR_INVALID_PARAMETER 87u
#define FWP_E_FILTER_NOT_FOUND 0x80320003u
#define FWP_E_SUBLAYER_NOT_FOUND 0x80320007u
#define FWP_E_ALREADY_EXISTS 0x80320009u

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } guid_t;
typedef struct { uint32_t type; uint64_t value; } fwp_value;                 /* FwpValue, 16 */
typedef struct { uint32_t type; guid_t filter_type; } fwpm_action;          /* FwpmAction, 20 */
typedef struct { uint32_t size; uint8_t *data; } fwp_byte_blob;              /* FwpmByteBlob, 16 */
typedef struct { const uint16_t *name, *description; } fwpm_display_data;   /* FwpmDisplayData, 16 */
typedef struct { guid_t field_key; uint32_t match_type; fwp_value value; } fwpm_filter_condition; /* 40 */
typedef struct {                                                             /* FwpmSublayer, 72 */
    guid_t sublayer_key; fwpm_display_data display_data; uint32_t flags; guid_t *provider_key;
    fwp_byte_blob provider_data; uint16_t weight;
} fwpm_sublayer;
typedef struct {                                                             /* FwpmFilter, 192 */
    guid_t filter_key; fwpm_display_data display_data; uint32_t flags; guid_t *provider_key;
    fwp_byte_blob provider_data; guid_t layer_key, sublayer_key; fwp_value weight;
    uint32_t num_filter_conditions; fwpm_filter_condition *filter_condition; fwpm_action action;
    uint64_t raw_context; void *reserved; uint64_t filter_id; fwp_value effective_weight;
} fwpm_filter;
_Static_assert(sizeof(fwpm_filter) == 192 && offsetof(fwpm_filter, action) == 128, "FwpmFilter layout");
_Static_assert(sizeof(fwpm_sublayer) == 72 && sizeof(fwpm_filter_condition) == 40, "FwpmSublayer/condition layout");

typedef struct sublayer { guid_t key; struct sublayer *next; } sublayer;
typedef struct filter { guid_t key; uint64_t id; struct filter *next; } filter;
typedef struct session { struct session *next; } session;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static session *sessions;
static sublayer *sublayers;
static filter *filters;
static uint64_t next_filter_id = 1;

static int open_session(void *handle)
{
    for (session *s = sessions; s; s = s->next)
        if (s == handle) return 1;
    return 0;
}

static sublayer *find_sublayer(const guid_t *key)
{
    for (sublayer *s = sublayers; s; s = s->next)
        if (!memcmp(&s->key, key, sizeof *key)) return s;
    return NULL;
}

static filter **find_filter(const guid_t *key)
{
    for (filter **f = &filters; *f; f = &(*f)->next)
        if (!memcmp(&(*f)->key, key, sizeof *key)) return f;
    return NULL;
}

uint32_t FwpmEngineOpen0(const uint16_t *server_name, uint32_t authn_service, void *auth_identity, void *session_data, void **engine)
{
    (void)auth_identity; (void)session_data;
    if (!engine || server_name) return ERROR_INVALID_PARAMETER; /* only the local engine exists */
    if (authn_service != 10 && authn_service != 0xffffffffu) return ERROR_INVALID_PARAMETER;
    session *s = calloc(1, sizeof *s);
    if (!s) return ERROR_NOT_ENOUGH_MEMORY;
    pthread_mutex_lock(&lock);
    s->next = sessions;
    sessions = s;
    pthread_mutex_unlock(&lock);
    *engine = s;
    return ERROR_SUCCESS;
}

uint32_t FwpmEngineClose0(void *engine)
{
    pthread_mutex_lock(&lock);
    for (session **s = &sessions; *s; s = &(*s)->next)
        if (*s == engine) {
            session *closed = *s;
            *s = closed->next;
            pthread_mutex_unlock(&lock);
            free(closed);
            return ERROR_SUCCESS;
        }
    pthread_mutex_unlock(&lock);
    return ERROR_INVALID_HANDLE;
}

uint32_t FwpmSubLayerAdd0(void *engine, const fwpm_sublayer *value, void *security_descriptor)
{
    (void)security_descriptor;
    if (!value) return ERROR_INVALID_PARAMETER;
    uint32_t result = ERROR_SUCCESS;
    pthread_mutex_lock(&lock);
    if (!open_session(engine)) result = ERROR_INVALID_HANDLE;
    else if (find_sublayer(&value->sublayer_key)) result = FWP_E_ALREADY_EXISTS;
    else {
        sublayer *s = calloc(1, sizeof *s);
        if (!s) result = ERROR_NOT_ENOUGH_MEMORY;
        else {
            s->key = value->sublayer_key;
            s->next = sublayers;
            sublayers = s;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t FwpmFilterAdd0(void *engine, const fwpm_filter *value, void *security_descriptor, uint64_t *id)
{
    (void)security_descriptor;
    if (!value || (value->num_filter_conditions && !value->filter_condition)) return ERROR_INVALID_PARAMETER;
    uint32_t result = ERROR_SUCCESS;
    pthread_mutex_lock(&lock);
    if (!open_session(engine)) result = ERROR_INVALID_HANDLE;
    else if (find_filter(&value->filter_key)) result = FWP_E_ALREADY_EXISTS;
    else if (!find_sublayer(&value->sublayer_key)) result = FWP_E_SUBLAYER_NOT_FOUND;
    else {
        filter *f = calloc(1, sizeof *f);
        if (!f) result = ERROR_NOT_ENOUGH_MEMORY;
        else {
            f->key = value->filter_key;
            f->id = next_filter_id++;
            f->next = filters;
            filters = f;
            if (id) *id = f->id;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t FwpmFilterDeleteByKey0(void *engine, const guid_t *key)
{
    if (!key) return ERROR_INVALID_PARAMETER;
    uint32_t result = ERROR_SUCCESS;
    filter *removed = NULL;
    pthread_mutex_lock(&lock);
    filter **f;
    if (!open_session(engine)) result = ERROR_INVALID_HANDLE;
    else if (!(f = find_filter(key))) result = FWP_E_FILTER_NOT_FOUND;
    else {
        removed = *f;
        *f = removed->next;
    }
    pthread_mutex_unlock(&lock);
    free(removed);
    return result;
}

/* The application id is the full path, lowercased, as UTF-16 with its terminator, in one allocation with its blob header. */
uint32_t FwpmGetAppIdFromFileName0(const uint16_t *file_name, fwp_byte_blob **app_id)
{
    if (!file_name || !file_name[0] || !app_id) return ERROR_INVALID_PARAMETER;
    size_t length = 0;
    while (file_name[length]) length++;
    size_t size = (length + 1) * sizeof(uint16_t);
    fwp_byte_blob *blob = malloc(sizeof *blob + size);
    if (!blob) return ERROR_NOT_ENOUGH_MEMORY;
    uint16_t *data = (uint16_t *)(blob + 1);
    for (size_t i = 0; i <= length; i++)
        data[i] = file_name[i] >= 'A' && file_name[i] <= 'Z' ? file_name[i] + ('a' - 'A') : file_name[i];
    blob->size = (uint32_t)size;
    blob->data = (uint8_t *)data;
    *app_id = blob;
    return ERROR_SUCCESS;
}

void FwpmFreeMemory0(void **p)
{
    if (!p) return;
    free(*p);
    *p = NULL;
}
