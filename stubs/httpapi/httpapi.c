/*
 * Stand-in for the Windows HTTP Server API (httpapi.dll), which this machine lacks: the five
 * functions that WindowsHttpReservation imports, for URL reservations only. Reservations (prefix
 * and SDDL) are kept in one file, so that every process sees them. Strings cross the boundary as
 * UTF-16, as on Windows. Built to libhttpapi.so beside the program; see README.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define ERROR_SUCCESS 0u
#define ERROR_FILE_NOT_FOUND 2u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_INSUFFICIENT_BUFFER 122u
#define ERROR_ALREADY_EXISTS 183u
#define URL_ACL_INFO 2
#define QUERY_EXACT 0
#define MAX_TEXT 2048

typedef struct { uint16_t major, minor; } http_api_version;
typedef struct { uint16_t *prefix; uint16_t *sddl; } url_acl_set;
typedef struct { int query; uint16_t *prefix; uint32_t token; } url_acl_query;

static const char *store_directory = "/usr/share/SyviVelStandIns";
static const char *store_file = "/usr/share/SyviVelStandIns/urlacl.txt";

/* UTF-16 (no surrogates are needed for prefixes and SDDL) to UTF-8. */
static int to_utf8(const uint16_t *text, char *out, size_t size)
{
    size_t used = 0;
    if (text == NULL) return 0;
    for (; *text; text++) {
        uint16_t c = *text;
        if (used + 4 >= size) return 0;
        if (c < 0x80) out[used++] = (char)c;
        else if (c < 0x800) { out[used++] = (char)(0xC0 | (c >> 6)); out[used++] = (char)(0x80 | (c & 0x3F)); }
        else { out[used++] = (char)(0xE0 | (c >> 12)); out[used++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[used++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[used] = 0;
    return 1;
}

/* UTF-8 to UTF-16 code units, with the terminator; returns the number written. */
static size_t to_utf16(const char *text, uint16_t *out)
{
    const unsigned char *p = (const unsigned char *)text;
    size_t n = 0;
    while (*p) {
        if (*p < 0x80) out[n++] = *p++;
        else if ((*p & 0xE0) == 0xC0) { out[n++] = (uint16_t)(((p[0] & 0x1F) << 6) | (p[1] & 0x3F)); p += 2; }
        else { out[n++] = (uint16_t)(((p[0] & 0x0F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F)); p += 3; }
    }
    out[n++] = 0;
    return n;
}

/* Finds prefix in the store; copies its SDDL when sddl is not NULL. */
static int find(const char *prefix, char *sddl)
{
    char line[2 * MAX_TEXT + 2];
    int found = 0;
    FILE *file = fopen(store_file, "r");
    if (file == NULL) return 0;
    while (!found && fgets(line, sizeof line, file)) {
        char *tab = strchr(line, '\t');
        if (tab == NULL) continue;
        *tab = 0;
        tab[strcspn(tab + 1, "\r\n") + 1] = 0;
        if (strcasecmp(line, prefix) == 0) {
            found = 1;
            if (sddl) strcpy(sddl, tab + 1);
        }
    }
    fclose(file);
    return found;
}

/* Rewrites the store without prefix, then with prefix and sddl when sddl is not NULL. */
static uint32_t rewrite(const char *prefix, const char *sddl)
{
    char line[2 * MAX_TEXT + 2];
    char temporary[256];
    FILE *in, *out;
    mkdir(store_directory, 0755);
    snprintf(temporary, sizeof temporary, "%s.tmp", store_file);
    out = fopen(temporary, "w");
    if (out == NULL) return 5u; /* ERROR_ACCESS_DENIED */
    in = fopen(store_file, "r");
    while (in && fgets(line, sizeof line, in)) {
        size_t length = strlen(prefix);
        if (!(strncasecmp(line, prefix, length) == 0 && line[length] == '\t')) fputs(line, out);
    }
    if (in) fclose(in);
    if (sddl) fprintf(out, "%s\t%s\n", prefix, sddl);
    fclose(out);
    return rename(temporary, store_file) == 0 ? ERROR_SUCCESS : 5u;
}

uint32_t HttpInitialize(http_api_version version, uint32_t flags, void *reserved)
{
    (void)version; (void)flags; (void)reserved;
    return ERROR_SUCCESS;
}

uint32_t HttpTerminate(uint32_t flags, void *reserved)
{
    (void)flags; (void)reserved;
    return ERROR_SUCCESS;
}

uint32_t HttpSetServiceConfiguration(void *handle, int id, url_acl_set *config, int length, void *overlapped)
{
    char prefix[MAX_TEXT], sddl[MAX_TEXT];
    (void)handle; (void)length; (void)overlapped;
    if (id != URL_ACL_INFO || config == NULL || !to_utf8(config->prefix, prefix, sizeof prefix)
        || !to_utf8(config->sddl, sddl, sizeof sddl))
        return ERROR_INVALID_PARAMETER;
    if (find(prefix, NULL)) return ERROR_ALREADY_EXISTS;
    return rewrite(prefix, sddl);
}

uint32_t HttpDeleteServiceConfiguration(void *handle, int id, url_acl_set *config, int length, void *overlapped)
{
    char prefix[MAX_TEXT];
    (void)handle; (void)length; (void)overlapped;
    if (id != URL_ACL_INFO || config == NULL || !to_utf8(config->prefix, prefix, sizeof prefix))
        return ERROR_INVALID_PARAMETER;
    if (!find(prefix, NULL)) return ERROR_FILE_NOT_FOUND;
    return rewrite(prefix, NULL);
}

/*
 * Answers an exact query with a url_acl_set whose strings follow it in the caller's buffer; a
 * buffer that is too short gets ERROR_INSUFFICIENT_BUFFER and the length it needs.
 */
uint32_t HttpQueryServiceConfiguration(void *handle, int id, url_acl_query *input, int input_length,
                                       void *output, uint32_t output_length, uint32_t *return_length, void *overlapped)
{
    char prefix[MAX_TEXT], sddl[MAX_TEXT];
    uint16_t prefix16[MAX_TEXT], sddl16[MAX_TEXT];
    size_t prefix_units, sddl_units, needed;
    url_acl_set *result = (url_acl_set *)output;
    (void)handle; (void)input_length; (void)overlapped;
    if (id != URL_ACL_INFO || input == NULL || input->query != QUERY_EXACT
        || !to_utf8(input->prefix, prefix, sizeof prefix))
        return ERROR_INVALID_PARAMETER;
    if (!find(prefix, sddl)) return ERROR_FILE_NOT_FOUND;

    prefix_units = to_utf16(prefix, prefix16);
    sddl_units = to_utf16(sddl, sddl16);
    needed = sizeof(url_acl_set) + (prefix_units + sddl_units) * sizeof(uint16_t);
    if (return_length) *return_length = (uint32_t)needed;
    if (output == NULL || output_length < needed) return ERROR_INSUFFICIENT_BUFFER;

    result->prefix = (uint16_t *)(result + 1);
    memcpy(result->prefix, prefix16, prefix_units * sizeof(uint16_t));
    result->sddl = result->prefix + prefix_units;
    memcpy(result->sddl, sddl16, sddl_units * sizeof(uint16_t));
    return ERROR_SUCCESS;
}
